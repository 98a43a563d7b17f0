using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;

namespace WpfApplication
{
	/// <summary>
	/// Interaction logic for ChangePassword.xaml
	/// </summary>
	public partial class ChangePassword : UserControl
	{
		private readonly ChangePasswordViewModel _ViewModel = new ChangePasswordViewModel();
		private bool _IsClearing;

		public ChangePassword()
		{
			InitializeComponent();
			DataContext = _ViewModel;
			_ViewModel.PropertyChanged += ViewModel_PropertyChanged;
		}

		private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			// Password boxes do not bind, so their text goes to the view model here; boxes being
			// cleared after a change are not copied.
			if (_IsClearing)
			{
				return;
			}
			_ViewModel.OldPassword = _OldPasswordBox.Password;
			_ViewModel.NewPassword = _NewPasswordBox.Password;
			_ViewModel.NewPasswordConfirm = _NewPasswordConfirmBox.Password;
			UpdateErrors();
		}

		/// <summary>
		/// The error texts are read again, which also sets the view model's confirmation flags.
		/// </summary>
		private void UpdateErrors()
		{
			foreach (TextBlock error in new[] { _OldPasswordError, _NewPasswordError, _NewPasswordConfirmError })
			{
				BindingOperations.GetBindingExpression(error, TextBlock.TextProperty).UpdateTarget();
			}
			CommandManager.InvalidateRequerySuggested();
		}

		/// <summary>
		/// A successful change empties the view model's fields, NewPasswordConfirm last; the boxes follow.
		/// </summary>
		private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == "NewPasswordConfirm" && _ViewModel.OldPassword.Length == 0 && _OldPasswordBox.Password.Length > 0)
			{
				_IsClearing = true;
				_OldPasswordBox.Clear();
				_NewPasswordBox.Clear();
				_NewPasswordConfirmBox.Clear();
				_IsClearing = false;
				UpdateErrors();
			}
		}
	}
}
