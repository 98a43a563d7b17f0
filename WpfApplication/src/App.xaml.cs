/*
 * At startup, builds a shared data folder from the machine-wide application data folder and the
 * assembly's company and product names, creating it when absent. It then points SettingsManager at
 * that folder, loads the settings and opens the main window with the path and both names.
 */
using System;
using System.IO;
using System.Reflection;
using System.Windows;

namespace WpfApplication
{
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application
	{
		protected override void OnStartup(StartupEventArgs e)
		{
			base.OnStartup(e);

			Assembly assembly = Assembly.GetExecutingAssembly();
			// Both attributes must be on the assembly; without one the cast gives null and reading
			// its name throws.
			string companyName = ((AssemblyCompanyAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyCompanyAttribute))).Company;
			string productName = ((AssemblyProductAttribute)Attribute.GetCustomAttribute(assembly, typeof(AssemblyProductAttribute))).Product;

			string commonAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
				companyName, productName);
			if (!Directory.Exists(commonAppDataPath))
			{
				Directory.CreateDirectory(commonAppDataPath);
			}

			// The data path is set before OnStartup, which reads Settings.xml from it.
			SettingsManager.ApplicationDataPath = commonAppDataPath;
			SettingsManager.OnStartup();

			MainWindow = new WpfApplication.MainWindow(commonAppDataPath, companyName, productName);
			MainWindow.Show();
		}
	}
}
