using System.Collections.Generic;
using Azure.Settings;
using Utilities;

namespace WpfApplication
{
    /// <summary>
    /// The application settings that SettingsManager keeps in Settings.xml. Plain types only, so
    /// the XmlSerializer needs no WPF type.
    /// </summary>
    public class Settings
    {
        public Settings()
        {
            // The empty password, so that a first run can set one.
            PasswordHash = EncryptDecrypt.EncryptString(string.Empty);
            MainWindowStateInfo = new WindowStateInfo();
            TextFontSize = 12;
            TextFontFamilyName = "Segoe UI";
            TextFontStyle = "Normal";
            TextFontWeight = "Normal";
            TextFontStretch = "Normal";
            RecentFiles = new List<string>();
        }

        public string PasswordHash { get; set; }

        public bool IsSimulationMode { get; set; }

        public WindowStateInfo MainWindowStateInfo { get; set; }

        #region Annotation text font
        public double TextFontSize { get; set; }
        public string TextFontFamilyName { get; set; }
        public string TextFontStyle { get; set; }
        public string TextFontWeight { get; set; }
        public string TextFontStretch { get; set; }
        #endregion

        /// <summary>
        /// The most recently opened files, newest first.
        /// </summary>
        public List<string> RecentFiles { get; set; }
    }
}
