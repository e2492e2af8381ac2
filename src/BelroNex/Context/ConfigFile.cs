/*
 * Reads settings from LMKernel.ini in the application folder through the Win32
 * GetPrivateProfileString call. Read builds an immutable ConfigFile holding a language tag such as
 * "en-US" and a set of feature flags. Every lookup falls back to its default when the key is
 * missing or blank.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BelroNex.Context
{
    public sealed class ConfigFile
    {
        [DllImport("kernel32.dll", EntryPoint = "GetPrivateProfileString", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern int GetPrivateProfileString(string lpAppName, string lpKeyName, string lpDefault,
            StringBuilder lpReturnedString, int nSize, string lpFileName);

        /// <summary>
        /// Private, so Read is the only way to build an instance.
        /// </summary>
        private ConfigFile(string lang, FeaturesInfo features)
        {
            Lang = lang;
            Features = features;
        }

        public string Lang { get; }
        public FeaturesInfo Features { get; }

        public sealed class FeaturesInfo
        {
            private FeaturesInfo(FileInfo iniFile)
            {
                // Flags are true only for the value 1; a stored 2 or -1 reads as false.
                UseWc6Layout = ReadIniInt(iniFile, "features", "useWC6Layout", 0) == 1;
                OpenRecentProjectOnStartup = ReadIniInt(iniFile, "features", "openRecentProjectOnStartup", 1) == 1;
                MaximizeIeInPreviewMode = ReadIniInt(iniFile, "features", "maximizeIeInPreviewMode", 0) == 1;
                // Flags are read even when the file is missing; the API then returns the passed
                // default.
                CaptchaEnabled = ReadIniInt(iniFile, "DEV", "CaptchaEnabled", 0) == 1;
                RemoveGras = ReadIniInt(iniFile, "special", "removegras", 0) == 1;
            }

            public bool UseWc6Layout { get; }
            public bool OpenRecentProjectOnStartup { get; }
            public bool MaximizeIeInPreviewMode { get; }
            public bool CaptchaEnabled { get; }
            public bool RemoveGras { get; }

            internal static FeaturesInfo Read(FileInfo iniFile) => new FeaturesInfo(iniFile);
        }

        public static ConfigFile Read()
        {
            FileInfo iniFile = new FileInfo(Path.Combine(CoreCtx.AppFolder, "LMKernel.ini"));
            // Example: Lang=fr and no SLang gives "fr-US"; no file at all gives "en-US".
            string lang = ReadLanguage(iniFile);
            var features = FeaturesInfo.Read(iniFile);
            return new ConfigFile(lang, features);
        }

        private static string ReadLanguage(FileInfo iniFile)
        {
            string lang = "en";
            string slang = "US";
            if (iniFile.Exists)
            {
                lang = ReadIniString(iniFile, "Language", "Lang", lang);
                slang = ReadIniString(iniFile, "Language", "SLang", slang);
            }
            return lang + "-" + slang;
        }

        private static string ReadIniString(FileInfo iniFile, string section, string key, string defaultValue)
        {
            // Values longer than 259 characters come back cut to fit this buffer.
            var result = new StringBuilder(260);
            var numofchars = GetPrivateProfileString(section, key, defaultValue, result, result.Capacity, iniFile.FullName);
            // A missing key copies the default and returns its length, so this branch covers an
            // empty result.
            if (numofchars <= 0)
                return defaultValue;
            var str = result.ToString().Trim();
            if (string.IsNullOrEmpty(str))
                return defaultValue;

            return str;
        }

        private static int ReadIniInt(FileInfo iniFile, string section, string key, int defaultValue)
        {
            // Non-numeric text such as "yes" makes int.Parse throw, which fails the whole Read.
            return int.Parse(ReadIniString(iniFile, section, key, defaultValue.ToString()));
        }
    }
}
