/*
 * Reads the Windows visual-style state once, in the static constructor, and holds the shared UI
 * fonts and the desktop-composition change event. The fonts stay null until InitFonts runs, so
 * Font, BoldFont and GetFont depend on that call coming first.
 */
using System;
using System.Drawing;
using System.IO;
using Microsoft.Win32;
using ValleTia.StudioAppFramework;

namespace ValleTia.StudioAppFramework
{
	public class ThemeManager
	{
		static ThemeManager()
		{
			GetThemeInfo();
		}

		internal static void InitFonts()
		{
			// GDI+ substitutes another family when the requested one is missing, so comparing the
			// resulting family name detects that fallback.
			_font = new Font("Segoe UI", 8f * Metrics.CustomScaleFactor);
			if (_font.FontFamily.Name != "Segoe UI")
			{
				_font.Dispose();
				_font = new Font("Tahoma", 8f * Metrics.CustomScaleFactor);
			}

			_boldFont = new Font(_font, FontStyle.Bold);
		}

		internal static bool UseThemes
		{
			get
			{
				return _useThemes;
			}
		}

		public static bool ThemeIsAero
		{
			get
			{
				return _curTheme == "aero";
			}
		}

		/// <summary>
		/// Reads the current theme information from the Windows API
		/// </summary>
		internal static void GetThemeInfo()
		{
			_useThemes = Win32.IsAppThemed();

			// The extra slot, with 256 passed as the size, keeps a terminator; the Trim calls
			// strip the unused null padding.
			char[] name = new char[257];
			char[] color = new char[257];
			name[256] = color[256] = '\0';
			Win32.GetCurrentThemeName(name, 256, color, 256, null, 0);
			_curTheme = (new string(name)).Trim(new char[] { '\0' });
			// The theme name comes back as a file path, so a path ending in Aero.msstyles becomes
			// "aero" for ThemeIsAero.
			_curTheme = Path.GetFileNameWithoutExtension(_curTheme).ToLower();
			_curColorScheme = (new string(color)).Trim(new char[] { '\0' });
		}

		/// <summary>
		/// Gets an instance of a font by size
		/// </summary>
		public static Font GetFont(float emSize, bool bold = false)
		{
			// The size is scaled like the default font, so 9 with a scale factor of 1.5 gives
			// 13.5.
			return new Font(_font.FontFamily, emSize * Metrics.CustomScaleFactor,
				bold ? FontStyle.Bold : FontStyle.Regular);
		}

		/// <summary>
		/// Gets the default control font
		/// </summary>
		public static Font Font
		{
			get { return _font; }
		}

		/// <summary>
		/// Gets the default bold control font
		/// </summary>
		internal static Font BoldFont
		{
			get { return _boldFont; }
		}

		internal static bool IsDwmEnabled
		{
			get
			{
				// Without app theming, composition is reported off without asking the system.
				if (!_useThemes)
				{
					return false;
				}

				bool enabled = false;
				Win32.DwmIsCompositionEnabled(ref enabled);
				return enabled;
			}
		}

		internal static void RaiseDwmEnabledChanged()
		{
			if (DwmEnabledChanged != null)
			{
				DwmEnabledChanged(null, EventArgs.Empty);
			}
		}

		internal static event EventHandler DwmEnabledChanged;

		private static bool _useThemes;
		private static string _curTheme;
		private static string _curColorScheme;
		private static Font _font;
		private static Font _boldFont;
	}
}
