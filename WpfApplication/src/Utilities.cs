using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Input;

namespace Utilities
{
    /// <summary>
    /// A command that runs a delegate, enabled while its predicate (if any) says so.
    /// </summary>
    public class RelayCommand : ICommand
    {
        private readonly Action<object> _Execute;
        private readonly Predicate<object> _CanExecute;

        public RelayCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public RelayCommand(Action<object> execute, Predicate<object> canExecute)
        {
            if (execute == null)
            {
                throw new ArgumentNullException("execute");
            }
            _Execute = execute;
            _CanExecute = canExecute;
        }

        public event EventHandler CanExecuteChanged
        {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }

        public bool CanExecute(object parameter)
        {
            return _CanExecute == null || _CanExecute(parameter);
        }

        public void Execute(object parameter)
        {
            _Execute(parameter);
        }
    }

    public static class EncryptDecrypt
    {
        /// <summary>
        /// One-way: a new random salt and the PBKDF2 (SHA-256) hash of the text with it, both in
        /// Base64, as "salt:hash". The same text gives a new string each time, so check a text
        /// against a stored one with VerifyString.
        /// </summary>
        public static string EncryptString(string text)
        {
            byte[] salt = new byte[16];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                random.GetBytes(salt);
            }
            return Convert.ToBase64String(salt) + ":" + Hash(text, salt);
        }

        /// <summary>
        /// True when the text is the one hashed into the stored string. A stored string without a
        /// salt is the plain SHA-256 hash, in Base64, that Settings.xml held before.
        /// </summary>
        public static bool VerifyString(string text, string stored)
        {
            string[] parts = (stored ?? string.Empty).Split(':');
            if (parts.Length != 2)
            {
                using (SHA256 sha = SHA256.Create())
                {
                    return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty))) == stored;
                }
            }
            return Hash(text, Convert.FromBase64String(parts[0])) == parts[1];
        }

        private static string Hash(string text, byte[] salt)
        {
            using (Rfc2898DeriveBytes pbkdf2 = new Rfc2898DeriveBytes(Encoding.UTF8.GetBytes(text ?? string.Empty), salt, 10000, HashAlgorithmName.SHA256))
            {
                return Convert.ToBase64String(pbkdf2.GetBytes(32));
            }
        }
    }

    public static class WindowsInvoke
    {
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern int FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32.dll")]
        public static extern int SendMessage(int hWnd, int msg, int wParam, int lParam);
    }

    /// <summary>
    /// Font values as the text that Settings.xml keeps ("Italic", "Bold", "Condensed").
    /// </summary>
    public static class FontConversions
    {
        public static string FontStyleToString(FontStyle style)
        {
            return new FontStyleConverter().ConvertToInvariantString(style);
        }

        public static string FontWeightToString(FontWeight weight)
        {
            return new FontWeightConverter().ConvertToInvariantString(weight);
        }

        public static string FontStretchToString(FontStretch stretch)
        {
            return new FontStretchConverter().ConvertToInvariantString(stretch);
        }
    }
}
