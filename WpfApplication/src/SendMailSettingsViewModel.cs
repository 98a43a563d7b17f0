using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Xml.Linq;
using Utilities;
using WpfApplication;

namespace ImagingSystem.ImageController
{
    /// <summary>
    /// Edits SettingsManager.SendMailSettings; Save writes them to EmailSettings.xml.
    /// </summary>
    internal class SendMailSettingsViewModel : ViewModelBase
    {
        private string _SendFrom;
        private string _SmtpServer;
        private string _SmtpPort;
        private bool _IsAuthenticationRequired;
        private string _AuthenticationUser;

        public SendMailSettingsViewModel()
        {
            SendMailSettings settings = SettingsManager.SendMailSettings;
            _SendFrom = settings.SendFrom;
            _SmtpServer = settings.SMTPServer;
            _SmtpPort = settings.SMTPPort;
            _IsAuthenticationRequired = settings.IsAuthenticationRequired;
            _AuthenticationUser = settings.SMTPAuthenticationUser;
            SaveCommand = new RelayCommand(param => Save(param as PasswordBox), param => true);
        }

        public string SendFrom
        {
            get { return _SendFrom; }
            set
            {
                if (_SendFrom != value)
                {
                    _SendFrom = value;
                    RaisePropertyChanged("SendFrom");
                }
            }
        }

        public string SmtpServer
        {
            get { return _SmtpServer; }
            set
            {
                if (_SmtpServer != value)
                {
                    _SmtpServer = value;
                    RaisePropertyChanged("SmtpServer");
                }
            }
        }

        public string SmtpPort
        {
            get { return _SmtpPort; }
            set
            {
                if (_SmtpPort != value)
                {
                    _SmtpPort = value;
                    RaisePropertyChanged("SmtpPort");
                }
            }
        }

        public bool IsAuthenticationRequired
        {
            get { return _IsAuthenticationRequired; }
            set
            {
                if (_IsAuthenticationRequired != value)
                {
                    _IsAuthenticationRequired = value;
                    RaisePropertyChanged("IsAuthenticationRequired");
                }
            }
        }

        public string AuthenticationUser
        {
            get { return _AuthenticationUser; }
            set
            {
                if (_AuthenticationUser != value)
                {
                    _AuthenticationUser = value;
                    RaisePropertyChanged("AuthenticationUser");
                }
            }
        }

        public ICommand SaveCommand { get; private set; }

        /// <summary>
        /// Stores the values (and the password box's password, when one was typed) and writes
        /// EmailSettings.xml in the form that SettingsManager.LoadEmailSettings reads.
        /// </summary>
        private void Save(PasswordBox passwordBox)
        {
            SendMailSettings settings = SettingsManager.SendMailSettings;
            settings.SendFrom = SendFrom;
            settings.SMTPServer = SmtpServer;
            settings.SMTPPort = SmtpPort;
            settings.IsAuthenticationRequired = IsAuthenticationRequired;
            settings.SMTPAuthenticationUser = AuthenticationUser;
            if (passwordBox != null && passwordBox.Password.Length > 0)
            {
                settings.SMTPAuthenticationPwd = passwordBox.Password;
            }

            XDocument document = new XDocument(new XElement("EmailSettings",
                new XElement("SMTPSettings",
                    new XElement("EmailAddress", settings.SendFrom),
                    new XElement("SMTPServer", settings.SMTPServer),
                    new XElement("SMTPPort", settings.SMTPPort),
                    new XElement("SMTPAuthenUser", settings.SMTPAuthenticationUser),
                    new XElement("SMTPAuthenPWD", settings.SMTPAuthenticationPwd),
                    new XElement("SMTPAuthenRequired", settings.IsAuthenticationRequired))));
            document.Save(Path.Combine(SettingsManager.ApplicationDataPath, SettingsManager.SendMailSettingsFilename));
        }
    }
}
