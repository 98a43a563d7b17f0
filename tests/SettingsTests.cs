/*
 * Tests reading the program's XML configuration, saving and reloading its settings, and changing
 * its password, each against files in a fresh temporary folder. The constructor points the static
 * SettingsManager at that folder, and Dispose restores the old path and culture and deletes the
 * folder. Every test writes its input files through Write before calling the SettingsManager
 * method under test, then checks the shared static objects it exposes.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Utilities;
using WpfApplication;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The program's settings files and password rules, on files written to a temporary folder.
    /// SettingsManager is static, so these tests run one at a time in this class.
    /// </summary>
    public class SettingsTests : IDisposable
    {
        /// <summary>
        /// A new GUID per test instance gives each test its own folder, so files left by one test
        /// never reach the next.
        /// </summary>
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid());
        /// <summary>
        /// Field initializers run before the constructor body, so this reads the path before the
        /// constructor replaces it.
        /// </summary>
        private readonly string _PreviousPath = SettingsManager.ApplicationDataPath;
        /// <summary>
        /// Saved because the first test switches the thread's culture, which would otherwise leak
        /// into later tests.
        /// </summary>
        private readonly CultureInfo _PreviousCulture = CultureInfo.CurrentCulture;

        public SettingsTests()
        {
            Directory.CreateDirectory(_Folder);
            SettingsManager.ApplicationDataPath = _Folder;
        }

        public void Dispose()
        {
            SettingsManager.ApplicationDataPath = _PreviousPath;
            CultureInfo.CurrentCulture = _PreviousCulture;
            // The recursive flag also removes the Settings.xml that OnExit writes and any other
            // file a test left behind.
            Directory.Delete(_Folder, true);
        }

        /// <summary>
        /// Takes a bare file name and always writes inside this test's folder, where
        /// SettingsManager now looks.
        /// </summary>
        private void Write(string name, string text)
        {
            File.WriteAllText(Path.Combine(_Folder, name), text);
        }

        /// <summary>
        /// Holds two Setting elements so a test can see which one the loader keeps; both tests that
        /// need a camera file share it.
        /// </summary>
        private const string Camera = @"<Config><Settings>
            <Setting OffsetX='1' OffsetY='2' Width='30' Height='40'/>
            <Setting OffsetX='8' OffsetY='16' Width='640' Height='480'/></Settings></Config>";

        [Fact]
        public void LoadConfigFilesReadsEveryElement()
        {
            Write("Config.xml", @"<Config>
                <Model Value='GDBL2000'/><UVType Value='UV365'/><StandAloneMode Value='true'/><SerialPort Port='7'/>
                <FilterWheel><Filter Position='1' DisplayName='EtBr'/><Filter Position='2' DisplayName='SYBR'/></FilterWheel>
                <Lights><Light Position='1' LightCode='1' DisplayName='UV 302'/><Light Position='5' LightCode='B' DisplayName='Trans White'/></Lights>
                <ApertureTypes><Aperture Position='3' FStop='2.5' DisplayName='f/2.5'/></ApertureTypes>
                <GainNormal Value='5'/><GainBrightBands Value='6'/><GainFaintBands Value='7'/>
                <DarkCorrection Value='true'/><FlatCorrection Value='True'/>
                <Applications><Application Name='Gel' MinExposure='0.5' MaxExposure='20' ApertureType='3' ApplyDynamicTransWhiteFlat='true'/></Applications>
                </Config>");
            Write("Camera.xml", Camera);
            Write("EmailSettings.xml", @"<EmailSettings><SMTPSettings><EmailAddress>lab@example.org</EmailAddress>
                <SMTPServer>localhost</SMTPServer><SMTPPort>2525</SMTPPort><SMTPAuthenUser>lab</SMTPAuthenUser>
                <SMTPAuthenPWD>secret</SMTPAuthenPWD><SMTPAuthenRequired>True</SMTPAuthenRequired></SMTPSettings></EmailSettings>");
            // Taken before loading, so the later assertions pass only if LoadConfigFiles fills
            // this same object rather than swapping in a new one.
            var config = SettingsManager.ImagingSystemSettings;
            // a locale whose decimal separator is a comma reads the file's periods all the same
            CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
            comma.NumberFormat.NumberDecimalSeparator = ",";
            // The group separator is a period here, so a culture-based parse of "2.5" would not
            // give 2.5; the FStop assertion below therefore shows the loader reads numbers with a
            // fixed format.
            comma.NumberFormat.NumberGroupSeparator = ".";
            CultureInfo.CurrentCulture = comma;

            SettingsManager.LoadConfigFiles();

            Assert.Equal("GDBL2000", config.GelDocModel);
            Assert.Equal(Azure.ImagingSystem.UVTransType.UV365, config.UVType);
            Assert.True(config.IsStandAloneMode);
            Assert.Equal(7, config.ComPort);
            Assert.Equal(new[] { "EtBr", "SYBR" }, config.FilterWheelTypeOptions.Select(f => f.DisplayName));
            // The codes "1" and "B" are expected as 1 and 11, which is "B" read as hexadecimal.
            Assert.Equal(new[] { 1, 11 }, config.LightingTypeOptions.Select(l => l.LightCode));
            Assert.Equal(5, config.LightingTypeOptions[1].Position);
            Assert.Equal(2.5, config.ApertureTypeOptions.Single().FStop);
            Assert.Equal((5, 6, 7), (config.GainNormal, config.GainBrightBands, config.GainFaintBands));
            // The file spells one flag "true" and the other "True", so both casings must be
            // accepted.
            Assert.True(config.IsDarkCorrection && config.IsFlatCorrection);
            var application = config.Applications.Single();
            Assert.Equal(("Gel", 0.5, 20.0, 3, true), (application.Name, application.MinExposure, application.MaxExposure,
                                                        application.ApertureType, application.IsApplyDynamicTransWhiteFlat));
            // the last camera setting wins
            Assert.Equal((8, 16, 640, 480), (config.OffsetX, config.OffsetY, config.Width, config.Height));
            var mail = SettingsManager.SendMailSettings;
            Assert.Equal(("lab@example.org", "localhost", "2525", "lab", "secret", true),
                         (mail.SendFrom, mail.SMTPServer, mail.SMTPPort, mail.SMTPAuthenticationUser, mail.SMTPAuthenticationPwd, mail.IsAuthenticationRequired));
        }

        [Fact]
        public void MalformedApplicationTakesDefaultsAndMissingFilesBehave()
        {
            // Only MinExposure is unreadable; the other attributes are valid, yet the expected
            // result below replaces all of them.
            Write("Config.xml", @"<Config><Applications>
                <Application Name='Broken' MinExposure='soon' MaxExposure='2' ApertureType='1' ApplyDynamicTransWhiteFlat='false'/>
                </Applications></Config>");
            Write("Camera.xml", Camera);
            // Held and changed before loading so the test can see that a missing e-mail file
            // leaves the existing object's values alone.
            var mail = SettingsManager.SendMailSettings;
            mail.SMTPServer = "kept.example.org";

            // no EmailSettings.xml: the e-mail values stay
            SettingsManager.LoadConfigFiles();
            var application = SettingsManager.ImagingSystemSettings.Applications.Single();
            // Defaults the test expects for a failed application: name "Undefined", a minimum
            // exposure of 0.001, a maximum of 10, aperture 2 and no dynamic flat, none taken from
            // the file.
            Assert.Equal(("Undefined", 1e-3, 10.0, 2, false), (application.Name, application.MinExposure, application.MaxExposure,
                                                                application.ApertureType, application.IsApplyDynamicTransWhiteFlat));
            Assert.Equal("kept.example.org", mail.SMTPServer);

            File.Delete(Path.Combine(_Folder, "Config.xml"));
            // With Config.xml gone, loading is expected to fail with an ArgumentException.
            Assert.Throws<ArgumentException>(() => SettingsManager.LoadConfigFiles());
        }

        [Fact]
        public void SettingsRoundTripThroughSettingsXml()
        {
            // The object is changed in place, so OnExit saves whatever it holds at that moment.
            Settings settings = SettingsManager.ApplicationSettings;
            settings.IsSimulationMode = true;
            settings.TextFontFamilyName = "Courier New";
            settings.TextFontSize = 18;
            settings.MainWindowStateInfo.Width = 1024;
            settings.RecentFiles.Clear();
            settings.RecentFiles.Add(@"C:\Images\gel.tif");
            SettingsManager.OnExit();
            Assert.True(File.Exists(Path.Combine(_Folder, "Settings.xml")));

            // These changes come after the save; if OnStartup reads the file, the reloaded values
            // show the saved state, not these.
            settings.IsSimulationMode = false;
            settings.RecentFiles.Clear();
            SettingsManager.OnStartup();

            Settings loaded = SettingsManager.ApplicationSettings;
            // OnStartup is expected to put a new Settings object in place, so the changed object
            // above is no longer the one exposed.
            Assert.NotSame(settings, loaded);
            Assert.True(loaded.IsSimulationMode);
            Assert.Equal(("Courier New", 18.0, 1024.0), (loaded.TextFontFamilyName, loaded.TextFontSize, loaded.MainWindowStateInfo.Width));
            Assert.Equal(new[] { @"C:\Images\gel.tif" }, loaded.RecentFiles);
            // The hash was not set in this test; this checks that whatever value it had survives
            // the save and reload unchanged.
            Assert.Equal(settings.PasswordHash, loaded.PasswordHash);
        }

        [Fact]
        public void ChangePasswordRefusesWrongInputThenChanges()
        {
            // Stores the hash of "old" so the view model has a known password to check against.
            SettingsManager.ApplicationSettings.PasswordHash = EncryptDecrypt.EncryptString("old");
            ChangePasswordViewModel viewModel = new ChangePasswordViewModel();

            viewModel.OldPassword = "wrong";
            viewModel.NewPassword = "new";
            viewModel.NewPasswordConfirm = "new";
            // The indexer gives a field's error text, or null when the field is valid.
            Assert.Equal("Old password does not match.", viewModel["OldPassword"]);
            // Null because NewPassword and NewPasswordConfirm agree, even while the old password
            // is wrong.
            Assert.Null(viewModel["NewPassword"]);
            Assert.False(viewModel.ChangePasswordCommand.CanExecute(null));

            viewModel.OldPassword = "old";
            // A correct old password with a confirmation that differs still keeps the command
            // disabled.
            viewModel.NewPasswordConfirm = "other";
            Assert.Null(viewModel["OldPassword"]);
            Assert.Equal("New password does not match", viewModel["NewPasswordConfirm"]);
            Assert.False(viewModel.ChangePasswordCommand.CanExecute(null));

            viewModel.NewPasswordConfirm = "new";
            Assert.Null(viewModel["NewPasswordConfirm"]);
            Assert.True(viewModel.ChangePasswordCommand.CanExecute(null));
            // Executing stores the new hash, sets the status text and empties OldPassword, as the
            // assertions below check.
            viewModel.ChangePasswordCommand.Execute(null);

            // stored as a salted one-way hash: the same password never gives the same text twice
            string stored = SettingsManager.ApplicationSettings.PasswordHash;
            Assert.True(EncryptDecrypt.VerifyString("new", stored));
            // Hashing "new" a second time gives text different from the stored hash, yet
            // VerifyString above still accepts the stored one.
            Assert.NotEqual(EncryptDecrypt.EncryptString("new"), stored);
            Assert.Equal("Password successfully changed.", viewModel.PasswordValidationStatus);
            Assert.Equal(string.Empty, viewModel.OldPassword);

            // a Settings.xml written before the salt holds the plain SHA-256 hash, which still opens
            SettingsManager.ApplicationSettings.PasswordHash = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes("new")));
            viewModel.OldPassword = "new";
            // The unsalted hash of "new" is accepted as the old password, so no error is reported.
            Assert.Null(viewModel["OldPassword"]);
        }
    }
}
