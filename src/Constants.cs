/*
 * Holds lookup tables that turn text title and sex codes into integers, along with fixed values
 * used elsewhere in the service: a port, an integration name, date formats and a connection string
 * template.
 */
using ADODB;
using Integrate.SharedFunctions;
using Integrate.SharedSchemas;
using System.Collections.Generic;
using System.ServiceProcess;

namespace IntegrateVisionMitetoService
{
    static class VisionToCoronation
    {
        /// <summary>
        /// Keys match exactly and by case, so "DR" gives 6 while "Dr" or "DR." finds no entry.
        /// </summary>
        private static readonly Dictionary<string, int> _titleToCoronation = new(){
            { "MR", 1 }, { "MRS", 2 }, { "MISS", 3 }, { "MS", 4 },
            { "PROF", 5 }, { "DR", 6 }, { "REV", 7 }
        };

        private static readonly Dictionary<string, int> _sexToCoronation = new(){
            { "SEX001", 1 }, { "SEX002", 2 }, { "SEX004", 3 }
        };

        /// <summary>
        /// Returns 0 for any title code not in the table; a null code makes TryGetValue throw
        /// ArgumentNullException.
        /// </summary>
        public static int MapTitle(string titlecode)
        {
            if (_titleToCoronation.TryGetValue(titlecode, out int newValue))
            {
                return newValue;
            }
            return 0;
        }

        /// <summary>
        /// Unknown sex codes fall back to 3, the same value that SEX004 maps to.
        /// </summary>
        public static int MapSex(string visionSex)
        {
            if (_sexToCoronation.TryGetValue(visionSex, out int newValue))
            {
                return newValue;
            }
            return 3; // indeterminate
        }
    }

    public class Constants
    {
        public const int PortNumber = 7477;
        public const string IntegrationName = "VISION-LA";
        public const string StandardDateTimeFormat = "dd/MM/yyyy HH:mm:ss";
        public const string ShortDateTimeFormat = "dd/MM/yyyy HH:mm";
        public const string DateFormat = "dd/MM/yyyy";
        public const string ISO8601DateTimeFormat = "yyyy-MM-ddTHH:mm:ss";
        /// <summary>
        /// The {0} and {1} placeholders take the user ID and then the password.
        /// </summary>
        public const string ConnectionStringTemplate = "Provider=VisOLEDB;User ID=\"{0}\"; Password=\"{1}\"; Data Source=\"P:\\\"; Location='1'; Extended Properties=\"REMAP=P@;\";";
    }
}
