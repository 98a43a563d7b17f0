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
        /// One-way: the SHA-256 hash of the text's UTF-8 bytes, in Base64. The same text always
        /// gives the same string.
        /// </summary>
        public static string EncryptString(string text)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? string.Empty)));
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
