/*
 * Paints the ribbon's tab strip and the content of the selected tab with GDI+, and measures the
 * width of small ribbon items. DrawTabs draws the selected, hovered and first backstage tab, then
 * the labels of every tab. DrawTabContentArea walks each group of a tab, draws its divider,
 * highlight and title, and sends each item to a drawing routine chosen by its RibbonItemType.
 * These routines share the controller's per-control state dictionary plus the tracked, pressed,
 * open-popup and focused controls, and read layout only from the precomputed Rect of each item.
 * The static constructor builds the shared string formats and check-box bitmaps once, before any
 * drawing method runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// Holds no per-call state: every method takes the Graphics and the ribbon layout objects it
    /// draws, and only the string formats and bitmaps below are shared between calls.
    /// </summary>
    internal static class RibbonTabRenderer
    {
        // string formats

        private static readonly StringFormat _sfCenter;
        /// <summary>
        /// Centred horizontally but aligned to the top; used for single-line large-button captions
        /// so the text starts right under the image.
        /// </summary>
        private static readonly StringFormat _sfCenterTop;
        /// <summary>
        /// Left-aligned, vertically centred, never wrapped or trimmed; used for small-item
        /// captions, combo text and the width measurements in CalcTripletItemWidth, so the drawn
        /// text and the measured text use the same rules.
        /// </summary>
        private static readonly StringFormat _sfLeft;

        // images

        private static readonly Bitmap _checkBoxBitmap;
        /// <summary>
        /// Four check-box images, one for each combination of checked and tracked;
        /// DrawTripletButton picks one of them.
        /// </summary>
        private static readonly Bitmap _checkBoxTrackedBitmap;
        private static readonly Bitmap _checkBoxTrackedCheckedBitmap;
        private static readonly Bitmap _checkBoxCheckedBitmap;

        // consts

        public const int NumGroupAnimSteps = 8;
        /// <summary>
        /// Number of steps in a tab's flash animation; passed with RibbonTabInfo.FlashAnim to
        /// Draw.GetAnimOverlayColors.
        /// </summary>
        public const int NumFlashAnimSteps = 12;

        /// <summary>
        /// Runs once before first use, so the formats and bitmaps are ready for every draw call;
        /// the formats are never disposed and live for the process.
        /// </summary>
        static RibbonTabRenderer()
        {
            _sfCenter = new StringFormat(StringFormat.GenericDefault);
            _sfCenter.Alignment = StringAlignment.Center;
            _sfCenter.LineAlignment = StringAlignment.Center;
            // HotkeyPrefix.Hide keeps an ampersand from being drawn and shows no mnemonic
            // underline.
            _sfCenter.HotkeyPrefix = HotkeyPrefix.Hide;
            _sfCenter.Trimming = StringTrimming.EllipsisCharacter;
            // FitBlackBox lets glyphs overhang the layout box and NoClip lets text draw past it
            // instead of being cut off.
            _sfCenter.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.NoClip;

            _sfCenterTop = new StringFormat(StringFormat.GenericDefault);
            _sfCenterTop.Alignment = StringAlignment.Center;
            _sfCenterTop.LineAlignment = StringAlignment.Near;
            _sfCenterTop.HotkeyPrefix = HotkeyPrefix.Hide;
            _sfCenterTop.Trimming = StringTrimming.EllipsisCharacter;
            _sfCenterTop.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.NoClip;

            _sfLeft = new StringFormat(StringFormat.GenericDefault);
            _sfLeft.Alignment = StringAlignment.Near;
            _sfLeft.LineAlignment = StringAlignment.Center;
            _sfLeft.HotkeyPrefix = HotkeyPrefix.Hide;
            _sfLeft.Trimming = StringTrimming.None;
            // NoWrap with no trimming keeps the text on one line at its full width, which
            // CalcTripletItemWidth depends on when it measures with a 9999-pixel limit.
            _sfLeft.FormatFlags = StringFormatFlags.FitBlackBox | StringFormatFlags.NoWrap | StringFormatFlags.NoClip;

            _checkBoxBitmap = Images.CheckBox;
            _checkBoxTrackedBitmap = Images.CheckBoxTracked;
            _checkBoxTrackedCheckedBitmap = Images.CheckBoxTrackedChecked;
            _checkBoxCheckedBitmap = Images.CheckBoxChecked;
        }

        /// <summary>
        /// Draws in three passes in fixed order: the selected tab joined to the content panel, then
        /// the hover look of a tracked tab, then the first tab if it is a backstage tab, and last
        /// the labels and separators of all tabs on top. offset shifts every tab by the same number
        /// of pixels and width is the right edge of the content panel. The label pass reads the
        /// last element of tabs, so the list must hold at least one tab.
        /// </summary>
        public static void DrawTabs(Graphics g, int offset, int width, IList<RibbonTabInfo> tabs, RibbonTabInfo selectedTab, RibbonTabInfo trackedTab, object focusedElement)
        {
            // highlight
            if (selectedTab != null && !selectedTab.IsBackstageTab)
            {
                // Pos and Width are in strip coordinates; adding offset moves them into the
                // coordinates of g.
                int left = selectedTab.Pos + offset;
                int right = selectedTab.Pos + selectedTab.Width + offset;
                int yTop = Metrics.TitleAndRibbonTabHeight;
                int height = selectedTab.IsBackstageTab ? 1 : Metrics.RibbonContentAreaHeight;

                // Builds one closed outline that runs along the top of the content area from x = 0
                // to the tab's left edge, up and across the tab, down its right edge, on to width,
                // then down and back along the bottom of the panel. Filling this single figure
                // makes the selected tab and the content panel one shape with one gradient and one
                // border.
                GraphicsPath tabPath = new GraphicsPath();
                tabPath.AddLine(0, yTop, left, yTop);
                // The tab's top sits RibbonTabAreaHeight - 1 pixels above yTop, so its top edge
                // lands one pixel inside the tab area.
                tabPath.AddLine(left, yTop, left, yTop - Metrics.RibbonTabAreaHeight + 1);
                tabPath.AddLine(left, yTop - Metrics.RibbonTabAreaHeight + 1, right, yTop - Metrics.RibbonTabAreaHeight + 1);
                tabPath.AddLine(right, yTop - Metrics.RibbonTabAreaHeight + 1, right, yTop);
                tabPath.AddLine(right, yTop, width, yTop);
                tabPath.AddLine(width, yTop + height, 0, yTop + height);
                tabPath.CloseFigure();

                bool isContextGroupTab = (selectedTab.ContextGroup != null);

                // The gradient brush spans the bounds of the whole path, so the blend positions
                // run from the top of the tab to the bottom of the content panel.
                RectangleF bounds = tabPath.GetBounds();
                ColorBlend blend = new ColorBlend();
                blend.Colors = ThemeColors.RibbonTabBackgroundBlend;
                blend.Positions = ThemeColors.RibbonTabBackgroundBlendPositions;
                LinearGradientBrush brush = new LinearGradientBrush(bounds, Color.Black, Color.Black, LinearGradientMode.Vertical);
                brush.InterpolationColors = blend;
                g.FillPath(brush, tabPath);
                g.DrawPath(ThemeColors.RibbonTabBorderPen, tabPath);
                brush.Dispose();
                tabPath.Dispose();

                // Two nested open tab outlines are drawn just inside the selected tab to give it
                // an inner bevel; the second is inset by one pixel on each side.
                Rectangle tabRect = new Rectangle(left + 1, Metrics.TitleBarHeight + 3, selectedTab.Width - 2, Metrics.RibbonTabAreaHeight - 4);
                if (isContextGroupTab)
                {
                    // Tabs of a context group get a translucent white inner border instead of the
                    // theme pen, so the bevel stays visible over whatever colour the group's tab
                    // has.
                    Pen innerTabBorderPen = new Pen(Color.FromArgb(70, 255, 255, 255));
                    g.DrawPath(innerTabBorderPen, GetTabPath(tabRect));
                    tabRect.Inflate(-1, -1);
                    g.DrawPath(innerTabBorderPen, GetTabPath(tabRect));
                }
                else
                {
                    g.DrawPath(ThemeColors.RibbonTabInnerBorderPen, GetTabPath(tabRect));
                    tabRect.Inflate(-1, -1);
                    g.DrawPath(ThemeColors.RibbonTabInnerBorderPen, GetTabPath(tabRect));
                }

                // Keyboard focus on the selected tab's RibbonTab fills the tab with a fixed
                // two-colour vertical gradient over the bevel already drawn.
                if (focusedElement == selectedTab.RibbonTab)
                {
                    Rectangle focusRect = new Rectangle(selectedTab.Pos + 1 + offset, Metrics.TitleBarHeight + 2, selectedTab.Width - 2,
                                                        Metrics.RibbonTabAreaHeight - 2);
                    Brush focusBrush = new LinearGradientBrush(focusRect, Color.FromArgb(251, 223, 158),
                                                               Color.FromArgb(253, 240, 209), LinearGradientMode.Vertical);
                    g.FillRectangle(focusBrush, focusRect);
                    focusBrush.Dispose();
                }
            }

            // A tracked tab gets a hover look only when it is not the selected tab and not a
            // backstage tab; a backstage tab's hover is handled in the backstage pass below.
            if (trackedTab != null && !trackedTab.IsBackstageTab && trackedTab != selectedTab)
            {
                bool isVS2013Theme = UIEnvironment.VisualStyle.Theme == Theme.VS2013Light;
                Rectangle tabRect = new Rectangle(trackedTab.Pos + offset, Metrics.TitleBarHeight + 1, trackedTab.Width, Metrics.RibbonTabAreaHeight - 2);
                // Under the VS2013Light theme the hover outline is one pixel taller and its inner
                // line is fainter (alpha 100 against 180).
                if (isVS2013Theme)
                    tabRect.Height = tabRect.Height + 1;
                GraphicsPath tabPath = GetTabPath(tabRect);
                using (Brush hoverBrush = new SolidBrush(Color.FromArgb(60, 255, 255, 255)))
                    g.FillPath(hoverBrush, tabPath);
                g.DrawPath(ThemeColors.RibbonTabTrackedBorderPen, tabPath);
                tabPath.Dispose();

                // The inner outline sits one pixel inside on the left and right and one pixel
                // lower at the top, and is two pixels shorter so its bottom stays level with the
                // outer outline.
                tabRect.Inflate(-1, 0);
                tabRect.Height -= 2;
                tabRect.Y += 1;
                tabPath = GetTabPath(tabRect);
                using (Pen innerPen = new Pen(Color.FromArgb(isVS2013Theme ? 100 : 180, 255, 255, 255)))
                    g.DrawPath(innerPen, tabPath);
                tabPath.Dispose();
            }

            // Only the first tab is checked for backstage; a backstage tab anywhere else gets no
            // special background here, though its label colour still changes in the label pass.
            RibbonTabInfo rtiBackstage = (tabs.Count > 0 ? tabs[0] : null);
            if (rtiBackstage != null && rtiBackstage.IsBackstageTab)
            {
                Rectangle tabRect = new Rectangle(rtiBackstage.Pos + offset, Metrics.TitleBarHeight + 1, rtiBackstage.Width, Metrics.RibbonTabAreaHeight - 2);
                // The backstage tab is drawn one pixel taller, or two when selected, so a selected
                // backstage tab reaches further down.
                tabRect.Height = tabRect.Height + (selectedTab == rtiBackstage ? 2 : 1);
                GraphicsPath tabPath = GetTabPath(tabRect);
                g.FillPath(Draw.GetGradientBrush(tabRect, ThemeColors.BackstageRibbonTabBlend, new float[] { 0.0f, 0.5f, 1.0f }), tabPath);
                g.DrawPath(ThemeColors.BackstageRibbonTabBorderPen, tabPath);

                tabRect.Inflate(-1, 0);
                tabRect.Height -= 2;
                tabRect.Y += 1;
                tabPath = GetTabPath(tabRect);
                // Two translucent inner outlines follow, each inset one more pixel; both are
                // brighter (80 and 25 against 40 and 20) only while the tab is hovered and not
                // selected.
                int alpha = (trackedTab == rtiBackstage && selectedTab != rtiBackstage) ? 80 : 40;
                g.DrawPath(new Pen(Color.FromArgb(alpha, 255, 255, 255)), tabPath);

                if (selectedTab != rtiBackstage)
                {
                    // While the backstage tab is not selected a line along the bottom of its first
                    // inner outline separates it from the content area below.
                    g.DrawLine(ThemeColors.RibbonTabBorderPen, tabRect.Left - 1, tabRect.Bottom + 1, tabRect.Right + 2, tabRect.Bottom + 1);
                }

                tabRect.Inflate(-1, 0);
                tabRect.Height -= 2;
                tabRect.Y += 1;
                tabPath = GetTabPath(tabRect);
                alpha = (trackedTab == rtiBackstage && selectedTab != rtiBackstage) ? 25 : 20;
                g.DrawPath(new Pen(Color.FromArgb(alpha, 255, 255, 255)), tabPath);

                if (selectedTab != rtiBackstage)
                {
                    // The glare ellipse is the full tab-area height but starts halfway down the
                    // tab; cutting the fill rectangle to half that height keeps only the ellipse's
                    // upper half inside the tab. Its alpha is 120 while hovered and 60 otherwise.
                    Rectangle glareRect = new Rectangle(rtiBackstage.Pos + offset, Metrics.TitleBarHeight + Metrics.RibbonTabAreaHeight / 2,
                        rtiBackstage.Width, Metrics.RibbonTabAreaHeight);
                    alpha = (trackedTab == rtiBackstage) ? 120 : 60;
                    Brush glareBrush = Draw.GetRadialBrush(glareRect, Color.FromArgb(alpha, 255, 255, 255), Color.FromArgb(0, 255, 255, 255));
                    glareRect.Height = Metrics.RibbonTabAreaHeight / 2;
                    g.FillRectangle(glareBrush, glareRect);
                    glareBrush.Dispose();
                }
            }

            // text
            StringFormat sf = new StringFormat(StringFormatFlags.NoWrap);
            sf.LineAlignment = StringAlignment.Center;
            sf.Trimming = StringTrimming.None;
            sf.HotkeyPrefix = HotkeyPrefix.Hide;
            // One rectangle is reused for every label: Y and Height cover the tab area, and X and
            // Width are set per tab inside the loop.
            Rectangle textRect = new Rectangle(0, Metrics.TitleBarHeight, 0, Metrics.RibbonTabAreaHeight);
            Pen tabSeparatorPen = null;
            RibbonTabInfo lastTab = tabs[tabs.Count - 1];
            // rightPad is how far the last tab's right edge falls short of its preferred right
            // edge, less (RibbonTabDist - 4) for each gap between tabs; it decides whether
            // separators are drawn and how strong they are.
            int rightPad = (lastTab.PreferredPos + lastTab.PreferredWidth) - (lastTab.Pos + lastTab.Width);
            rightPad -= (Metrics.RibbonTabDist - 4) * (tabs.Count - 1);
            // Integer division gives steps of ten pixels. Example: rightPad 80 gives 8 - 5 = 3 and
            // alpha 3 * 255 / 5 = 153; rightPad 120 gives 7, capped at 5 for alpha 255; rightPad
            // 59 or less gives 0 or less and no separator pen.
            int separatorOpacity = rightPad / 10 - 5;
            if (separatorOpacity > 0)
            {
                if (separatorOpacity > 5)
                    separatorOpacity = 5;
                tabSeparatorPen = new Pen(Color.FromArgb(separatorOpacity * 255 / 5, 124, 160, 210));
            }
            foreach (RibbonTabInfo tab in tabs)
            {
                // The label area is one pixel inside the tab on each side.
                textRect.X = tab.Pos + 1 + offset;
                textRect.Width = tab.Width - 2;

                // A non-zero FlashAnim adds an animated overlay inset by 1 pixel horizontally and
                // 2 vertically; the positions 0, 0.5, 0.5, 1 give the gradient a hard step at the
                // middle.
                if (tab.FlashAnim != 0)
                {
                    Rectangle insetRect = Rectangle.Inflate(textRect, -1, -2);
                    GraphicsPath path = Draw.GetRectPath(insetRect);
                    Color[] colors = Draw.GetAnimOverlayColors(tab.FlashAnim, RibbonTabRenderer.NumFlashAnimSteps, ThemeColors.FlashTabBlend, 192);
                    Brush brush = Draw.GetGradientBrush(insetRect, colors, new float[] { 0.0f, 0.5f, 0.5f, 1.0f });
                    g.FillPath(brush, path);
                    brush.Dispose();
                    path.Dispose();
                }
                // A tab squeezed more than 15 pixels below its preferred width has its label
                // left-aligned so the start of the text stays readable. Example: preferred 80,
                // width 64 gives Near; width 65 gives Center. This alignment only affects the GDI+
                // path below.
                sf.Alignment = (tab.Width < tab.PreferredWidth - 15) ? StringAlignment.Near : StringAlignment.Center;

                // Colour priority is backstage, then selected, then tracked, then the default tab
                // text colour.
                Color textColor = ThemeColors.RibbonTabTextColor;
                if (tab.IsBackstageTab)
                    textColor = ThemeColors.RibbonTabBackstageTextColor;
                else if (tab == selectedTab)
                    textColor = ThemeColors.RibbonTabActiveTextColor;
                else if (tab == trackedTab)
                    textColor = ThemeColors.RibbonTabTrackedTextColor;

                // DWM specific
                if (ThemeManager.IsDwmEnabled)
                {
                    // Under DWM the label is rendered once into a cached bitmap stored on the tab,
                    // with the colour and size of that first draw. While TextBitmap stays set,
                    // later changes of selection, hover or width do not re-render it, and the DWM
                    // path always centres the text whatever sf says.
                    if (tab.TextBitmap == null)
                    {
                        TextFormatFlags flags = TextFormatFlags.HidePrefix | TextFormatFlags.HorizontalCenter | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter;
                        tab.TextBitmap = new DrawThemeTextExWrapper.CachedBitmap(g, tab.Text, ThemeManager.Font, textRect.Size, textColor, false, flags);
                    }
                    DrawThemeTextExWrapper.DrawText(g, textRect, tab.TextBitmap);
                }
                else
                {
                    using (Brush textBrush = new SolidBrush(textColor))
                        g.DrawString(tab.Text, ThemeManager.Font, textBrush, textRect, sf);
                }

                if (tabSeparatorPen != null)
                {
                    // The separator is drawn three pixels right of each label area, after every
                    // tab including the last.
                    g.DrawLine(tabSeparatorPen, textRect.Right + 3, textRect.Top, textRect.Right + 3, textRect.Bottom);
                }
            }
            sf.Dispose();
        }

        /// <summary>
        /// Returns an open path for the left side, top and right side of rect with no bottom edge;
        /// GraphicsPath joins the two line segments, which draws the top edge. Callers own and
        /// should dispose the returned path.
        /// </summary>
        private static GraphicsPath GetTabPath(Rectangle rect)
        {
            int left = rect.Left;
            int right = rect.Right;
            GraphicsPath tabPath = new GraphicsPath();
            tabPath.AddLine(left, rect.Bottom, left, rect.Top);
            tabPath.AddLine(right, rect.Top, right, rect.Bottom);
            return tabPath;
        }

        /// <summary>
        /// Draws every group of one tab at vertical position top, each shifted right by xOffset
        /// plus the group's Pos. Control states and the tracked, pressed and open-popup controls
        /// come from the controller. Every control drawn must have an entry in ControlStates, since
        /// the item routines read it with the dictionary indexer, which throws KeyNotFoundException
        /// for a missing key.
        /// </summary>
        public static void DrawTabContentArea(Graphics g, RibbonTabInfo rti, int xOffset, int top, RibbonController controller, CommandBarControl focusedElement)
        {
            Dictionary<CommandBarControl, ControlState> controlStates = controller.ControlStates;
            CommandBarControl trackedControl = controller.TrackedControl;
            CommandBarControl pressedControl = controller.PressedControl;
            CommandBarControl activePopupControl = controller.ActivePopupControl;
            // Both alignments are set here, but the drawing calls below use the shared static
            // formats.
            StringFormat sf = new StringFormat();
            sf.Alignment = StringAlignment.Center;
            sf.LineAlignment = StringAlignment.Center;

            foreach (RibbonGroupInfo rgi in rti.Groups)
            {
                // group dividers

                Rectangle rect = new Rectangle(xOffset + rgi.Pos, top + 3, rgi.Width, Metrics.RibbonContentAreaHeight - 6);
                // The divider sits two pixels right of the group's right edge; two shadow lines at
                // one pixel either side frame a line drawn with the main blend.
                Point p1 = new Point(rect.Right + 2, top);
                Point p2 = new Point(rect.Right + 2, top + Metrics.RibbonContentAreaHeight);
                Brush brush = Draw.GetGradientBrush(p1, p2, ThemeColors.RibbonGroupSeparatorBlend, new float[] { 0f, 1f });
                Brush brushShadow = Draw.GetGradientBrush(p1, p2, ThemeColors.RibbonGroupSeparatorShadowBlend, new float[] { 0f, 1f });
                Pen pen = new Pen(brush);
                Pen penShadow = new Pen(brushShadow);
                // The lines are inset two pixels from the top and bottom of the content area,
                // while the gradients keep the full height set by the original end points.
                p1.Y += 2;
                p2.Y -= 2;
                g.DrawLine(penShadow, p1.X - 1, p1.Y, p2.X - 1, p2.Y);
                g.DrawLine(penShadow, p1.X + 1, p1.Y, p2.X + 1, p2.Y);
                g.DrawLine(pen, p1, p2);
                pen.Dispose();
                penShadow.Dispose();
                brush.Dispose();
                brushShadow.Dispose();

                // group

                bool drawCompactGroup = rgi.Items == rgi.ItemsCollapsed;
                if (drawCompactGroup)
                {
                    RibbonItemInfo rii = rgi.Items[0];

                    bool isTracked = (rii.Control == trackedControl);
                    bool isPressedOrOpen = (rii.Control == pressedControl || rii.Control == activePopupControl);
                    if (isTracked || isPressedOrOpen)
                    {
                        // The highlight ellipse is twice the group's height but is filled only
                        // inside the group rectangle, so only its upper half shows. Alpha is 60
                        // under VS2013Light and 100 otherwise.
                        Rectangle radialRect = rect;
                        radialRect.Height *= 2;
                        int radialAlpha = UIEnvironment.VisualStyle.Theme == Theme.VS2013Light ? 60 : 100;
                        Brush highlightBrush = Draw.GetRadialBrush(radialRect, Color.FromArgb(radialAlpha, 255, 255, 255), Color.FromArgb(0, 255, 255, 255));
                        g.FillRectangle(highlightBrush, rect);
                        highlightBrush.Dispose();
                    }
                    // topPad centres the small image inside a square of side
                    // CompactGroupButtonSize; inflating the image rectangle by topPad later gives
                    // that square's border. Example: a 32-pixel button and a 16-pixel image give
                    // topPad 8 and a 32-pixel border square.
                    int topPad = (Metrics.CompactGroupButtonSize - Metrics.SmallImageSize) / 2;
                    Rectangle imageRect = new Rectangle(rect.X + rect.Width / 2 - Metrics.SmallImageSize / 2, rect.Y + 3 + topPad, Metrics.SmallImageSize, Metrics.SmallImageSize);
                    // Above a DPI factor of 1.9 the large image is preferred, otherwise the small
                    // one; each falls back to the other and then to
                    // CommandBarManager.DefaultImage.
                    Image groupImage = (Metrics.DpiFactor > 1.9 ? rgi.RibbonGroup.LargeImage ?? rgi.RibbonGroup.Image : rgi.RibbonGroup.Image ?? rgi.RibbonGroup.LargeImage) ?? CommandBarManager.DefaultImage;
                    if (groupImage != null)
                        g.DrawImage(groupImage, imageRect);

                    imageRect.Inflate(topPad, topPad);
                    g.DrawPath(ThemeColors.CompactGroupBorderPen, Draw.GetRectPath(imageRect));
                    // The caption goes below the bordered square and is always drawn as enabled;
                    // continue skips the title, the group button and the item pass, so no
                    // transform is set for a collapsed group.
                    DrawLargeButtonText(g, rii, rgi.Pos + 3 + xOffset, imageRect.Bottom + 6, rii.Rect.Height - imageRect.Height - 6, true);
                    continue;
                }

                // TrackedAnim of -1 means no hover animation. Groups on a context group's tab get
                // no hover highlight.
                if (rgi.TrackedAnim > -1 && rti.ContextGroup == null)
                {
                    Rectangle radialRect = rect;
                    radialRect.Height *= 2;
                    int radialAlpha = UIEnvironment.VisualStyle.Theme == Theme.VS2013Light ? 100 : 160;
                    // Alpha grows with the animation step. Example: theme alpha 160 and
                    // TrackedAnim 4 give 160 * 4 / 8 = 80; step 8 gives the full 160.
                    byte alpha = (byte)(radialAlpha * rgi.TrackedAnim / RibbonTabRenderer.NumGroupAnimSteps);
                    Brush highlightBrush = Draw.GetRadialBrush(radialRect, Color.FromArgb(alpha, 255, 255, 255), Color.FromArgb(0, 255, 255, 255));
                    g.FillRectangle(highlightBrush, rect);
                    highlightBrush.Dispose();
                }

                // The title band sits at the bottom of the content area, RibbonGroupTitleHeight
                // high, and loses TinyImageSize + 2 pixels on the right when the group has a
                // button, so the centred title does not run under it.
                Rectangle textRect = new Rectangle(rect.X, top + Metrics.RibbonContentAreaHeight - Metrics.RibbonGroupTitleHeight, rect.Width, Metrics.RibbonGroupTitleHeight);
                if (rgi.RibbonGroup.Button != null)
                {
                    textRect.Width -= Metrics.TinyImageSize + 2;
                }
                g.DrawString(rgi.Text, ThemeManager.Font, ThemeColors.RibbonGroupTitleBrush, textRect, _sfCenter);

                if (rgi.RibbonGroup.Button != null)
                {
                    CommandBarButton rgButton = rgi.RibbonGroup.Button;
                    // The group button's state must be present in the dictionary; when disabled it
                    // gets no highlight and Draw.DrawRibbonGroupButton is told it is disabled.
                    bool isGroupButtonEnabled = controlStates[rgButton].Enabled;
                    int size = Metrics.TinyImageSize + 4;
                    // The button is a square of TinyImageSize + 4 pixels, one pixel in from the
                    // group's right edge and four pixels above the bottom of the content area.
                    Rectangle r = new Rectangle(rect.Right - size - 1, top + Metrics.RibbonContentAreaHeight - size - 4, size, size);
                    if (isGroupButtonEnabled)
                    {
                        Draw.DrawControlHighlight(g, r, rgButton == trackedControl, false, rgButton == pressedControl, false);
                    }
                    Draw.DrawRibbonGroupButton(g, r.Left + 3, r.Top + 3, isGroupButtonEnabled);
                }

                // content

                g.TranslateTransform(xOffset + rgi.Pos + 2 + rgi.ControlOffset, top);

                foreach (RibbonItemInfo rii in rgi.Items)
                {
                    // Item types not listed here are skipped. The Group case calls a method whose
                    // body draws nothing, so only the GroupItem entries of a small button group
                    // appear.
                    switch (rii.Type)
                    {
                        case RibbonItemType.Separator:
                            DrawSeparator(g, rii);
                            break;
                        case RibbonItemType.Large:
                            DrawLargeButton(g, rii, controlStates, trackedControl, pressedControl, activePopupControl, focusedElement);
                            break;
                        case RibbonItemType.Small:
                            DrawTripletButton(g, rii, controlStates, trackedControl, pressedControl, activePopupControl, focusedElement);
                            break;
                        case RibbonItemType.Group:
                            DrawSmallButtonGroup(g, rii);
                            break;
                        case RibbonItemType.GroupItem:
                            DrawSmallButtonGroupItem(g, rii, controlStates, trackedControl, pressedControl, activePopupControl, focusedElement);
                            break;
                        case RibbonItemType.Inline:
                            DrawInlineGallery(g, rii, controlStates, trackedControl, pressedControl, activePopupControl, focusedElement);
                            break;
                    }
                }

                // ResetTransform sets the identity matrix, not the transform g had before this
                // method, so any transform set by the caller is gone after the first expanded
                // group.
                g.ResetTransform();
            }
        }

        /// <summary>
        /// Draws a vertical separator at Rect.X + 1 from AdjustForDpi(12) down to the top of the
        /// title band less AdjustForDpi(8), in the group-local coordinates set by the caller;
        /// shadow lines sit one pixel either side as for group dividers.
        /// </summary>
        private static void DrawSeparator(Graphics g, RibbonItemInfo rii)
        {
            Point p1 = new Point(rii.Rect.X + 1, Metrics.AdjustForDpi(12));
            Point p2 = new Point(rii.Rect.X + 1, Metrics.RibbonContentAreaHeight - Metrics.RibbonGroupTitleHeight - Metrics.AdjustForDpi(8));
            Brush brush = Draw.GetGradientBrush(p1, p2, ThemeColors.RibbonSeparatorBlend, new float[] { 0f, 0.5f, 1f });
            Brush brushShadow = Draw.GetGradientBrush(p1, p2, ThemeColors.RibbonSeparatorShadowBlend, new float[] { 0f, 0.5f, 1f });
            Pen pen = new Pen(brush);
            Pen penShadow = new Pen(brushShadow);
            g.DrawLine(penShadow, p1.X - 1, p1.Y, p2.X - 1, p2.Y);
            g.DrawLine(penShadow, p1.X + 1, p1.Y, p2.X + 1, p2.Y);
            g.DrawLine(pen, p1, p2);
            pen.Dispose();
            penShadow.Dispose();
            brush.Dispose();
            brushShadow.Dispose();
        }

        private static void DrawSmallButtonGroup(Graphics g, RibbonItemInfo rii)
        {
        }

        /// <summary>
        /// Draws one button of a small button group. Keyboard focus forces the tracked look even
        /// for a disabled control, while tracked, pressed and focused from the controller count
        /// only when the control is enabled.
        /// </summary>
        private static void DrawSmallButtonGroupItem(Graphics g, RibbonItemInfo rii, Dictionary<CommandBarControl, ControlState> controlStates, CommandBarControl trackedControl, CommandBarControl pressedControl, CommandBarControl activePopupControl, CommandBarControl focusedElement)
        {
            CommandBarControl ctl = rii.Control;
            bool isEnabled = controlStates[ctl].Enabled;
            bool isChecked = controlStates[ctl].Checked;
            bool isPopupOpen = (activePopupControl == ctl);
            Rectangle rect = rii.Rect;
            bool isTracked = trackedControl == ctl && isEnabled;
            bool isPressed = pressedControl == ctl && isEnabled;
            bool hasFocus = focusedElement == ctl && isEnabled;

            if (focusedElement == ctl)
                isTracked = true;

            // A combo box takes over the whole item: its field is the item width less the drop
            // button, and the method returns before any highlight or image.
            CommandBarComboBox combo = ctl as CommandBarComboBox;
            if (combo != null)
            {
                int comboWidth = rii.Rect.Width - Metrics.ToolBarComboButtonWidth;
                DrawComboBox(g, combo, comboWidth, rii.Rect, isEnabled, isTracked, isPressed, isPopupOpen);
                return;
            }

            // Checked and open-popup states trigger a highlight even when the control is disabled,
            // unlike tracked and pressed.
            if (isTracked || isChecked || isPressed || isPopupOpen)
            {
                Draw.DrawControlHighlight(g, rect, isTracked, isChecked, isPressed, isPopupOpen);
            }

            if (ctl is CommandBarPopup)
            {
                // For a popup the image area becomes a square as wide as the item is high, and the
                // drop arrow is drawn two pixels right of that square.
                rect.Width = rect.Height;
                Draw.DrawDownArrow(g, rect.Right + 2, rect.Top + 8, isEnabled);
            }

            Image image = Metrics.SelectSmallImage(ctl) ?? CommandBarManager.DefaultImage;
            if (image != null)
            {
                Draw.DrawImage(g, image, rect, new Size(Metrics.SmallImageSize, Metrics.SmallImageSize), isEnabled);
            }
        }

        /// <summary>
        /// Draws a small ribbon item as a check box or an image, then its caption, then a drop
        /// arrow or combo field. Checked normally counts only when enabled, and focus forces the
        /// tracked look as in the other routines.
        /// </summary>
        private static void DrawTripletButton(Graphics g, RibbonItemInfo rii, Dictionary<CommandBarControl, ControlState> controlStates, CommandBarControl trackedControl, CommandBarControl pressedControl, CommandBarControl activePopupControl, CommandBarControl focusedElement)
        {
            CommandBarControl ctl = rii.Control;
            string text = rii.Text;
            Rectangle rect = rii.Rect;
            bool isEnabled = controlStates[ctl].Enabled;
            CommandBarButton button = ctl as CommandBarButton;
            bool displayAsCheckButton = (button != null && button.DisplayAsCheckBox);
            bool isChecked = controlStates[ctl].Checked && isEnabled;
            bool isTracked = trackedControl == ctl && isEnabled;
            bool isPressed = pressedControl == ctl && isEnabled;

            if (focusedElement == ctl)
                isTracked = true;

            if (displayAsCheckButton)
            {
                // A check-box item shows its checked state even when disabled, overriding the
                // enabled test above.
                isChecked = controlStates[ctl].Checked;

                // The box is AdjustForDpi(12) + 1 pixels and vertically centred. Example: if
                // AdjustForDpi(12) returns 12 and the item is 22 high, the box is 13 pixels at
                // offset (22 - 13) / 2 = 4, and after two one-pixel insets the bitmap fills a
                // 9-pixel square.
                int checkBoxSize = 1 + Metrics.AdjustForDpi(12);
                int checkBoxTopOffset = (rect.Height - checkBoxSize) / 2;
                Rectangle checkBoxRect = new Rectangle(rect.Left + 2, rect.Top + checkBoxTopOffset, checkBoxSize, checkBoxSize);
                Pen borderPen = new Pen(isTracked ? Color.FromArgb(85, 119, 163) : Color.FromArgb(171, 193, 222));
                g.DrawRectangle(borderPen, checkBoxRect);
                borderPen.Dispose();
                checkBoxRect.Inflate(-1, -1);
                using (Pen innerPen = new Pen(isTracked ? Color.FromArgb(222, 234, 250) : Color.FromArgb(244, 244, 244)))
                    g.DrawRectangle(innerPen, checkBoxRect);
                checkBoxRect.Inflate(-1, -1);
                if (isChecked && isTracked)
                {
                    g.DrawImage(_checkBoxTrackedCheckedBitmap, checkBoxRect);
                }
                else if (isChecked)
                {
                    g.DrawImage(_checkBoxCheckedBitmap, checkBoxRect);
                }
                else if (isTracked)
                {
                    g.DrawImage(_checkBoxTrackedBitmap, checkBoxRect);
                }
                else
                {
                    g.DrawImage(_checkBoxBitmap, checkBoxRect);
                }
            }
            else
            {
                // Combo boxes skip the button highlight here because DrawComboBox draws its own
                // tracked look.
                if (!(ctl is CommandBarComboBox))
                    DrawHighlight(g, rii, RibbonItemType.Small, controlStates, trackedControl, pressedControl, activePopupControl, focusedElement);

                bool enableImage = isEnabled;
                CommandBarPopup popup = ctl as CommandBarPopup;
                // A split popup with its own click button greys its image by that button's state,
                // not by the popup's; the click button must have an entry in controlStates.
                if (popup != null && popup.ClickButton != null)
                {
                    enableImage = controlStates[popup.ClickButton].Enabled;
                }

                if (!(ctl is CommandBarHeader))
                {
                    Image image = Metrics.SelectSmallImage(ctl) ?? CommandBarManager.DefaultImage;
                    if (image != null)
                    {
                        // The image is vertically centred three pixels in from the left; a header
                        // shows no image.
                        int topPad = (rect.Height - Metrics.SmallImageSize) / 2;
                        Rectangle imageRect = new Rectangle(rect.Left + 3, rect.Top + topPad, Metrics.SmallImageSize, Metrics.SmallImageSize);
                        Draw.DrawImage(g, image, imageRect, new Size(Metrics.SmallImageSize, Metrics.SmallImageSize), enableImage);
                    }
                }
            }

            Brush brush = isEnabled ? ThemeColors.TextBrush : ThemeColors.DisabledTextBrush;

            // The caption starts right of the image slot for items with an image; a NoImage item
            // keeps only a one-pixel indent, and a header with an image slot still starts at the
            // left edge.
            if (!(ctl is CommandBarHeader) && !rii.NoImage)
            {
                rect.X += Metrics.SmallImageSize + 4;
                rect.Width -= Metrics.SmallImageSize + 4;
            }
            else if (rii.NoImage)
            {
                rect.X += 1;
                rect.Width -= 1;
            }

            if (text != null)
            {
                g.DrawString(text, ThemeManager.Font, brush, rect, _sfLeft);
            }

            if (ctl is CommandBarPopup)
            {
                // The arrow is centred in a SplitButtonWidth strip at the right end of the caption
                // area.
                int arrowX = rect.Right - Metrics.SplitButtonWidth / 2;
                Draw.DrawDownArrow(g, arrowX, rect.Top + rect.Height / 2 - 2, isEnabled);
            }
            else if (ctl is CommandBarComboBox)
            {
                CommandBarComboBox combo = (CommandBarComboBox)ctl;
                // The combo field is right-aligned inside what remains of the item, ComboWidth
                // wide plus its drop button.
                rect = DrawComboBox(g, combo, rii.ComboWidth, rect, isEnabled, isTracked, isPressed, ctl == activePopupControl);
            }
        }

        /// <summary>
        /// Picks the highlight for a ribbon button. A popup with a click button is a split control:
        /// a pressed popup or click button draws the pressed split look, otherwise a tracked part
        /// or an open popup draws the tracked split look, and checked state is ignored. Any other
        /// control gets the plain highlight when tracked, checked, pressed or open.
        /// </summary>
        public static void DrawHighlight(Graphics g, RibbonItemInfo rii, RibbonItemType itemType, Dictionary<CommandBarControl, ControlState> controlStates, CommandBarControl trackedControl, CommandBarControl pressedControl, CommandBarControl activePopupControl, CommandBarControl focusedElement)
        {
            CommandBarControl ctl = rii.Control;
            CommandBarPopup popup = ctl as CommandBarPopup;
            bool isEnabled = controlStates[ctl].Enabled;
            bool isChecked = controlStates[ctl].Checked;
            Rectangle rect = rii.Rect;
            bool isTracked = trackedControl == ctl && isEnabled;
            bool isPressed = pressedControl == ctl && isEnabled;
            bool isOpen = activePopupControl == ctl && isEnabled;

            if (focusedElement == ctl)
                isTracked = true;

            if (popup != null && popup.ClickButton != null)
            {
                // The click button counts as disabled when controlStates has no entry for it, so a
                // missing state does not throw here.
                bool enabled = controlStates.ContainsKey(popup.ClickButton) ? controlStates[popup.ClickButton].Enabled : false;
                bool trackedSub = (trackedControl == popup.ClickButton && enabled);
                bool pressedSub = (pressedControl == popup.ClickButton && enabled);
                if (pressedSub || isPressed)
                {
                    Draw.DrawSplitControlHighlight(g, rect, itemType, true, isOpen, isPressed);
                }
                else if (trackedSub || isTracked || isOpen)
                {
                    Draw.DrawSplitControlHighlight(g, rect, itemType, false, isOpen, isTracked);
                }
            }
            else if (isTracked || isChecked || isPressed || isOpen)
            {
                Draw.DrawControlHighlight(g, rect, isTracked, isChecked, isPressed, isOpen);
            }
        }

        /// <summary>
        /// Draws a large button: highlight first, then the image centred three pixels below the
        /// top, then the caption in the space left below the image.
        /// </summary>
        private static void DrawLargeButton(Graphics g, RibbonItemInfo rii, Dictionary<CommandBarControl, ControlState> controlStates, CommandBarControl trackedControl, CommandBarControl pressedControl, CommandBarControl activePopupControl, CommandBarControl focusedElement)
        {
            DrawHighlight(g, rii, RibbonItemType.Large, controlStates, trackedControl, pressedControl, activePopupControl, focusedElement);

            CommandBarControl ctl = rii.Control;
            bool isEnabled = controlStates[ctl].Enabled;
            bool enableImage = isEnabled;
            CommandBarPopup popup = ctl as CommandBarPopup;
            if (popup != null && popup.ClickButton != null)
            {
                enableImage = controlStates[popup.ClickButton].Enabled;
            }

            int imageSize = Metrics.LargeImageSize;
            int imageXOffset = (rii.Rect.Width - imageSize) / 2;
            Rectangle imageRect = new Rectangle(rii.Rect.X + imageXOffset, rii.Rect.Y + 3, imageSize, imageSize);
            // The image falls back from LargeImage to Image to
            // CommandBarManager.LargeDefaultImage.
            Image image = CommandBarManager.LargeDefaultImage;
            if (ctl.LargeImage != null)
            {
                image = ctl.LargeImage;
            }
            else if (ctl.Image != null)
            {
                image = ctl.Image;
            }
            if (image != null)
            {
                Draw.DrawImage(g, image, imageRect, new Size(imageSize, imageSize), enableImage);
            }

            // The caption starts two pixels under the image and gets the item height less the
            // image size and 7 pixels; the text colour follows the control's own enabled state
            // even when the image follows the click button.
            DrawLargeButtonText(g, rii, rii.Rect.X, imageRect.Bottom + 2, rii.Rect.Height - imageSize - 7, isEnabled);
        }

        /// <summary>
        /// Draws a large-button caption at x, y with height h, as one line or as two lines split at
        /// the first newline; text after a second newline is not drawn. rii.Text must not be null.
        /// Popups get a drop arrow under a single line or after the second line.
        /// </summary>
        private static void DrawLargeButtonText(Graphics g, RibbonItemInfo rii, int x, int y, int h, bool isEnabled)
        {
            CommandBarControl ctl = rii.Control;
            CommandBarPopup popup = ctl as CommandBarPopup;

            Brush brush = isEnabled ? ThemeColors.TextBrush : ThemeColors.DisabledTextBrush;
            RectangleF rect = new RectangleF(x, y, rii.Rect.Width, h);

            // A single-line popup caption loses six pixels of height to leave room for the arrow
            // drawn at y + h - 11.
            if (ctl is CommandBarPopup && !rii.Text.Contains("\n"))
            {
                rect.Height -= 6;
            }

            string[] parts = rii.Text.Split('\n');
            if (parts.Length == 1)
            {
                g.DrawString(rii.Text, ThemeManager.Font, brush, rect, _sfCenterTop);

                if (popup != null)
                {
                    Draw.DrawDownArrow(g, x + rii.Rect.Width / 2, y + h - 11, isEnabled);
                }
            }
            else
            {
                // Each line gets half the height, and the second line's rectangle sits directly
                // under the first.
                rect.Height = rect.Height / 2;
                g.DrawString(parts[0], ThemeManager.Font, brush, rect, _sfCenter);
                rect.Y += rect.Height;
                if (popup != null)
                {
                    // For a popup the second line shrinks to its measured width and is centred
                    // together with a SplitButtonWidth strip for the arrow. Example: width 60,
                    // text 30, strip 10 give X += (60 - 30 - 10) / 2 = 10 and width 31, and the
                    // arrow is centred 5 pixels right of the text's right edge.
                    SizeF size = g.MeasureString(parts[1], ThemeManager.Font);
                    float width = size.Width;
                    rect.X += (rect.Width - width - Metrics.SplitButtonWidth) / 2f;
                    rect.Width = width + 1;
                    int arrowY = (int)((rect.Top + rect.Bottom) / 2f) - 1;
                    Draw.DrawDownArrow(g, (int)rect.Right + Metrics.SplitButtonWidth / 2, arrowY, isEnabled);
                }
                g.DrawString(parts[1], ThemeManager.Font, brush, rect, _sfCenter);
            }
        }

        /// <summary>
        /// Draws an inline gallery: a frame filled by tracked state, three stacked scroll buttons
        /// at the right, and items laid out left to right. rii.Tag must hold the
        /// InlineGalleryState, and controls that are not CommandBarGalleryPopup draw nothing.
        /// </summary>
        private static void DrawInlineGallery(Graphics g, RibbonItemInfo rii, Dictionary<CommandBarControl, ControlState> controlStates, CommandBarControl trackedControl, CommandBarControl pressedControl, CommandBarControl activePopupControl, CommandBarControl focusedElement)
        {
            CommandBarGalleryPopup popup = rii.Control as CommandBarGalleryPopup;
            if (popup == null)
                return;

            InlineGalleryState igs = (InlineGalleryState)rii.Tag;

            Rectangle rect = rii.Rect;
            if (trackedControl == rii.Control)
            {
                g.FillRectangle(ThemeColors.InlineGalleryTrackedBackBrush, rect);
            }
            else
            {
                g.FillRectangle(ThemeColors.InlineGalleryBackBrush, rect);
            }
            g.DrawRectangle(ThemeColors.InlineGalleryBorderPen, rect);

            // The buttons are stacked from the top: 21 pixels high, then 21 more after a one-pixel
            // gap, then 22 directly below. Example: with Top 0 they start at 0, 22 and 43, and the
            // last ends at 65.
            Rectangle btnRect = new Rectangle(rii.Rect.Right - Metrics.InlineGalleryButtonWidth, rii.Rect.Top, Metrics.InlineGalleryButtonWidth, 21);
            DrawInlineGalleryButton(g, btnRect, igs, 0);
            btnRect.Y = btnRect.Bottom + 1;
            DrawInlineGalleryButton(g, btnRect, igs, 1);
            btnRect.Y = btnRect.Bottom;
            btnRect.Height = 22;
            DrawInlineGalleryButton(g, btnRect, igs, 2);

            Font font = ThemeManager.Font;
            int itemPad = Metrics.GalleryPadding;
            int itemHalfPad = itemPad / 2;
            int textHeight = (int)font.GetHeight(g) - 1;
            // LineLimit shows only whole lines, and the ellipsis trims captions that do not fit
            // the single text line.
            StringFormat sf = new StringFormat(StringFormatFlags.FitBlackBox | StringFormatFlags.LineLimit);
            sf.Alignment = (popup.GalleryTextPosition == GalleryTextPosition.Bottom) ? StringAlignment.Center : StringAlignment.Near;
            sf.LineAlignment = StringAlignment.Center;
            sf.Trimming = StringTrimming.EllipsisCharacter;

            rect.Inflate(-1, -1);
            for (int i = 0; i < igs.NumItems; ++i)
            {
                CommandBarControl cbc = igs.GetControl(i);
                // The loop stops at the first slot with no control, so later slots are not drawn.
                if (cbc == null)
                    break;

                Image image = cbc.Image ?? cbc.LargeImage ?? CommandBarManager.DefaultImage;
                // Each cell is the gallery item width plus padding on both sides, and cell i
                // starts i cells right of the frame's inner left edge.
                int itemW = popup.GalleryItemSize.Width + Metrics.GalleryPadding * 2;
                Rectangle itemRect = new Rectangle(rect.Left + i * itemW, rect.Top, itemW, rect.Height);

                ControlState cs = controlStates[cbc];
                bool tracked = (igs.TrackedChildControl == i);
                bool pressed = (igs.PressedChildControl == i);
                if (cs.Checked || tracked || pressed)
                {
                    // The highlight is inset one pixel so neighbouring highlighted cells do not
                    // touch; the cell rectangle is restored afterwards for layout.
                    itemRect.Inflate(-1, -1);
                    Draw.DrawControlHighlight(g, itemRect, tracked, cs.Checked, pressed, false);
                    itemRect.Inflate(1, 1);
                }

                // Without an image the cell is laid out for one of the gallery item size.
                Size targetSize = image != null ? image.Size : popup.GalleryItemSize;
                // The image area is the cell less full padding on the left and right and half
                // padding at the top and bottom; bottom-placed text also takes a text line and
                // half padding from its height.
                Rectangle imageRect = itemRect;
                imageRect.X += itemPad;
                imageRect.Width -= itemPad * 2;
                imageRect.Y += itemHalfPad;
                imageRect.Height -= itemHalfPad * 2;

                if (popup.GalleryTextPosition == GalleryTextPosition.Bottom)
                {
                    imageRect.Height -= textHeight + itemHalfPad;
                }
                else if (popup.GalleryTextPosition == GalleryTextPosition.Right)
                {
                    // With text on the right the image area's width follows the target aspect
                    // ratio at the full image-area height.
                    float scale = (float)imageRect.Height / (float)targetSize.Height;
                    imageRect.Width = (int)(scale * targetSize.Width);
                }

                // The target is scaled down to fit, width first and then height, keeping its
                // aspect ratio. Example: a 32x32 target in a 28x40 area becomes 28x28 after the
                // width step, and the height step does nothing.
                if (imageRect.Width < targetSize.Width)
                {
                    float scale = (float)imageRect.Width / (float)targetSize.Width;
                    targetSize.Height = (int)(scale * targetSize.Height);
                    targetSize.Width = imageRect.Width;
                }
                if (imageRect.Height < targetSize.Height)
                {
                    float scale = (float)imageRect.Height / (float)targetSize.Height;
                    targetSize.Width = (int)(scale * targetSize.Width);
                    targetSize.Height = imageRect.Height;
                }

                if (image != null)
                    Draw.DrawImage(g, image, imageRect, targetSize, cs.Enabled);

                Brush textBrush = cs.Enabled ? ThemeColors.TextBrush : ThemeColors.DisabledTextBrush;
                if (popup.GalleryTextPosition == GalleryTextPosition.Bottom)
                {
                    Rectangle textRect = new Rectangle(imageRect.Left, imageRect.Bottom + itemHalfPad, imageRect.Width, textHeight + itemHalfPad);
                    // Only bottom-placed captions are drawn; "..." and ampersands are removed and
                    // a null caption draws as empty text.
                    g.DrawString((cbc.Caption ?? "").Replace("...", "").Replace("&", ""), font, textBrush, textRect, sf);
                }
            }
        }

        /// <summary>
        /// Draws one of the three gallery buttons: a flat gradient with a faint inner outline
        /// unless the button is enabled and tracked or pressed, in which case the standard control
        /// highlight is used. The glyph is chosen by btnIndex: 0 an up arrow, 1 a down arrow, 2 a
        /// short bar over a down arrow.
        /// </summary>
        private static void DrawInlineGalleryButton(Graphics g, Rectangle rect, InlineGalleryState state, int btnIndex)
        {
            bool isEnabled = state.ButtonEnabled[btnIndex];
            if (!isEnabled || (state.TrackedButton != btnIndex && state.PressedButton != btnIndex))
            {
                Brush brush = Draw.GetGradientBrush(rect,
                    isEnabled ? ThemeColors.InlineGalleryButtonBlend : ThemeColors.InlineGalleryDisabledButtonBlend,
                    new float[] { 0.0f, 0.5f, 0.5f, 1.0f });
                g.FillRectangle(brush, rect);
                g.DrawRectangle(ThemeColors.InlineGalleryBorderPen, rect);
                rect.Inflate(-1, -1);
                using (Pen innerPen = new Pen(Color.FromArgb(60, Color.White)))
                    g.DrawRectangle(innerPen, rect);
                rect.Inflate(1, 1);
            }
            else
            {
                Draw.DrawControlHighlight(g, rect, state.TrackedButton == btnIndex, false, state.PressedButton == btnIndex, false);
            }

            switch (btnIndex)
            {
                case 0:
                    Draw.DrawUpArrow(g, rect.Right - 7, rect.Top + 12, isEnabled);
                    break;
                case 1:
                    Draw.DrawDownArrow(g, rect.Right - 7, rect.Top + 10, isEnabled);
                    break;
                case 2:
                    g.DrawLine(ThemeColors.RibbonArrowPen, rect.Right - 10, rect.Top + 7, rect.Right - 4, rect.Top + 7);
                    Draw.DrawDownArrow(g, rect.Right - 7, rect.Top + 10, isEnabled);
                    break;
            }
        }

        /// <summary>
        /// Draws a combo field right-aligned in rect, comboWidth wide plus the drop button.
        /// Example: rect.Right 200, comboWidth 100 and a 14-pixel button give X 86 and width 114.
        /// Returns the text area when an item is selected, otherwise the whole field.
        /// </summary>
        internal static Rectangle DrawComboBox(Graphics g, CommandBarComboBox combo, int comboWidth, Rectangle rect, bool isEnabled, bool isTracked, bool isPressed, bool isOpen)
        {
            rect = new Rectangle(rect.Right - comboWidth - Metrics.ToolBarComboButtonWidth, rect.Top, comboWidth + Metrics.ToolBarComboButtonWidth, rect.Height);
            // Tracked or open fields use the tracked back brush, and only then does the drop
            // button get a highlight.
            g.FillRectangle((isTracked || isOpen) ? ThemeColors.ComboTrackedBackBrush : ThemeColors.ComboBackBrush, rect);
            g.DrawRectangle(new Pen(System.Drawing.Color.FromArgb(171, 193, 222)), rect);

            if (isTracked || isOpen)
            {
                Rectangle buttonRect = rect;
                buttonRect.X = buttonRect.Right - Metrics.ToolBarComboButtonWidth;
                buttonRect.Width = Metrics.ToolBarComboButtonWidth;
                Draw.DrawControlHighlight(g, buttonRect, isTracked, false, isPressed, isOpen);
            }

            Draw.DrawDownArrow(g, rect.Right - Metrics.ToolBarComboButtonWidth / 2, rect.Top + rect.Height / 2 - 1, isEnabled);

            int selIndex = combo.SelectedIndex;
            if (selIndex >= 0)
            {
                // The text area starts four pixels in and spans the field less four, so it never
                // reaches the drop button.
                rect.Width = comboWidth - 4;
                rect.X += 4;
                string text = combo.Items[selIndex].Text;
                // Until the text fits, its first two characters are replaced with one ellipsis, so
                // each pass shortens it by one character and keeps the end of the text visible.
                while (g.MeasureString(text, ThemeManager.Font).Width > rect.Width)
                {
                    text = "…" + text.Remove(0, 2);
                }
                g.DrawString(text, ThemeManager.Font, ThemeColors.TextBrush, rect, _sfLeft);
            }

            return rect;
        }

        /// <summary>
        /// Returns the pixel width a small ribbon item needs, using the same font and _sfLeft as
        /// DrawTripletButton. Text width is measured with an effectively unbounded 9999-pixel
        /// limit, truncated to whole pixels, and adds textPad only when text is present. Separators
        /// throw NotSupportedException.
        /// </summary>
        internal static int CalcTripletItemWidth(Graphics g, CommandBarControl ctl, string text)
        {
            int textPad = Metrics.AdjustForDpi(2);
            int imagePad = Metrics.AdjustForDpi(4);

            if (ctl is CommandBarSeparator)
                throw new NotSupportedException();

            if (ctl is CommandBarComboBox)
            {
                // A combo needs a 24-pixel leading area at the current DPI, the image padding, its
                // drop button, its caption and its own scaled field width.
                int width = Metrics.AdjustForDpi(24) + imagePad + Metrics.ToolBarComboButtonWidth;
                if (!string.IsNullOrEmpty(text))
                {
                    SizeF textSize = g.MeasureString(text, ThemeManager.Font, 9999, _sfLeft);
                    int textWidth = (int)textSize.Width;
                    width += textWidth + textPad;
                }
                int comboWidth = ((CommandBarComboBox)ctl).GetScaledWidth();
                width += comboWidth;
                return width;
            }

            if (ctl is CommandBarCustomControl)
            {
                CommandBarCustomControl customControl = (CommandBarCustomControl)ctl;
                // A custom control without a hosted control is counted as 80 pixels wide.
                int width = Metrics.AdjustForDpi(24) + ((customControl.Control != null) ? customControl.Control.Width : 80);
                if (!string.IsNullOrEmpty(text))
                {
                    SizeF textSize = g.MeasureString(text, ThemeManager.Font, 9999, _sfLeft);
                    int textWidth = (int)textSize.Width;
                    width += textWidth + textPad;
                }
                return width;
            }

            if (ctl is CommandBarHeader)
            {
                // A header is only its text plus textPad, with no image slot.
                int width = textPad;
                if (!string.IsNullOrEmpty(text))
                {
                    SizeF textSize = g.MeasureString(text, ThemeManager.Font, 9999, _sfLeft);
                    int textWidth = (int)textSize.Width;
                    width += textWidth;
                }
                return width;
            }

            // Any other item is the small image plus its padding, then the caption; a popup adds
            // SplitButtonWidth for its drop arrow.
            int btnWidth = Metrics.SmallImageSize + imagePad;
            if (!string.IsNullOrEmpty(text))
            {
                SizeF textSize = g.MeasureString(text, ThemeManager.Font, 9999, _sfLeft);
                int textWidth = (int)textSize.Width;
                btnWidth += textWidth + textPad;
            }

            if (ctl is CommandBarPopup)
            {
                btnWidth += Metrics.SplitButtonWidth;
            }

            return btnWidth;
        }
    }
}
