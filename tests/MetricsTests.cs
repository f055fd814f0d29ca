/*
 * Checks how Metrics scales its static sizes for a DPI and a zoom. Each test runs AdjustForDpi
 * inside WithScaling, asserts on the scaled fields, and then gets every assignable static field
 * back. The assembly-wide switch below stops tests from running in parallel, because Metrics and
 * the shared application state are static.
 */
using System.Collections.Generic;
using System.Reflection;
using ValleTia.StudioAppFramework;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValleTia.StudioAppFramework.Tests
{
	public class MetricsTests
	{
		/// <summary>Runs the scaling, then puts every static field of Metrics back, since it scales in place.</summary>
		static void WithScaling(float dpi, float zoom, System.Action check)
		{
			// Takes a snapshot before scaling. Const (IsLiteral) and readonly (IsInitOnly) fields
			// are left out, so only assignable fields are captured and written back.
			var saved = new Dictionary<FieldInfo, object>();
			foreach (var f in typeof(Metrics).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
				if (!f.IsLiteral && !f.IsInitOnly)
					saved[f] = f.GetValue(null);
			try
			{
				Metrics.AdjustForDpi(dpi, zoom);
				check();
			}
			finally
			{
				foreach (var p in saved)
					p.Key.SetValue(null, p.Value);
			}
		}

		[Fact]
		public void DoubleDpiScalesSizesAndImagesAndDerivedHeights()
		{
			WithScaling(192, 1, () =>
			{
				// 192 / 96 gives a factor of 2, so 16 becomes 32 and 30 becomes 60. The
				// content-area height works out to 3 * 36 + 15 + 32 = 155.
				Assert.Equal(2f, Metrics.DpiFactor);
				Assert.Equal(32, Metrics.SmallImageSize);
				Assert.Equal(60, Metrics.TitleBarHeight);
				Assert.Equal(Metrics.TitleBarHeight + Metrics.RibbonTabAreaHeight, Metrics.TitleAndRibbonTabHeight);
				Assert.Equal(3 * (32 + 4) + 15 + 32, Metrics.RibbonContentAreaHeight);
				// halfway spacing: 6 * 1.5
				Assert.Equal(9, Metrics.SplitterWidth);
				Assert.Equal(Metrics.SplitButtonWidth, Metrics.ToolBarComboButtonWidth);
			});
		}

		[Fact]
		public void ModestDpiKeepsImagesAndCustomZoomLeavesDpiFactor()
		{
			WithScaling(120, 1.2f, () =>
			{
				Assert.Equal(1.25f, Metrics.DpiFactor);
				Assert.False(Metrics.ScaleImages);
				Assert.Equal(16, Metrics.SmallImageSize);
				// 22 * 1.25 = 27.5 yields 27. The one-argument form applies the DPI factor without
				// the zoom and drops the fraction.
				Assert.Equal(27, Metrics.AdjustForDpi(22));
				// size fields take dpi and zoom together: 30 * 1.25 * 1.2
				Assert.Equal(45, Metrics.TitleBarHeight);
			});
		}

		[Fact]
		public void NoScalingAt96DpiWithoutZoom()
		{
			WithScaling(96, 1, () =>
			{
				Assert.Equal(1f, Metrics.DpiFactor);
				Assert.Equal(30, Metrics.TitleBarHeight);
			});
		}
	}
}
