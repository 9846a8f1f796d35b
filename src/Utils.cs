using System;
using System.Linq;
using System.Net;
using System.Reflection;
using Microsoft.Win32;

namespace MiteFen
{
	/// <summary>
	/// Environment descriptions for the log, and small text helpers.
	/// </summary>
	internal static class Utils
	{
		/// <summary>
		/// The installed .NET Framework 4.5+ release, as recorded in the registry.
		/// </summary>
		public static string GetDotNet45VersionDescription()
		{
			using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full\"))
			{
				object release = key?.GetValue("Release");
				return release == null ? ".NET Framework 4.5 or later: not found" : ".NET Framework 4.5 or later: release " + release;
			}
		}

		/// <summary>
		/// The installed VSTO runtime version, as recorded in the registry.
		/// </summary>
		public static string GetInstalledVSTOVersionDescription()
		{
			foreach (string path in new[] { @"SOFTWARE\Microsoft\VSTO Runtime Setup\v4R", @"SOFTWARE\Wow6432Node\Microsoft\VSTO Runtime Setup\v4R" })
			{
				using (RegistryKey key = Registry.LocalMachine.OpenSubKey(path))
				{
					object version = key?.GetValue("Version");
					if (version != null)
						return version.ToString();
				}
			}
			return "not found";
		}

		/// <summary>
		/// Replaces the XML entities of an escaped XML text.
		/// </summary>
		public static string UnescapeXmlString(string s)
		{
			return WebUtility.HtmlDecode(s);
		}

		/// <summary>
		/// The public properties of an object as a URL query: name=value pairs joined by '&amp;'.
		/// </summary>
		public static string GetQueryString(object obj)
		{
			return string.Join("&", obj.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance)
				.Select(p => new { p.Name, Value = p.GetValue(obj, null) })
				.Where(p => p.Value != null)
				.Select(p => Uri.EscapeDataString(p.Name) + "=" + Uri.EscapeDataString(p.Value.ToString())));
		}
	}
}
