using System;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace MiteFen
{
	/// <summary>
	/// Globals of the add-in: the Excel application, the manager, the installation folder and the
	/// registry settings of the application.
	/// </summary>
	internal static class GL
	{
		private const string RegistryPath = @"Software\Lormevia\Explorer";

		public static Microsoft.Office.Interop.Excel.Application ExcelApp { get; private set; }
		public static Manager Manager { get; private set; }
		public static string InstallationPath { get; private set; }
		public static bool AlreadyUpdated { get; set; }

		public static Version ApplicationVersion
		{
			get { return Assembly.GetExecutingAssembly().GetName().Version; }
		}

		/// <summary>
		/// The active Excel window, as the owner of the add-in's forms.
		/// </summary>
		public static IWin32Window ExcelWindow
		{
			get
			{
				IntPtr handle = new IntPtr(ExcelApp.Hwnd);
				return (IWin32Window)Control.FromHandle(handle) ?? new NativeWindowHandle(handle);
			}
		}

		public static bool Excel2013Plus
		{
			get
			{
				double version;
				return double.TryParse(ExcelApp.Version, System.Globalization.NumberStyles.Float,
					System.Globalization.CultureInfo.InvariantCulture, out version) && version >= 15;
			}
		}

		/// <summary>
		/// The settings key of the current user, created when missing; the caller disposes it.
		/// </summary>
		public static RegistryKey RegistryKeySettings
		{
			get { return Registry.CurrentUser.CreateSubKey(RegistryPath); }
		}

		public static void InitGlobals(string installationPath, Microsoft.Office.Interop.Excel.Application app, Manager manager)
		{
			InstallationPath = installationPath;
			ExcelApp = app;
			Manager = manager;
		}

		public static object GetApplicationRegistryValueLMCU(string name)
		{
			string valueName;
			return GetApplicationRegistryValueLMCU(name, out valueName);
		}

		/// <summary>
		/// Reads a value from the local machine settings first, then from the current user's.
		/// valueName tells where it was found (null when not found).
		/// </summary>
		public static object GetApplicationRegistryValueLMCU(string name, out string valueName)
		{
			foreach (RegistryKey root in new[] { Registry.LocalMachine, Registry.CurrentUser })
			{
				using (RegistryKey key = root.OpenSubKey(RegistryPath))
				{
					object value = key?.GetValue(name);
					if (value != null)
					{
						valueName = key.Name + "\\" + name;
						return value;
					}
				}
			}
			valueName = null;
			return null;
		}

		public static void SetApplicationRegistryValue(string name, object value)
		{
			using (RegistryKey key = RegistryKeySettings)
			{
				key.SetValue(name, value);
			}
		}

		private class NativeWindowHandle : IWin32Window
		{
			public NativeWindowHandle(IntPtr handle)
			{
				Handle = handle;
			}

			public IntPtr Handle { get; private set; }
		}
	}
}
