/*
 * Holds the integration settings in memory as one list, shared with a RunningSettings object, and
 * lets callers add, look up, check, count and update entries by TsId. The constructor hands the
 * same Sites and settings list instances to RunningSettings, so changes made through either
 * reference are seen by both. The lookup and update methods lock on that list, so concurrent
 * threads do not walk it while another thread changes it. Matching uses string.Equals, which is
 * ordinal and case-sensitive, and stops at the first match.
 */
using IntegrateVisionMitetoService.Schemas;
using System.Collections.Generic;
using Integrate.SharedFunctions;

namespace IntegrateVisionMitetoService
{
    internal class VisionMitetoGlobalSettings : BaseGlobalSettings
    {
        //   Setup Global Settings from Global Running Settings
        private readonly RunningSettings _settings;

        private readonly List<IntegrationSettings> _integrationSettings;

        public object System { get; internal set; }

        public VisionMitetoGlobalSettings()
        {
            IntegrationName = Constants.IntegrationName;
            Sites = new List<Integrate.SharedSchemas.Site>();
            TheEyeChecks = null;

            _integrationSettings = new List<IntegrationSettings>();

            // Sites and the settings list are passed by reference, not copied, so RunningSettings
            // sees every entry added later.
            _settings = new RunningSettings
            {
                Sites = Sites,
                Settings = _integrationSettings,
                Port = Constants.PortNumber,
            };
        }

        //   NewIntegrationSetting
        public void NewIntegrationSetting(IntegrationSettings newIntegrationSettings)
        {
            lock (_settings.Settings)
            {
                // There is no duplicate check, so a second entry with an existing TsId is kept,
                // but lookups and updates only ever reach the first one.
                _settings.Settings.Add(newIntegrationSettings);
            }
        }

        //   GetIntegrationSetting
        public void GetIntegrationSetting(string tsID, out IntegrationSettings outIntegrationSettings)
        {
            // Starts with an empty object so the caller never gets null; an unknown tsID yields a
            // default IntegrationSettings rather than an error.
            outIntegrationSettings = new IntegrationSettings();
            lock (_settings.Settings)
            {
                foreach (var intSettings in _settings.Settings)
                {
                    if (intSettings.TsId.Equals(tsID))
                    {
                        outIntegrationSettings = intSettings;
                        break;
                    }
                }
            }
        }

        //   GetIntegrationSettings
        public void GetIntegrationSettings(out List<IntegrationSettings> outIntegrationSettings)
        {
            // Hands back the live list itself, the same instance the other methods lock on.
            outIntegrationSettings = _settings.Settings;
        }

        //   CheckIntegrationValid
        public bool CheckIntegrationValid(string tsID)
        {
            lock (_settings.Settings)
            {
                foreach (var intSettings in _settings.Settings)
                {
                    if (intSettings.TsId.Equals(tsID))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        //   CountIntegrationSetting
        public int CountIntegrationSetting()
        {
            return _settings.Settings.Count;
        }

        //   Update Integration Setting
        public void UpdateIntegrationSetting(string tsid, IntegrationSettings integrationSettings, out bool result)
        {
            result = false;
            lock (_settings.Settings)
            {
                foreach (var intSettings in _settings.Settings)
                {
                    if (intSettings.TsId.Equals(tsid))
                    {
                        // Fields are copied into the stored object rather than replacing it, so
                        // any caller already holding that instance sees the new values; TsId may
                        // change here, after which lookups must use the new id.
                        intSettings.CId = integrationSettings.CId;
                        intSettings.TsId = integrationSettings.TsId;
                        intSettings.Type = integrationSettings.Type;
                        intSettings.DataSource = integrationSettings.DataSource;
                        intSettings.UserName = integrationSettings.UserName;
                        intSettings.Password = integrationSettings.Password;
                        result = true;
                        break;
                    }
                }
            }
        }
    }
}
