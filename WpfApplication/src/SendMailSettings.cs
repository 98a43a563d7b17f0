/*
 * Holds the outgoing-mail configuration as plain values: sender address, SMTP server, port, and an
 * optional authentication user and password. SettingsManager.LoadEmailSettings fills the one
 * shared instance from EmailSettings.xml. Until then, every string is empty and authentication is
 * off.
 */
using System;

namespace WpfApplication
{
    class SendMailSettings
    {
        private bool                 _IsAuthenticationRequired = false;
        
        private string        _SendFrom = String.Empty;
        private string        _SMTPServer = String.Empty;
        /// <summary>
        /// Kept as text exactly as read from the file; nothing here checks that it is a number.
        /// </summary>
        private string        _SMTPPort = String.Empty;
        private string        _SMTPAuthenticationUser = String.Empty;
        private string        _SMTPAuthenticationPwd = String.Empty;

        public SendMailSettings()
        {

        }


        public string SendFrom
        {
            get
            {
                return _SendFrom;
            }
            set
            {
                // The inequality check only skips a redundant assignment. The class raises no
                // change notifications, so nothing bound to these values hears about updates.
                if (_SendFrom != value)
                {
                    _SendFrom = value;
                }
            }
        }

        public string SMTPServer
        {
            get { return _SMTPServer; }
            set
            {
                if (_SMTPServer != value)
                {
                    _SMTPServer = value;
                }
            }
        }

        public string SMTPPort
        {
            get { return _SMTPPort; }
            set
            {
                if (_SMTPPort != value)
                {
                    _SMTPPort = value;
                }
            }
        }

        
        public string SMTPAuthenticationUser
        {
            get { return _SMTPAuthenticationUser; }
            set
            {
                if (_SMTPAuthenticationUser != value)
                {
                    _SMTPAuthenticationUser = value;
                }
            }
        }

        public string SMTPAuthenticationPwd
        {
            get { return _SMTPAuthenticationPwd; }
            set
            {
                if (_SMTPAuthenticationPwd != value)
                {
                    _SMTPAuthenticationPwd = value;
                }
            }
        }

        /// <summary>
        /// Filled from the SMTPAuthenRequired element through Boolean.TryParse, so any text other
        /// than true or false (in any case) leaves it false.
        /// </summary>
        public bool IsAuthenticationRequired
        {
            get { return _IsAuthenticationRequired; }
            set
            {
                if (_IsAuthenticationRequired != value)
                {
                    _IsAuthenticationRequired = value;
                }
            }
        }
    }
}
