/*
 * Backs a password-change form. The IDataErrorInfo indexer validates the three text properties: it
 * checks the old password against the PasswordHash held in SettingsManager.ApplicationSettings and
 * compares the two new entries with each other. Each check records its outcome in a confirmation
 * flag as a side effect. The change command is enabled and runs only when both flags are set, so
 * the binding must already have queried the indexer for the current text. A successful change
 * stores a new hash in the shared settings object and clears the form, and a second command
 * launches the touch keyboard.
 */
using System;
using System.ComponentModel;
using System.Windows.Input;

using Utilities;

namespace WpfApplication
{
    class ChangePasswordViewModel : ViewModelBase, IDataErrorInfo
    {

        #region Private Members

        /// <summary>
        /// Set only by the indexer's OldPassword check and read by both the command's CanExecute
        /// and Execute. It stays false until the binding first validates OldPassword.
        /// </summary>
        private bool _IsOldPasswordConfirmed = false;
        /// <summary>
        /// Shared by the NewPassword and NewPasswordConfirm checks. It is true only while the two
        /// entries are equal, and it also stops those checks from raising change notifications for
        /// each other without end.
        /// </summary>
        private bool _IsNewPasswordConfirmed = false;

        private string _OldPassword = String.Empty;
        private string _NewPassword = String.Empty;
        private string _NewPasswordConfirm = String.Empty;
        private string _PasswordValidationStatus = String.Empty;

        private RelayCommand _ChangePasswordCommand;
        private RelayCommand _ShowKeyboardCommand;

        #endregion // Private Members

        #region Constructors

        public ChangePasswordViewModel()
        {

        }

        #endregion Constructors


        #region Public Properties

        public string OldPassword
        {
            get { return _OldPassword; }
            set
            {
                if (_OldPassword != value)
                {
                    _OldPassword = value;

                    RaisePropertyChanged("OldPassword");
                    // Any edit wipes the status line, so a success message disappears once the
                    // user starts typing again. NewPassword and NewPasswordConfirm do the same.
                    PasswordValidationStatus = String.Empty;
                }
            }
        }

        public string NewPassword
        {
            get { return _NewPassword; }
            set
            {
                if (_NewPassword != value)
                {
                    _NewPassword = value;

                    RaisePropertyChanged("NewPassword");
                    PasswordValidationStatus = String.Empty;
                }
            }
        }

        public string NewPasswordConfirm
        {
            get { return _NewPasswordConfirm; }
            set
            {
                if (_NewPasswordConfirm != value)
                {
                    _NewPasswordConfirm = value;

                    RaisePropertyChanged("NewPasswordConfirm");
                    PasswordValidationStatus = String.Empty;
                }
            }
        }

        public string PasswordValidationStatus
        {
            get { return _PasswordValidationStatus; }
            set
            {
                if (_PasswordValidationStatus != value)
                {
                    _PasswordValidationStatus = value;
                    RaisePropertyChanged("PasswordValidationStatus");
                }
            }
        }

        #endregion Public Properties

        #region IDataErrorInfo Members

        /// <summary>
        /// Null means there is no object-level error; every validation message comes from the
        /// per-property indexer.
        /// </summary>
        public string Error
        {
            get { return null; }
        }

