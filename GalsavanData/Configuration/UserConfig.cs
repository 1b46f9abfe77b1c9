namespace GalsavanData.Configuration
{
    /// <summary>
    /// Per-Windows-user settings from userconfig.ini. A missing file gives the defaults; a malformed file throws.
    /// </summary>
    public sealed class UserConfig
    {
        private readonly string _Path;

        public string FhirUrl { get; set; }
        public bool SkipOnlineCheck { get; set; }
        public bool SkipSystemCheck { get; set; }
        public bool LoggingVerbose { get; set; }

        public UserConfig(string path) : this(path, true)
        {
        }

        /// <summary>
        /// With load false the properties stay at their defaults, yet Save still writes to this
        /// path.
        /// </summary>
        public UserConfig(string path, bool load)
        {
            _Path = path;
            if (!load)
            {
                return;
            }

            var ini = IniFile.Load(path);
            FhirUrl = ini.Get("Fhir", "Url");
            SkipOnlineCheck = ini.GetBool("App", "SkipOnlineCheck");
            SkipSystemCheck = ini.GetBool("App", "SkipSystemCheck");
            LoggingVerbose = ini.GetBool("Logging", "Verbose");
        }

        /// <summary>
        /// Rewrites the whole file from these four properties, so any other keys in it are lost.
        /// Section and key names must match those read above.
        /// </summary>
        public void Save()
        {
            var ini = new IniFile();
            ini.Set("Fhir", "Url", FhirUrl);
            ini.Set("App", "SkipOnlineCheck", SkipOnlineCheck);
            ini.Set("App", "SkipSystemCheck", SkipSystemCheck);
            ini.Set("Logging", "Verbose", LoggingVerbose);
            ini.Save(_Path);
        }
    }
}
