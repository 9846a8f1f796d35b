using System;
using System.Drawing;
using Microsoft.Win32;

namespace MiteFen
{
	internal static partial class Helpers
	{
		/// <summary>
		/// The colour as Excel's BGR integer (red in the low byte).
		/// </summary>
		public static int ToBgr(this Color color)
		{
			return color.R | (color.G << 8) | (color.B << 16);
		}

		/// <summary>
		/// Reads a colour kept as an ARGB integer, or the default when the value is missing.
		/// </summary>
		public static Color GetColor(this RegistryKey key, string name, Color defaultColor)
		{
			object value = key.GetValue(name);
			// SetColor stores Color.Empty as 0, its ToArgb, which no picked colour gives.
			return value is int ? ((int)value == 0 ? Color.Empty : Color.FromArgb((int)value)) : defaultColor;
		}

		public static void SetColor(this RegistryKey key, string name, Color color)
		{
			key.SetValue(name, color.ToArgb(), RegistryValueKind.DWord);
		}

		/// <summary>
		/// The version as shown to the user: major.minor, with the build when there is one.
		/// </summary>
		public static string ToText(this Version version)
		{
			return version.ToString(version.Build > 0 ? 3 : 2);
		}
	}
}
