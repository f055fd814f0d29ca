/*
 * Holds the pixel sizes that lay out the ribbon, toolbars, menus, tabs and popups, with defaults
 * for 96 DPI. AdjustForDpi(dpi, customScaleFactor) rescales them in place. Most sizes take the DPI
 * ratio times the custom factor, some take only the midpoint between that and 1, and several
 * heights are rebuilt from the small image size. The int and Size overloads and the combo
 * extension scale by the DPI ratio alone.
 */
using System.Drawing;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	public class Metrics
	{
		internal static int SmallImageSize= 16;
		internal static int LargeImageSize = 32;
		internal static int GenericPadding = 4;

		internal static int TitleBarHeight = 30;
		internal static int RibbonTabAreaHeight = 23;
		/// <summary>
		/// Computed from the defaults (30 + 23 = 53) and recomputed at the end of AdjustForDpi.
		/// </summary>
		internal static int TitleAndRibbonTabHeight = TitleBarHeight + RibbonTabAreaHeight;
		internal static int RibbonContentAreaHeight = 91;
		internal static int RibbonGroupTitleHeight = 16;
		internal static int RibbonTripletItemHeight = 20;
		/// <summary>
		/// Vertical gap between triplet rows; double-label rows add RibbonTripletDistDbl per row.
		/// </summary>
		internal static int RibbonTripletDist = 2;
		internal static int RibbonTripletDistDbl = 8;
		internal static int RibbonScrollButtonWidth = 16;
		internal static int RibbonSmallButtonHeight = 20;
		internal static int QuickAccessToolbarHeight = 21;
		internal static int RibbonGroupDist = 4;
		internal static int FileTabDist = 4;
    internal static int RibbonTabDist = 0;
    internal static int RibbonTabPadding = 16;
		internal static int GalleryPadding = 4;
		internal static int ScreenTipWidthNoImage = 210;
		internal static int ScreenTipWidthImage = 318;
		/// <summary>
		/// Starts at 210 - 24 = 186; after that it is scaled on its own, not recomputed from the
		/// width.
		/// </summary>
		internal static int ScreenTipTextWidth = ScreenTipWidthNoImage - 24;
		internal static int RibbonTabStartPos = 0;
		internal static int RibbonTabScrollButtonWidth = 15;
		internal static int CompactGroupButtonSize = 30;
		internal static int InlineGalleryButtonWidth = 14;
		internal static int TinyImageSize = 8;
		internal static int BackstageTabAreaWidth = 180;
		internal static int SplitButtonWidth = 10;
		/// <summary>
		/// A property, so it follows SplitButtonWidth after scaling.
		/// </summary>
		internal static int ToolBarComboButtonWidth => SplitButtonWidth;
		internal static int SplitterWidth = 6;
		internal static int DockButtonSize = 32;
		public static int MdiTabHeight = 20;
		public static int MdiTabOffset = 8;
		public static int MdiTabSpace = 5;
		public static int MdiButtonSize = 14;
		public static int MdiButtonDist = 2;
		internal static int TabHeight = 20;
		internal static int CaptionHeight = 18;
		internal static int ToolBarHeight = 24;
		internal static int ToolBarGripperWidth = 8;
		internal static int ToolBarButtonWidth = 22;
		internal static int ToolBarSeparatorWidth = 6;
		internal static int MenuItemHeight = 22;
    internal static int MenuIconAreaWidth = 26;
    internal static int MenuSeparatorHeight = 3;
		internal static int MenuArrowAreaWidth = 20;
    internal static int MenuMaxWidth = 400;
		internal static int AutoHideAreaWidth = 20;
		internal static int NotificationAreaHeight = 22;
		internal static int KeytipMinWidth = 16;
		internal static int KeytipHeight = 17;
		internal static int StatusBarHeight = 20;
    internal static int BackstageMenuSmallItemHeight = 28;
    internal static int BackstageMenuLargeItemHeight = 38;

		/// <summary>
		/// Holds only dpi/96; the custom factor is stored separately.
		/// </summary>
		static float _dpiFactor = 1.0f;
		static float _customScaleFactor = 1.0f;

		static Metrics()
		{
			Update();
		}

		internal static float DpiFactor => _dpiFactor;

		internal static float CustomScaleFactor => _customScaleFactor;

		/// <summary>
		/// 120 DPI (1.25) keeps images at 16 pixels, while 144 DPI (1.5) scales them; the custom
		/// factor plays no part.
		/// </summary>
		internal static bool ScaleImages => _dpiFactor > 1.3f;

		internal static int AdjustForDpi(int value)
		{
			// Truncates, so 1.5 * 5 gives 7.
			return (int)(_dpiFactor * value);
		}

		internal static Size AdjustForDpi(Size size)
		{
			size.Width = AdjustForDpi(size.Width);
			size.Height = AdjustForDpi(size.Height);

			return size;
		}

		internal static Image SelectSmallImage(CommandBarControl ctl)
		{
			// From a factor of 1.9 (192 DPI gives 2.0), small slots use the large image when there
			// is one; otherwise the normal image is used, falling back to the large one.
			if (_dpiFactor >= 1.9 && ctl.LargeImage != null)
			{
				return ctl.LargeImage ?? ctl.Image;
			}

			return ctl.Image ?? ctl.LargeImage;
		}

		/// <summary>
		/// Scales the current values, so a second call would scale already scaled sizes again.
		/// </summary>
		internal static void AdjustForDpi(float dpi, float customScaleFactor)
		{
			// At 96 DPI or below with no custom factor nothing changes and DpiFactor stays 1.
			if (dpi <= 96 && customScaleFactor == 1)
			{
				return;
			}

			var f = dpi / 96;
			_dpiFactor = f;
			_customScaleFactor = customScaleFactor;

			f *= _customScaleFactor;

			// Midpoint between 1 and f, for gaps and widths that should grow less: f 1.5 gives
			// 1.25, so SplitterWidth 6 becomes 7.
			var halfDpi = (1.0f + f) / 2;

			TitleBarHeight = (int)(TitleBarHeight * f);

			if (ScaleImages)
			{
				SmallImageSize = AdjustForDpi(SmallImageSize);
				LargeImageSize = AdjustForDpi(LargeImageSize);
				TinyImageSize = AdjustForDpi(TinyImageSize);
			}

			RibbonSmallButtonHeight = SmallImageSize + 4;

			RibbonTabAreaHeight = (int)(RibbonTabAreaHeight * f);
			RibbonGroupTitleHeight = (int)(RibbonGroupTitleHeight * f);
			// At 144 DPI: small images 24, button height 28, group title 24, giving 3 * 28 + 15 +
			// 24 = 123.
			RibbonContentAreaHeight = 3 * RibbonSmallButtonHeight + 15 + RibbonGroupTitleHeight;

			QuickAccessToolbarHeight = SmallImageSize + 5;
			ToolBarButtonWidth = SmallImageSize + 6;
			ToolBarHeight = SmallImageSize + 8;

			SplitButtonWidth = (int)(SplitButtonWidth * f);

			SplitterWidth = (int)(SplitterWidth * halfDpi);
			RibbonTripletItemHeight = SmallImageSize + 4;
			RibbonTripletDist = (int)(RibbonTripletDist * halfDpi);
			RibbonTripletDistDbl = (int)(RibbonTripletDistDbl * halfDpi);

			RibbonGroupDist = (int)(RibbonGroupDist * halfDpi);
		  RibbonTabDist = (int)(RibbonTabDist * f);
		  FileTabDist = (int)(FileTabDist * f);
			ScreenTipWidthNoImage = (int)(ScreenTipWidthNoImage * f);
			ScreenTipWidthImage = (int)(ScreenTipWidthImage * f);
			ScreenTipTextWidth = (int)(ScreenTipTextWidth * f);
			RibbonTabStartPos = (int)(RibbonTabStartPos * f);
			CompactGroupButtonSize = (int)(CompactGroupButtonSize * f);

			MdiTabHeight = (int)(MdiTabHeight * f);
			MdiTabOffset = (int)(MdiTabOffset * f);
			TabHeight = (int)(TabHeight * f);
			MenuItemHeight = (int)(MenuItemHeight * f);
			MenuIconAreaWidth = (int)(MenuIconAreaWidth * halfDpi);
			NotificationAreaHeight = (int)(NotificationAreaHeight * f);
			KeytipMinWidth = (int)(KeytipMinWidth * f);
			KeytipHeight = (int)(KeytipHeight * f);
			StatusBarHeight = (int)(StatusBarHeight * f);

      BackstageMenuSmallItemHeight = (int)(BackstageMenuSmallItemHeight * halfDpi);
      BackstageMenuLargeItemHeight = (int)(BackstageMenuLargeItemHeight * f);

			BackstageTabAreaWidth = (int)(BackstageTabAreaWidth * halfDpi);
			MdiButtonSize = (int)(MdiButtonSize * f);
			MdiButtonDist = (int)(MdiButtonDist *f);
			MdiTabSpace = (int)(MdiTabSpace * f);

			TitleAndRibbonTabHeight = TitleBarHeight + RibbonTabAreaHeight;

			Update();
		}

		public static void Update()
		{
			var locale = System.Threading.Thread.CurrentThread.CurrentUICulture.TwoLetterISOLanguageName;

			switch (locale)
			{
				case "de":
				case "fr":
					break;
			}
		}
	}

	internal static class MetricsExtensions
	{
		/// <summary>
		/// For example, width 100 at factor 1.5 gives 150; the custom factor is not applied.
		/// </summary>
		public static int GetScaledWidth(this CommandBarComboBox combo)
		{
			return (int)(Metrics.DpiFactor * combo.Width);
		}
	}
}
