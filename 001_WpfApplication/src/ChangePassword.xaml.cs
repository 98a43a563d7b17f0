using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace WpfApplication
{
    /// <summary>
    /// The password fields over ChangePasswordViewModel. Password boxes do not bind, so their
    /// text goes to the view model here, and its error texts are read again after each change.
    /// </summary>
    public partial class ChangePassword : UserControl
    {
        private readonly ChangePasswordViewModel _ViewModel = new ChangePasswordViewModel();

        public ChangePassword()
        {
            InitializeComponent();
            DataContext = _ViewModel;
            _ViewModel.PropertyChanged += ViewModel_PropertyChanged;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            _ViewModel.OldPassword = _OldPasswordBox.Password;
            _ViewModel.NewPassword = _NewPasswordBox.Password;
            _ViewModel.NewPasswordConfirm = _NewPasswordConfirmBox.Password;
            foreach (TextBlock error in new[] { _OldPasswordError, _NewPasswordError, _NewPasswordConfirmError })
            {
                BindingOperations.GetBindingExpression(error, TextBlock.TextProperty).UpdateTarget();
            }
        }

        /// <summary>
        /// A successful change empties the view model's fields; the boxes follow.
        /// </summary>
        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "PasswordValidationStatus" && _ViewModel.OldPassword.Length == 0 && _OldPasswordBox.Password.Length > 0)
            {
                _OldPasswordBox.Clear();
                _NewPasswordBox.Clear();
                _NewPasswordConfirmBox.Clear();
            }
        }
    }
}
