using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Input;
using Utilities;

namespace WpfApplication
{
	/// <summary>
	/// Interaction logic for PasswordPrompt.xaml
	/// </summary>
	public partial class PasswordPrompt : System.Windows.Window
	{
		private const int WM_SYSCOMMAND = 0x0112;
		private const int SC_CLOSE = 0xF060;

		public PasswordPrompt()
		{
			this.InitializeComponent();

			this.Closed += Window_Closed;
			_PasswordBox.PasswordChanged += _PasswordBox_PasswordChanged;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			_PasswordBox.Focus();
			// Opens the on-screen keyboard as soon as the prompt loads by reusing the button
			// handler, which ignores its arguments.
			_KeyboardBtn_Click(sender, e);
		}

		private void Window_MouseDown(object sender, MouseButtonEventArgs e)
		{
			if (e.ChangedButton == MouseButton.Left)
				this.DragMove();
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			CloseOnscreenKeyboard();
		}

		private void CloseOnscreenKeyboard()
		{
			// Finds the touch keyboard by its window class; a handle of zero means none is open
			// and nothing is sent.
			int hWnd = WindowsInvoke.FindWindow("IPTIP_Main_Window", "");
			if (hWnd > 0)
			{
				WindowsInvoke.SendMessage(hWnd, WM_SYSCOMMAND, SC_CLOSE, 0);
			}
		}

		private void _KeyboardBtn_Click(object sender, RoutedEventArgs e)
		{
			string path = @"C:\Program Files\Common Files\Microsoft Shared\ink";
			string fileName = @"TabTip.exe";
			string file = Path.Combine(path, fileName);
			// The path is fixed; if TabTip.exe is not there, Process.Start throws, and because
			// Window_Loaded calls this, so does showing the prompt. The keyboard keeps running;
			// only this handle to it is released.
			Process.Start(file)?.Dispose();
		}

		/// <summary>
		/// Make sure the textbox string matches the stored salted password hash
		/// </summary>
		private void _OKBtn_Click(object sender, RoutedEventArgs e)
		{
			// Clears any earlier error so a failed attempt never shows a stale message.
			_StatusTextBlock.Text = string.Empty;

			//Compare the password with the stored hash to see if it matches
			string savedPasswordHash = SettingsManager.ApplicationSettings.PasswordHash;

			// Check for a match
			if (EncryptDecrypt.VerifyString(_PasswordBox.Password, savedPasswordHash))
			{
				this.DialogResult = true;
				this.Close();
			}
			else
				_StatusTextBlock.Text = "Invalid password";
		}

		private void _Cancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

		private void _PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
		{
			_StatusTextBlock.Text = string.Empty;
		}
	}
}
