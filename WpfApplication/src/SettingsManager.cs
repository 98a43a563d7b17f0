/*
 * Keeps three process-wide settings objects and loads them from XML files in the folder named by
 * ApplicationDataPath. That path must be set before OnStartup or LoadConfigFiles, because every
 * file name is combined with it. The user's Settings go through XmlSerializer to and from
 * Settings.xml. Config.xml and Camera.xml are read with XPath into SystemSettings, and
 * EmailSettings.xml is read with LINQ to XML into SendMailSettings. Failures are handled
 * differently per file: Settings loading and saving log and carry on, the config and camera
 * loaders throw on a missing file or a bad value, and the email loader ignores every error.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;

using Azure.ImagingSystem;
using Utilities;

namespace WpfApplication
{
    /// <summary>
    /// Class to get/set all application settings.
    /// </summary>
    static class SettingsManager
    {
        #region Private Members
        
        // Used for Application Settings
        private static Settings settings = new Settings();
        /// <summary>
        /// This instance is never replaced, only cleared and refilled, so references taken from
        /// ImagingSystemSettings stay valid across reloads. The settings field, in contrast, is
        /// swapped out by LoadSettings.
        /// </summary>
        private static SystemSettings configSettings = new SystemSettings();

        // Email Configuration
        private static SendMailSettings sendMailSettings = new SendMailSettings();

        // The data path is a root directory for saving
        // specific settings for the current application.
        private static string applicationDataPath = string.Empty;

        // The fullnames of the settings file, configuration file,
        // email configuration file
        private const string settingsFileName = "Settings.xml";
        /// <summary>
        /// Rebuilt on each call from the current data path. With an empty path, Path.Combine
        /// returns the bare file name, which resolves against the working directory.
        /// </summary>
        private static string SettingsFileName
        {
            get
            {
                return Path.Combine(applicationDataPath, settingsFileName);
            }
        }

        // Configuration Filenames
        private const string configFilename = "Config.xml";
        private const string cameraConfigFilename = "Camera.xml";
        private const string emailSettingsFilename = "EmailSettings.xml";
        
        #endregion // Private Members

        #region Public Properties

        /// <summary>
        /// LoadSettings replaces the object behind this property, so a reference obtained before
        /// startup loading still points to the defaults.
        /// </summary>
        public static Settings ApplicationSettings
        {
            get { return settings; }
        }

        public static SystemSettings ImagingSystemSettings
        {
            get { return configSettings; }
        }

        public static SendMailSettings SendMailSettings
        {
            get { return sendMailSettings; }
        }

        /// <summary>
        /// Not validated on assignment. OnStartup and OnExit do nothing unless the folder exists,
        /// and Directory.Exists returns false for the default empty string.
        /// </summary>
        public static string ApplicationDataPath
        {
            get { return applicationDataPath; }
            set { applicationDataPath = value; }
        }

        /// <summary>
        /// Returns the bare file name, not the full path that LoadEmailSettings combines from it.
        /// </summary>
        public static string SendMailSettingsFilename
        {
            get { return emailSettingsFilename; }
        }

        #endregion Public Properties

        #region Public Methods

        /// <summary>
        /// Methods to be called on Application Startup.
        /// </summary>
        public static void OnStartup()
        {
            // Make sure the path is what we expect
            if (Directory.Exists(applicationDataPath))
            {
                // LoadSettings is called only after the folder check passes. A missing
                // Settings.xml inside an existing folder is then handled by LoadSettings' own
                // catch.
                LoadSettings();
            }
        }

        /// <summary>
        /// Methods to be called on Application Exit.
        /// </summary>
        public static void OnExit()
        {
            // Make sure the path is what we expect
            if (Directory.Exists(applicationDataPath))
            {
                // Save Some of our application Settings
                SaveSettings();
            }
        }
        
        #endregion // Public Methods

        #region Load / Save

        /// <summary>
        /// Load all settings for this type.
        /// </summary>
        private static void LoadSettings()
        {
            try
            {
                // Deserialization goes into a local first, so the shared settings are replaced
                // only after the whole file has been read. A missing file or malformed XML leaves
                // the current object untouched.
                Settings loadedSettings;

                XmlSerializer deserializer = new XmlSerializer(typeof(Settings));
                using (Stream inputStream = new FileStream(SettingsFileName,
                                                           FileMode.Open,
                                                           FileAccess.Read,
                                                           FileShare.Read))
                {
                    loadedSettings = (Settings)deserializer.Deserialize(inputStream);
                }
                // Point to new settings
                settings = loadedSettings;
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
                return;
            }
        }

        /// <summary>
        /// Save all settings for this type.
        /// </summary>
        private static void SaveSettings()
        {
            try
            {
                XmlSerializer serializer = new XmlSerializer(typeof(Settings));
                // FileMode.Create truncates an existing Settings.xml or makes a new one.
                // FileShare.None keeps other openers out while it is written.
                using (Stream outputStream = new FileStream(SettingsFileName,
                                                            FileMode.Create,
                                                            FileAccess.Write,
                                                            FileShare.None))
                {
                    serializer.Serialize(outputStream, settings);
                }
            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
        }

        #endregion // Load / Save

        #region Private Methods

        private static void EnsureDirectoryExists()
        {
            try
            {
                // Path.Combine returns applicationDataPath unchanged when it is absolute, so only
                // a relative value ends up under LocalApplicationData. For example, "MyApp"
                // becomes LocalApplicationData\MyApp.
                string MyApplicationFilePath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                DirectoryInfo dirInfo = new DirectoryInfo(Path.Combine(MyApplicationFilePath, applicationDataPath));
                if (!dirInfo.Exists)
                {
                    dirInfo.Create();
                }

            }
            catch (Exception ex)
            {
                System.Diagnostics.Trace.WriteLine(ex.Message);
            }
        }

        #endregion Private Methods

        #region Config Files

        public static void LoadConfigFiles()
        {
            // Runs in this order, and an exception from the first two loaders stops the later
            // ones. The email loader never throws, and it quietly skips a missing file.
            LoadConfigurationFile();

            LoadCameraConfiguration();

            LoadEmailSettings();
        }

        public static void LoadConfigurationFile()
        {
            // Clearing first keeps a reload from duplicating entries. Because this happens before
            // the existence check, a missing Config.xml leaves all four lists empty. Scalar
            // settings are not reset: an element absent from the file keeps its earlier or
            // constructor value.
            configSettings.LightingTypeOptions.Clear();
            configSettings.FilterWheelTypeOptions.Clear();
            configSettings.ApertureTypeOptions.Clear();
            configSettings.Applications.Clear();

            string filePath = Path.Combine(applicationDataPath, configFilename);

            if (!File.Exists(filePath))
            {
                throw new ArgumentException("Configuration file does not exits: " + configFilename);
            }

            XPathDocument doc = new XPathDocument(filePath);
            XPathNavigator navi = doc.CreateNavigator();
            // GetAttribute returns an empty string for a missing attribute. The int, Boolean and
            // enum parse calls below therefore throw on a missing or misspelled value, and the
            // exception propagates out of the loader.
            string id = "";

            XPathNodeIterator node = navi.Select("/Config/Model");            
            if (node.MoveNext())
            {
                configSettings.GelDocModel = node.Current.GetAttribute("Value", "");
            }

            node = navi.Select("/Config/UVType");
            if (node.MoveNext())
            {
                id = node.Current.GetAttribute("Value", "");
                // Enum.Parse needs the text to match a UVTransType member name (or a numeric
                // value), and it throws otherwise.
                UVTransType type = (UVTransType)Enum.Parse(typeof(UVTransType), id);
                configSettings.UVType = type;
            }

            node = navi.Select("/Config/StandAloneMode");
            if (node.MoveNext())
            {
                configSettings.IsStandAloneMode = Boolean.Parse(node.Current.GetAttribute("Value", ""));
            }

            node = navi.Select("/Config/SerialPort");
            if (node.MoveNext())
            {
                configSettings.ComPort = int.Parse(node.Current.GetAttribute("Port", ""));
            }


            node = navi.Select("/Config/FilterWheel/Filter");

            while (node.MoveNext())
            {
                XPathNavigator nav = node.Current;

                FilterWheelType filterTypes = new FilterWheelType();

                filterTypes.Position = int.Parse(nav.GetAttribute("Position", ""));
                filterTypes.DisplayName = nav.GetAttribute("DisplayName", "");

                configSettings.FilterWheelTypeOptions.Add(filterTypes);
            }


            node = navi.Select("/Config/Lights/Light");

            while (node.MoveNext())
            {
                XPathNavigator nav = node.Current;

                LightingType lightTypes = new LightingType();

                lightTypes.Position = int.Parse(nav.GetAttribute("Position", ""));


                // The light code is written in hexadecimal, so "1F" becomes 31.
                int hex = Convert.ToInt32(nav.GetAttribute("LightCode", ""), 16);
                lightTypes.LightCode = hex;
                
                lightTypes.DisplayName = nav.GetAttribute("DisplayName", ""); ;

                configSettings.LightingTypeOptions.Add(lightTypes);
            }


            node = navi.Select("/Config/ApertureTypes/Aperture");

            while (node.MoveNext())
            {
                XPathNavigator nav = node.Current;

                ApertureType apertureTypes = new ApertureType();

                apertureTypes.Position = int.Parse(nav.GetAttribute("Position", ""));
                // The file's decimals use a period on every machine, whatever its locale.
                apertureTypes.FStop = double.Parse(nav.GetAttribute("FStop", ""), CultureInfo.InvariantCulture);
                apertureTypes.DisplayName = nav.GetAttribute("DisplayName", ""); ;

                configSettings.ApertureTypeOptions.Add(apertureTypes);
            }

            
            node = navi.Select("/Config/GainNormal");
            if (node.MoveNext())
            {
                configSettings.GainNormal = int.Parse(node.Current.GetAttribute("Value", ""));
            }

            node = navi.Select("/Config/GainBrightBands");
            if (node.MoveNext())
            {
                configSettings.GainBrightBands = int.Parse(node.Current.GetAttribute("Value", ""));
            }

            node = navi.Select("/Config/GainFaintBands");
            if (node.MoveNext())
            {
                configSettings.GainFaintBands = int.Parse(node.Current.GetAttribute("Value", ""));
            }


            node = navi.Select("/Config/DarkCorrection");
            if(node.MoveNext())
            {
                configSettings.IsDarkCorrection = Boolean.Parse( node.Current.GetAttribute("Value",""));
            }

            node = navi.Select("/Config/FlatCorrection");
            if (node.MoveNext())
            {
                configSettings.IsFlatCorrection = Boolean.Parse( node.Current.GetAttribute("Value", ""));
            }


            // Get Applicaton Configuration
            node = navi.Select("/Config/Applications/Application");
            // Each entry gets its own try, so one bad Application element does not abort the loop.
            // It is still added, but with fallback values.
            SystemApplication app = null;
            
            while (node.MoveNext())
            {
                XPathNavigator nav = node.Current;

                try
                {
                    app = new SystemApplication();
                    app.Name = nav.GetAttribute("Name", "");
                    app.MinExposure = double.Parse(node.Current.GetAttribute("MinExposure",""), CultureInfo.InvariantCulture);
                    app.MaxExposure = double.Parse(node.Current.GetAttribute("MaxExposure",""), CultureInfo.InvariantCulture);
                    app.ApertureType = int.Parse(node.Current.GetAttribute("ApertureType",""));
                    app.IsApplyDynamicTransWhiteFlat = Boolean.Parse(node.Current.GetAttribute("ApplyDynamicTransWhiteFlat", ""));
                }
                catch
                {
                    // The name is overwritten even if it parsed before the failing attribute.
                    // Example: MinExposure="abc" produces an entry called "Undefined" with limits
                    // 1e-3 to 10.0 and ApertureType 2.
                    app.Name = "Undefined";
                    app.MinExposure = 1e-3;
                    app.MaxExposure = 10.0;
                    app.ApertureType = 2;
                    app.IsApplyDynamicTransWhiteFlat = false;
                }

                configSettings.Applications.Add(app);
            }



            // Clear XPath nodes
            navi = null;
        }

        public static void LoadCameraConfiguration()
        {
            string cameraFilePath = Path.Combine(applicationDataPath, cameraConfigFilename);

            if (!File.Exists(cameraFilePath))
            {
                throw new ArgumentException("Configuration file does not exits: " + cameraConfigFilename);
            }

            XPathDocument docCamera = new XPathDocument(cameraFilePath);
            XPathNavigator navCamera = docCamera.CreateNavigator();

            XPathNodeIterator nodeCamera = navCamera.Select("/Config/Settings/Setting");

            // Each Setting element overwrites the same four properties, so the last one wins. With
            // none, the existing values stay, such as the constructor's 1920 by 1440. A bad
            // attribute throws partway through, leaving earlier properties already updated.
            while (nodeCamera.MoveNext())
            {
                // Apply to the things in question
                XPathNavigator nav = nodeCamera.Current;
                configSettings.OffsetX = int.Parse(nav.GetAttribute("OffsetX", ""));
                configSettings.OffsetY = int.Parse(nav.GetAttribute("OffsetY", ""));
                configSettings.Width = int.Parse(nav.GetAttribute("Width", ""));
                configSettings.Height = int.Parse(nav.GetAttribute("Height", ""));
            }
        }

        public static void LoadEmailSettings()
        {
            string emailSettingsPath = string.Empty;

            try
            {
                // read the serialized settings
                emailSettingsPath = Path.Combine(ApplicationDataPath, emailSettingsFilename);
                // With no file, the shared SendMailSettings keeps its empty defaults or whatever
                // an earlier load set.
                if (File.Exists(emailSettingsPath))
                {
                    // Read in the Contents of settings file and extracting the Email settings
                    XDocument xdoc = XDocument.Load(emailSettingsPath);

                    // Only direct children of the root element are considered; deeper SMTPSettings
                    // elements are ignored.
                    IEnumerable<XElement> emailSettings = from Q in xdoc.Root.Elements("SMTPSettings") select Q;

                    if (emailSettings.Count() > 0)
                    {
                        // With several SMTPSettings elements, the last one wins. A missing child
                        // element makes .Value throw before any field is assigned; the empty catch
                        // swallows it, and the settings keep their previous values.
                        foreach (XElement setting in emailSettings)
                        {
                            string sendFrom = setting.Element("EmailAddress").Value;
                            string server = setting.Element("SMTPServer").Value;
                            string port = setting.Element("SMTPPort").Value;
                            string user = setting.Element("SMTPAuthenUser").Value;
                            string pwd = setting.Element("SMTPAuthenPWD").Value;
                            
                            bool authen = false;
                            Boolean.TryParse(setting.Element("SMTPAuthenRequired").Value, out authen);
                            sendMailSettings.SendFrom = sendFrom;
                            sendMailSettings.SMTPServer = server;
                            sendMailSettings.SMTPPort = port;
                            sendMailSettings.SMTPAuthenticationUser = user;
                            sendMailSettings.SMTPAuthenticationPwd = pwd;
                            sendMailSettings.IsAuthenticationRequired = authen;
                        }
                    }
                }

            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