        /// <summary>
        /// Returns null for a valid property and a message otherwise. Any property name other than
        /// the three handled here always yields null. Each check also updates a confirmation flag,
        /// so this getter has side effects that the commands depend on.
        /// </summary>
        public string this[string passwordType]
        {
            get
            {
                string result = null;

                if (passwordType == "OldPassword")
                {
                    var CurrentPassword = SettingsManager.ApplicationSettings.PasswordHash;

                    // The stored PasswordHash is a salted hash, as ExecuteChangePasswordCommand
                    // writes it, so the old password is checked against it, not hashed again.
                    if (!EncryptDecrypt.VerifyString(_OldPassword, CurrentPassword))
                    {
                        result = "Old password does not match.";
                        _IsOldPasswordConfirmed = false;
                    }
                    else
                    {
                        _IsOldPasswordConfirmed = true;
                    }
                }

                if (passwordType == "NewPassword")
                {
                    if (!_NewPassword.Equals(_NewPasswordConfirm))
                    {
                        result = "New password does not match";
                        _IsNewPasswordConfirmed = false;
                    }
                    else if(!_IsNewPasswordConfirmed)
                    {
                        // Example: NewPassword is "abc" and the confirm box is empty, so the flag
                        // is false. Typing "abc" into the confirm box makes its branch set the
                        // flag and raise NewPassword, so that field re-validates and drops its
                        // stale error. That re-check finds the flag already true and raises
                        // nothing, which ends the exchange.
                        _IsNewPasswordConfirmed = true;

                        // Trick to redraw binding
                        RaisePropertyChanged("NewPasswordConfirm");
                    }
                }

                if (passwordType == "NewPasswordConfirm")
                {
                    if (!_NewPasswordConfirm.Equals(_NewPassword))
                    {
                        result = "New password does not match";
                        _IsNewPasswordConfirmed = false;
                    }
                    else if (!_IsNewPasswordConfirmed)
                    {
                        _IsNewPasswordConfirmed = true;

                        // Trick to redraw binding
                        RaisePropertyChanged("NewPassword");
                    }
                }

                return result;
            }
        }

        #endregion IDataErrorInfo Members

        #region Commands

        public ICommand ChangePasswordCommand
        {
            get
            {
                if (_ChangePasswordCommand == null)
                {
                    // Created on first access and then reused, so every binding shares one command
                    // instance.
                    _ChangePasswordCommand = new RelayCommand(param => this.ExecuteChangePasswordCommand(param),
                                                              param => this.CanExecuteChangePasswordCommand(param));
                }
                return _ChangePasswordCommand;
            }
        }


        protected void ExecuteChangePasswordCommand(object parameter)
        {
            // Rechecks the flags because this method can be reached without CanExecute having been
            // consulted.
            if (_IsOldPasswordConfirmed && _IsNewPasswordConfirmed)
            {
                var hashedPassword = EncryptDecrypt.EncryptString(_NewPassword);
                // Only the in-memory settings object changes here; SettingsManager writes it to
                // disk in SaveSettings, which runs from OnExit.
                SettingsManager.ApplicationSettings.PasswordHash = hashedPassword;

                PasswordValidationStatus = "Password successfully changed.";

                // The fields are reset through their backing fields plus explicit notifications
                // rather than through the setters. The setters would clear
                // PasswordValidationStatus and erase the success message just set.
                _OldPassword = String.Empty;
                RaisePropertyChanged("OldPassword");

                _NewPassword = String.Empty;
                RaisePropertyChanged("NewPassword");

                _NewPasswordConfirm = String.Empty;
                RaisePropertyChanged("NewPasswordConfirm");
            }
        }

        protected bool CanExecuteChangePasswordCommand(object parameter)
        {
            return (_IsOldPasswordConfirmed && _IsNewPasswordConfirmed);
        }

        public ICommand ShowKeyboardCommand 
        {
            get
            {
                if (_ShowKeyboardCommand == null)
                {
                    _ShowKeyboardCommand = new RelayCommand(param => this.ExecuteShowKeyboardCommand(param),
                                                              param => this.CanExecuteShowKeyboardCommand(param));
                }
                return _ShowKeyboardCommand;
            }
        }

        /// <summary>
        /// Starts TabTip.exe from a fixed install folder. Any exception from Process.Start
        /// propagates to whoever invoked the command.
        /// </summary>
        protected void ExecuteShowKeyboardCommand(object parameter)
        {
            // Workaround for tablets without a flip-out keyboard
            string virtualKeyboard = System.IO.Path.Combine(@"C:\Program Files\Common Files\Microsoft Shared\ink", "TabTip.exe");
            // Process.Start can return null when it does not start a new process, which is why the
            // handle is disposed through the null-conditional operator.
            System.Diagnostics.Process tablettip = System.Diagnostics.Process.Start(virtualKeyboard);
            // The keyboard keeps running; only this handle to it is released.
            tablettip?.Dispose();
        }

        protected bool CanExecuteShowKeyboardCommand(object parameter)
        {
            // Always enabled; unlike the change command, it depends on no validation state.
            return true;
        }

        #endregion Commands
    }
}
