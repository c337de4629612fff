/*
 * Declares the shapes that settings are read into: a running-settings object that holds a list of
 * per-integration entries, each with identifiers, a type, a data source and credentials.
 */
using Integrate.SharedSchemas;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace IntegrateVisionMitetoService
{
    namespace Schemas
    {
        public class RunningSettings : BaseRunningSettings
        {
            /// <summary>
            /// Gets or sets the settings.
            /// </summary>
            /// <value>The settings.</value>
            public List<IntegrationSettings> Settings { get; set; }
        }

        /// <summary>
        /// CId and TsId carry the explicit JSON names cID and tsID, which take precedence over the
        /// global snake_case strategy, so those two keys keep their mixed case.
        /// </summary>
        public class IntegrationSettings
        {
            /// <summary>
            /// Gets or sets the c identifier.
            /// </summary>
            /// <value>The c identifier.</value>
            [JsonProperty("cID")]
            public string CId { get; set; }

            /// <summary>
            /// Gets or sets the ts identifier.
            /// </summary>
            /// <value>The ts identifier.</value>
            [JsonProperty("tsID")]
            public string TsId { get; set; }

            public string Type { get; set; }

            /// <summary>
            /// Properties without attributes follow the snake_case default, so DataSource maps to
            /// data_source and UserName to user_name.
            /// </summary>
            public string DataSource { get; set; }

            public string UserName { get; set; }

            public string Password { get; set; }
        }

        [Obsolete]
        public class VisionCodes
        {
            public int Value { get; set; }

            public string Meaning { get; set; }
        }
    }
}
