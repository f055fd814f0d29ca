/*
 * Lays out a ribbon from the RobotStudio UI model, measuring captions with a Graphics taken from
 * the ribbon control. BuildTabList places the File tab, the visible main tabs and the contextual
 * tabs with their group headers. BuildGroups places one tab's groups at Large, Medium, Small and
 * Collapsed sizes, then records a series of size configurations that shrink the groups one step at
 * a time. A flag set by the constructor and InvalidateTabList, and cleared by BuildTabList,
 * decides whether the tab list is rebuilt. A contextual-only rebuild relies on the contextual
 * count and start position left by an earlier full build. Controls placed by BuildGroupItems are
 * remembered so that InvalidateTabList can react to them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Drawing;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// Keeps layout state between calls: the controls already placed, the contextual tab count and
    /// start position, and whether the tab list must be rebuilt.
    /// </summary>
    internal class RibbonBuilder
    {
        /// <summary>
        /// The rebuild flag starts set, so the first BuildTabList call builds the list even when it
        /// is not forced.
        /// </summary>
        public RibbonBuilder(RibbonControl ribbon)
        {
            m_ribbon = ribbon;
            m_mustRebuildTabList = true;
        }

        /// <summary>
        /// A minimum width for the tab strip, summed up in BuildTabList: 30 for the File tab and
        /// for each main tab, and each contextual tab's width plus 4 plus any header-expansion
        /// shift.
        /// </summary>
        public int MinTabsWidth { get; set; }
        /// <summary>
        /// The x position where contextual tabs begin. Only a full BuildTabList sets it; a
        /// contextual-only rebuild reads it back.
        /// </summary>
        public int ContextTabStartPos { get { return m_ctxTabStartPos; } }

        /// <summary>
        /// With no control given, the rebuild is always requested. With a control, it is requested
        /// only if BuildGroupItems recorded that control, either as a non-separator control or as a
        /// popup's click button. The rebuild itself happens on the next BuildTabList call; the
        /// ribbon is only invalidated here so that it repaints.
        /// </summary>
        public void InvalidateTabList(CommandBarControl ctl = null)
        {
            if (ctl == null || m_controls.Contains(ctl))
            {
                m_mustRebuildTabList = true;
                m_ribbon.Invalidate();
            }
        }

        /// <summary>
        /// Same as the four-argument overload, with a full rebuild rather than a contextual-only
        /// one.
        /// </summary>
        public void BuildTabList(List<RibbonTabInfo> tabList, List<RibbonContextGroupInfo> ctxGrpInfos, bool force)
        {
            BuildTabList(tabList, ctxGrpInfos, force, false);
        }

        /// <summary>
        /// Refills tabList and ctxGrpInfos in place, left to right, advancing a running x by each
        /// tab's width plus a gap. It returns at once unless a rebuild is pending or force is set.
        /// </summary>
        public void BuildTabList(List<RibbonTabInfo> tabList, List<RibbonContextGroupInfo> ctxGrpInfos, bool force, bool ctxTabsOnly)
        {
            if (!m_mustRebuildTabList && !force)
                return;
            // A pending full rebuild (say a tab was added) is not narrowed to the contextual tabs.
            if (m_mustRebuildTabList)
                ctxTabsOnly = false;
            m_mustRebuildTabList = false;

            // Save flash animation per tab so that it can be preserved after re-creating the list.
            var tabFlash = new Dictionary<RibbonTab, int>();

            // The contextual tabs were appended last by the previous build, so dropping the last
            // m_numCtxTabs entries leaves the File and main tabs, and their flash state,
            // untouched. tabList must still hold those entries; RemoveRange throws if it has
            // fewer.
            if (ctxTabsOnly)
            {
                tabList.RemoveRange(tabList.Count - m_numCtxTabs, m_numCtxTabs);
            }
            else
            {
                // Only non-zero FlashAnim values are kept, keyed by RibbonTab, and are given back
                // below to the new entry for the same tab.
                foreach (var rti in tabList)
                    if (rti.FlashAnim != 0)
                        tabFlash.Add(rti.RibbonTab, rti.FlashAnim);
                tabList.Clear();
            }
            // Contextual headers are always measured again, in both modes.
            ctxGrpInfos.Clear();

            // Used only for MeasureString and disposed at the end of the method.
            var g = m_ribbon.CreateGraphics();
            int x = Metrics.RibbonTabStartPos;
            // The kept File and main tabs count 30 pixels each, as in a full build below.
            MinTabsWidth = ctxTabsOnly ? 30 * tabList.Count : 0;
            if (!ctxTabsOnly)
            {
                // calculate Files tab
                var rti = new RibbonTabInfo();
                rti.RibbonTab = null;
                rti.Text = Properties.Resources.FileTab;
                rti.Pos = x;
                rti.PreferredPos = x;
                // Width is the measured caption plus padding, raised to at least 50. For example,
                // a caption measuring 30 with a padding of 10 gives 40, which becomes 50.
                var sz = g.MeasureString(rti.Text, ThemeManager.Font);
                int w = (int)sz.Width;
                rti.Width = w + Metrics.RibbonTabPadding;
                rti.IsBackstageTab = true;
                if (rti.Width < 50)
                {
                    rti.Width = 50;
                }
                rti.PreferredWidth = rti.Width;
                // The gap after the File tab is FileTabDist; the gap between later tabs is
                // RibbonTabDist.
                x += rti.Width + Metrics.FileTabDist;
                MinTabsWidth += 30;

                tabList.Add(rti);

                // calculate other tabs
                foreach (var rt in UIEnvironment.RibbonTabs)
                {
                    // Hidden tabs get no entry, so the tabs after them close the gap.
                    if (!rt.Visible)
                        continue;
                    var item = new RibbonTabInfo();
                    item.RibbonTab = rt;
                    item.Text = rt.Caption;
                    item.Pos = x;
                    item.PreferredPos = x;
                    sz = g.MeasureString(item.Text, ThemeManager.Font);
                    w = (int)sz.Width;
                    item.Width = w + Metrics.RibbonTabPadding;
                    item.PreferredWidth = item.Width;
                    x += item.Width + Metrics.RibbonTabDist;
                    MinTabsWidth += 30;
                    // A flashing tab makes sure the main form's animation timer runs and gets a
                    // FlashDelta of 1. A FlashAnim saved before the rebuild is then copied back,
                    // so an animation already running keeps its phase.
                    if (rt.Flash)
                    {
                        var main = (MainForm)StudioAppFrameworkHost.MainForm;
                        main.RibbonControl.EnsureAnimTimerStarted();
                        item.FlashDelta = 1;
                    }
                    if (tabFlash.ContainsKey(rt))
                        item.FlashAnim = tabFlash[rt];
                    tabList.Add(item);
                }
            }

            // A contextual-only rebuild starts where the last full build put the contextual tabs,
            // because the main tabs were not moved. A full build records that position for later.
            if (ctxTabsOnly)
            {
                x = m_ctxTabStartPos;
            }
            else
            {
                m_ctxTabStartPos = x;
            }

            // calculate contextual tabs
            m_numCtxTabs = 0;
            foreach (var rctg in UIEnvironment.VisibleRibbonContextualTabs)
            {
                // The header is measured in the bold font plus 2 pixels and may be wider than its
                // tabs.
                var sz = g.MeasureString(rctg.Caption, ThemeManager.BoldFont);
                int ctxHeaderWidth = (int)sz.Width + 2;
                var headerInfo = new RibbonContextGroupInfo();
                headerInfo.Group = rctg;
                headerInfo.Pos = x;
                int tabsWidth = 0;
                // Each tab's ContextGroup points back to the header, and tabsWidth adds up each
                // tab's width plus its trailing RibbonTabDist.
                var tabsInContext = new List<RibbonTabInfo>();
                foreach (var rt in rctg.RibbonTabs)
                {
                    var item = new RibbonTabInfo();
                    item.RibbonTab = rt;
                    item.ContextGroup = headerInfo;
                    item.Text = rt.Caption;
                    item.Pos = x;
                    item.PreferredPos = x;
                    sz = g.MeasureString(item.Text, ThemeManager.Font);
                    var w = (int)sz.Width;
                    item.Width = w + Metrics.RibbonTabPadding;
                    item.PreferredWidth = item.Width;
                    x += item.Width + Metrics.RibbonTabDist;
                    tabsWidth += item.Width + Metrics.RibbonTabDist;
                    MinTabsWidth += item.Width + 4; // Calculate with a normal shrinkage
                    tabList.Add(item);
                    tabsInContext.Add(item);
                    m_numCtxTabs++;
                }

                // Expand contextual tabs to match header size
                if (ctxHeaderWidth > tabsWidth)
                {
                    int hwx = (ctxHeaderWidth - tabsWidth) / 2;
                    tabsWidth = ctxHeaderWidth;
                    foreach (var rti in tabsInContext)
                    {
                        rti.Pos += hwx;
                        rti.PreferredPos = rti.Pos;
                        MinTabsWidth += hwx;
                    }
                    x += hwx * 2;
                }

                // tabsWidth includes a RibbonTabDist after the last tab. Moving the header left by
                // half that gap lines it up with the tabs.
                headerInfo.Pos -= Metrics.RibbonTabDist / 2;
                headerInfo.Width = tabsWidth;
                ctxGrpInfos.Add(headerInfo);
            }

            // When the backstage is showing, the File entry at index 0 is selected; in both modes
            // it stays first in the list. Otherwise the selection follows the environment's active
            // ribbon tab.
            if (UIEnvironment.BackstageVisible)
                m_ribbon.SetSelectedTab(tabList[0]);
            else
                m_ribbon.SetSelectedTab(UIEnvironment.ActiveRibbonTab);

            g.Dispose();
        }

        /// <summary>
        /// Each channel is offset plus the channel value times mult, cut to an integer. For
        /// example, r 0.5 with mult 100 and offset 50 gives 100. Color.FromArgb throws when a
        /// result falls outside 0 to 255.
        /// </summary>
        private Color GetContextTabColor(double r, double g, double b, int offset, int mult)
        {
            return Color.FromArgb(offset + (int)(r * mult), offset + (int)(g * mult), offset + (int)(b * mult));
        }

        /// <summary>
        /// Fills rti.Groups with the groups that have Large items, laid out at each of the four
        /// sizes. It then fills rti.SizeConfigs, first with an all-Large configuration, which
        /// becomes active, and then with one entry per compacting step. A backstage tab gets an
        /// empty group list and its SizeConfigs are left as they were.
        /// </summary>
        public void BuildGroups(RibbonTabInfo rti)
        {
            var g = m_ribbon.CreateGraphics();
            // Every group and item width in this method is measured with antialiased text.
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;

            var groups = new Dictionary<RibbonGroup, object>();
            rti.Groups = new List<RibbonGroupInfo>();
            if (rti.IsBackstageTab)
            {
                g.Dispose();
                return;
            }

            // Starts at 5, the same left margin that CalcTabSize adds.
            int x = 5;
            foreach (var grp in rti.RibbonTab.Groups)
            {
                var info = new RibbonGroupInfo();
                info.RibbonGroup = grp;
                info.Text = grp.Caption;
                info.Pos = x;
                // The indexes 0, 1 and 2 pick the Large, Medium and Small entries of each
                // control's per-size visibility and layout arrays.
                info.LargeWidth = BuildGroupItems(g, info.ItemsLarge, grp, 0);
                info.MediumWidth = BuildGroupItems(g, info.ItemsMedium, grp, 1);
                info.SmallWidth = BuildGroupItems(g, info.ItemsSmall, grp, 2);
                info.CollapsedWidth = BuildCollapsedItems(g, info.ItemsCollapsed, grp);

                // BuildCollapsedItems adds one popup item to this list; the tag lets that popup
                // find its group again.
                info.ItemsCollapsed[0].Control.Tag = info; // Tag the control so we can click on it and pop up group

                info.Width = info.LargeWidth;
                info.Items = info.ItemsLarge;
                var sz = g.MeasureString(info.Text, ThemeManager.Font);
                // The smallest width the group title needs: the caption plus 2 pixels on each
                // side, plus room for a split button when the group has a button.
                info.PreferredMinWidth = (int)sz.Width + 4; // 2 pixels on each side
                if (grp.Button != null)
                    info.PreferredMinWidth += Metrics.SplitButtonWidth;
                // A group whose Large layout has no items is left out of rti.Groups and of the
                // default compacting order. x does not move past it, so the next group takes its
                // place.
                if (info.Items.Count > 0)
                {
                    groups.Add(grp, null);
                    x = info.Pos + info.Width + Metrics.RibbonGroupDist;
                    rti.Groups.Add(info);
                }
            }
            g.Dispose();

            rti.SizeConfigs = new List<RibbonSizeConfiguration>();

            var compactingOrder = rti.RibbonTab.GroupCompactingOrder;
            // With no explicit order given, every shown group is listed three times, in tab order,
            // in a list of this build's own. That is enough steps to take each group from Large
            // down to Collapsed.
            if (compactingOrder.Count == 0)
            {
                compactingOrder = new List<RibbonGroup>();
                for (int i = 0; i < 3; i++) // Three passes through the list
                    foreach (var rg in rti.RibbonTab.Groups)
                        if (groups.ContainsKey(rg))
                            compactingOrder.Add(rg);
            }

            // Every group of the tab gets a size, including groups left out above. CalcTabSize
            // looks up only the kept groups, and each of them is in this map.
            var sizes = new Dictionary<RibbonGroup, RibbonGroupSize>();
            foreach (var rg in rti.RibbonTab.Groups)
                sizes.Add(rg, RibbonGroupSize.Large);

            var cfg = new RibbonSizeConfiguration();
            cfg.GroupSizes = CopySizes(sizes);
            cfg.Width = CalcTabSize(rti, sizes);
            rti.SizeConfigs.Add(cfg);
            rti.ActiveSizeConfig = cfg;
            try
            {
                // Each step shrinks one group by one level and stores a full copy of all sizes, so
                // no two configurations share a dictionary. With the default order for groups A
                // and B, the sizes run (L,L), (M,L), (M,M), (S,M), (S,S), (C,S), (C,C). Groups
                // named in the order but not kept in rti.Groups are skipped.
                foreach (var rg in compactingOrder)
                {
                    var rgi = rti.FindGroup(rg);
                    if (rgi == null)
                        continue;
                    sizes[rg] = GetNextSmallerGroupSize(sizes[rg], rgi);
                    cfg = new RibbonSizeConfiguration();
                    cfg.GroupSizes = CopySizes(sizes);
                    cfg.Width = CalcTabSize(rti, sizes);
                    rti.SizeConfigs.Add(cfg);
                }
            }
            catch
            {
                // Don't crash, only next time this is called won't be prepared for compacting.
            }
        }

        /// <summary>
        /// Calculates the sum of group sizes for the current configuration.
        /// </summary>
        private int CalcTabSize(RibbonTabInfo rti, Dictionary<RibbonGroup, RibbonGroupSize> sizes)
        {
            // The width is 5 plus, for each kept group, its width at the given size plus
            // RibbonGroupDist. For example, groups of 100 and 60 with a gap of 4 give 5 + 104 + 64
            // = 173.
            int x = 5;
            foreach (var gi in rti.Groups)
            {
                switch (sizes[gi.RibbonGroup])
                {
                    case RibbonGroupSize.Large:
                        x += gi.LargeWidth;
                        break;
                    case RibbonGroupSize.Medium:
                        x += gi.MediumWidth;
                        break;
                    case RibbonGroupSize.Small:
                        x += gi.SmallWidth;
                        break;
                    case RibbonGroupSize.Collapsed:
                        x += gi.CollapsedWidth;
                        break;
                }
                x += Metrics.RibbonGroupDist;
            }
            return x;
        }

        /// <summary>
        /// Calculates the next size the group will shrink to.
        /// </summary>
        private RibbonGroupSize GetNextSmallerGroupSize(RibbonGroupSize sz, RibbonGroupInfo rgi)
        {
            // Moves one level down from Large to Medium to Small to Collapsed. Collapsed matches
            // no case and stays Collapsed, so extra compacting steps repeat the same widths.
            switch (sz)
            {
                case RibbonGroupSize.Large:
                    sz = RibbonGroupSize.Medium;
                    break;
                case RibbonGroupSize.Medium:
                    sz = RibbonGroupSize.Small;
                    break;
                case RibbonGroupSize.Small:
                    sz = RibbonGroupSize.Collapsed;
                    break;
            }
            // Levels that have no items are skipped. The two checks run in order, so a Large group
            // with empty Medium and Small lists goes straight to Collapsed.
            if (sz == RibbonGroupSize.Medium && rgi.ItemsMedium.Count == 0)
                sz = RibbonGroupSize.Small;
            if (sz == RibbonGroupSize.Small && rgi.ItemsSmall.Count == 0)
                sz = RibbonGroupSize.Collapsed;
            return sz;
        }

        /// <summary>
        /// Returns a copy of the source dictionary.
        /// </summary>
        private Dictionary<RibbonGroup, RibbonGroupSize> CopySizes(Dictionary<RibbonGroup, RibbonGroupSize> src)
        {
            // A new dictionary for each configuration. The enum values are copied, so later
            // changes to the source do not reach it.
            var dst = new Dictionary<RibbonGroup, RibbonGroupSize>();
            foreach (var item in src)
                dst.Add(item.Key, item.Value);
            return dst;
        }

        /// <summary>
        /// Builds the collapsed version of the items for a single group.
        /// </summary>
        int BuildCollapsedItems(Graphics g, List<RibbonItemInfo> list, RibbonGroup grp)
        {
            // The collapsed group is one large popup captioned with the group name. Above a DPI
            // factor of 1.9 it prefers the large image and falls back to the small one; otherwise
            // it does the reverse.
            var popup = new CommandBarPopup(null, grp.Caption);
            popup.Image = Metrics.DpiFactor > 1.9 ? grp.LargeImage ?? grp.Image : grp.Image ?? grp.LargeImage;
            // A blank, default-enabled button is added as the popup's only child.
            var button = new CommandBarButton(null, "");
            button.DefaultEnabled = true;
            popup.Controls.Add(button);
            int w;
            string text;
            GetLargeButtonInfo(g, popup, out text, out w);
            // Placed 8 pixels from the top and as tall as the content area less those 8 pixels and
            // the title height. The returned width adds 4 to the button width.
            var rect = new Rectangle(0, 8, w,
                Metrics.RibbonContentAreaHeight - 8 - Metrics.RibbonGroupTitleHeight);
            list.Add(new RibbonItemInfo(popup, rect, RibbonItemType.Large, text));
            return w + 4;
        }

        /// <summary>
        /// Builds the items for a single group. Returns the length of the group.
        /// </summary>
        int BuildGroupItems(Graphics g, List<RibbonItemInfo> list, RibbonGroup grp, int idx)
        {
            // Lays out the group's controls left to right with a running x and returns the total
            // width, including trailing gaps. Two things can be open at once: a triplet column of
            // small items (tripletRow, its widest item in tripletSize, which starts at 24), and a
            // list of pending small-column controls. Each is closed and placed when a different
            // kind of control arrives, or at the end.
            const int RibbonItemVerticalDist = 8;
            int y = RibbonItemVerticalDist;
            var height = Metrics.RibbonContentAreaHeight - RibbonItemVerticalDist - Metrics.RibbonGroupTitleHeight;
            Rectangle rect;
            int x = 0;
            int tripletSize = 24;
            int tripletRow = -1;
            List<CommandBarControl> smallGrpControls = null;
            var curTriplet = new List<RibbonItemInfo>();

            foreach (var c in grp.Controls)
            {
                // A control hidden for this size, or hidden overall, takes no space and is not
                // recorded in m_controls.
                if (!grp.GetControlVisibility(c)[idx] || !c.Visible)
                    continue;
                if (c is CommandBarSeparator)
                {
                    // Inside a pending small group, a separator is passed on to BuildSmallGroup,
                    // where it splits a row. Otherwise it closes any open triplet and draws a
                    // 2-pixel line using 6 pixels of x. Unlike other triplet closes, this one adds
                    // no RibbonGroupDist.
                    if (smallGrpControls != null)
                    {
                        smallGrpControls.Add(c);
                    }
                    else
                    {
                        if (tripletRow > -1)
                        {
                            FixTripletRects(curTriplet, ref tripletSize);
                            tripletRow = -1;
                            x += tripletSize;
                            tripletSize = 24;
                            curTriplet.Clear();
                        }

                        rect = new Rectangle(x, y, 2, height);
                        list.Add(new RibbonItemInfo(c, rect, RibbonItemType.Separator));
                        x += 6;
                    }
                    continue;
                }
                else
                    m_controls.Add(c);
                if (c is CommandBarPopup && (c as CommandBarPopup).ClickButton != null)
                    m_controls.Add((c as CommandBarPopup).ClickButton);

                var ctrlLayout = grp.GetControlLayout(c)[idx];
                switch (ctrlLayout)
                {
                    case RibbonControlLayout.Hide:
                        continue;
                    case RibbonControlLayout.Large:
                        {
                            // A large button first closes an open triplet and any pending small
                            // group, so they sit to its left. Its rect starts 3 pixels above y and
                            // is 2 pixels taller than the content height.
                            if (tripletRow > -1)
                            {
                                FixTripletRects(curTriplet, ref tripletSize);
                                tripletRow = -1;
                                x += tripletSize;
                                x += Metrics.RibbonGroupDist;
                                tripletSize = 24;
                                curTriplet.Clear();
                            }
                            if (smallGrpControls != null)
                            {
                                x += BuildSmallGroup(grp, idx, list, smallGrpControls, x, y, height);
                                x += Metrics.RibbonGroupDist;
                                smallGrpControls = null;
                            }

                            string text;
                            int w;
                            GetLargeButtonInfo(g, c, out text, out w);
                            rect = new Rectangle(x, y - 3, w, height + 2);
                            list.Add(new RibbonItemInfo(c, rect, RibbonItemType.Large, text));
                            x += w + Metrics.RibbonGroupDist;
                        }
                        break;
                    case RibbonControlLayout.SmallTriple:
                    case RibbonControlLayout.SmallTripleNoText:
                    case RibbonControlLayout.SmallDoubleLabel:
                    case RibbonControlLayout.SmallDoubleLabelNoText:
                        {
                            var isDblLabel = ctrlLayout == RibbonControlLayout.SmallDoubleLabel || ctrlLayout == RibbonControlLayout.SmallDoubleLabelNoText;
                            if (smallGrpControls != null)
                            {
                                x += BuildSmallGroup(grp, idx, list, smallGrpControls, x, y, height);
                                x += Metrics.RibbonGroupDist;
                                smallGrpControls = null;
                            }
                            // Rows count 0, 1, 2. Each row is placed RibbonTripletItemHeight plus
                            // RibbonTripletDist below the one above. Double-label layouts add
                            // RibbonTripletDistDbl times (row + 1); row 1, for example, gets two
                            // extra gaps.
                            ++tripletRow;

                            // The NoText layouts carry no caption. Other captions lose "...", "&"
                            // and surrounding spaces.
                            string text = (ctrlLayout == RibbonControlLayout.SmallTripleNoText || ctrlLayout == RibbonControlLayout.SmallDoubleLabelNoText) ? null : c.Caption.Replace("...", "").Replace("&", "").Trim();

                            var w = RibbonTabRenderer.CalcTripletItemWidth(g, c, text);
                            if (w > tripletSize)
                                tripletSize = w;

                            rect = new Rectangle(x, y + tripletRow * (Metrics.RibbonTripletItemHeight + Metrics.RibbonTripletDist), w, Metrics.RibbonTripletItemHeight);
                            if (isDblLabel)
                                rect.Y += Metrics.RibbonTripletDistDbl * (tripletRow + 1);
                            var tripletInfo = new RibbonItemInfo(c, rect, RibbonItemType.Small, text);
                            tripletInfo.Row = tripletRow;
                            list.Add(tripletInfo);
                            curTriplet.Add(tripletInfo);

                            bool wideLayout = ctrlLayout == RibbonControlLayout.SmallDoubleLabel || ctrlLayout == RibbonControlLayout.SmallDoubleLabelNoText;
                            // The column closes after three rows, or after two when the current
                            // control is a double-label layout. The test looks only at the current
                            // control, so a column begun with a triple layout also closes at row 1
                            // if its second control is double-label.
                            if (tripletRow == 2 || (wideLayout && tripletRow == 1))
                            {
                                FixTripletRects(curTriplet, ref tripletSize);
                                tripletRow = -1;
                                x += tripletSize;
                                x += Metrics.RibbonGroupDist;
                                tripletSize = 24;
                                curTriplet.Clear();
                            }
                            continue;
                        }
                    case RibbonControlLayout.SmallColumn:
                    case RibbonControlLayout.SmallColumnNoText:
                    case RibbonControlLayout.SmallColumnNoTextInGallery:
                        {
                            // Small-column controls close any open triplet and are collected;
                            // BuildSmallGroup places them once another layout or the end of the
                            // group flushes them.
                            if (tripletRow > -1)
                            {
                                FixTripletRects(curTriplet, ref tripletSize);
                                tripletRow = -1;
                                x += tripletSize;
                                x += Metrics.RibbonGroupDist;
                                tripletSize = 24;
                                curTriplet.Clear();
                            }
                            if (smallGrpControls == null)
                                smallGrpControls = new List<CommandBarControl>();
                            smallGrpControls.Add(c);
                            break;
                        }
                    case RibbonControlLayout.GalleryInGroup:
                        {
                            // Only gallery popups get an inline gallery. Other controls with this
                            // layout add nothing, although they were already recorded.
                            var gallery = c as CommandBarGalleryPopup;
                            if (gallery != null)
                            {
                                if (tripletRow > -1)
                                {
                                    FixTripletRects(curTriplet, ref tripletSize);
                                    tripletRow = -1;
                                    x += tripletSize;
                                    x += Metrics.RibbonGroupDist;
                                    tripletSize = 24;
                                    curTriplet.Clear();
                                }
                                if (smallGrpControls != null)
                                {
                                    x += BuildSmallGroup(grp, idx, list, smallGrpControls, x, y, height);
                                    x += Metrics.RibbonGroupDist;
                                    smallGrpControls = null;
                                }
                                var size = gallery.GalleryItemSize;
                                // Three item widths with padding on both sides, plus the inline
                                // button and 2 pixels. For example, items 40 wide with padding 2
                                // give 44 * 3 = 132 before the button.
                                var galleryWidth = (size.Width + Metrics.GalleryPadding * 2) * 3 + Metrics.InlineGalleryButtonWidth + 2;
                                rect = new Rectangle(x + 1, y - 1, galleryWidth, height - 2);
                                var item = new RibbonItemInfo(gallery, rect, RibbonItemType.Inline, "");
                                var state = new InlineGalleryState();
                                foreach (var galleryControl in gallery.GalleryControls)
                                {
                                    // Only visible buttons that have a small or large image become
                                    // gallery children.
                                    if (!galleryControl.Visible)
                                        continue;

                                    if (!(galleryControl is CommandBarButton))
                                        continue;

                                    if (galleryControl.Image == null && galleryControl.LargeImage == null)
                                        continue;

                                    state.ChildControls.Add(galleryControl as CommandBarButton);
                                }

                                // For example, with NumItems 3, seven children give (7 - 1) / 3 =
                                // 2 and set ButtonEnabled[1], while three children give 0 and
                                // leave it as it was. With no children, the result is 0 or
                                // negative.
                                int numRows = (state.ChildControls.Count - 1) / state.NumItems;
                                if (numRows > 0)
                                    state.ButtonEnabled[1] = true;

                                item.Tag = state;
                                list.Add(item);
                                x += galleryWidth + Metrics.RibbonGroupDist;
                            }
                            break;
                        }
                }
            }

            // Flushes whatever is still open at the end, each followed by a RibbonGroupDist gap.
            if (smallGrpControls != null)
            {
                x += BuildSmallGroup(grp, idx, list, smallGrpControls, x, y, height);
                x += Metrics.RibbonGroupDist;
            }

            if (tripletRow > -1)
            {
                FixTripletRects(curTriplet, ref tripletSize);
                x += tripletSize;
                x += Metrics.RibbonGroupDist;
            }
            return x;
        }

        /// <summary>
        /// Runs once a triplet column's widest item is known. Combo boxes are stretched to the full
        /// column width. Items with no image of their own, no default image and no checkbox display
        /// are marked NoImage and narrowed by 22. If no item has an image, the column width passed
        /// back by ref drops by 20, which shrinks the caller's x step.
        /// </summary>
        private void FixTripletRects(List<RibbonItemInfo> curTriplet, ref int tripletMaxWidth)
        {
            int reduction = tripletMaxWidth;
            bool hasImage = false;
            foreach (var item in curTriplet)
            {
                if (item.Control is CommandBarComboBox)
                {
                    // The combo text width starts from the column width and is cut to the smallest
                    // combo's scaled width plus its share of stretch. For example, a column of 120
                    // with a combo rect of 100 and a scaled width of 80 gives 80 + 20 = 100.
                    var delta = tripletMaxWidth - item.Rect.Width;
                    int w = (item.Control as CommandBarComboBox).GetScaledWidth() + delta;
                    if (w < reduction)
                        reduction = w;
                    var rect = item.Rect;
                    rect.Width = tripletMaxWidth;
                    item.Rect = rect;
                }
                var btn = item.Control as CommandBarButton;
                if (item.Control.Image != null || CommandBarManager.DefaultImage != null || (btn != null && btn.DisplayAsCheckBox))
                    hasImage = true;
                else
                {
                    item.NoImage = true;
                    item.Rect.Width -= 22;
                }
            }
            // Every combo in the column gets the same ComboWidth, so their text areas line up.
            foreach (var cbInfo in curTriplet.Where(c => c.Control is CommandBarComboBox))
                cbInfo.ComboWidth = reduction;
            if (!hasImage)
                tripletMaxWidth = tripletMaxWidth - 20;
        }

        /// <summary>
        /// Builds small group. x y defines the top left corner of the group. h is
        /// the total height of the third of the ribbon where the group will be positioned.
        /// Returns the width of the group.
        /// </summary>
        int BuildSmallGroup(
            RibbonGroup grp,
            int idx,
            List<RibbonItemInfo> list,
            List<CommandBarControl> smallGrpControls,
            int x,
            int y,
            int h)
        {
            // A small group has three rows if its last control uses the in-gallery layout,
            // otherwise two. Row height is the content height, less the title and 8 pixels,
            // divided by that row count.
            int numRows = grp.GetControlLayout(smallGrpControls[smallGrpControls.Count - 1])[idx] ==
                RibbonControlLayout.SmallColumnNoTextInGallery ? 3 : 2;
            int rowHeight = (Metrics.RibbonContentAreaHeight - Metrics.RibbonGroupTitleHeight - 8) / numRows;
            int[] colWidths = CalcSmallGroupWidths(grp, idx, smallGrpControls);
            int totMaxWidth = 0;
            for (int i = 0; i < numRows; i++)
                if (totMaxWidth < colWidths[i])
                    totMaxWidth = colWidths[i];

            int width = 0;
            int col = 0;
            // A change of layout, ignoring separators, moves to the next row. Starting from
            // SmallColumn, the first SmallColumn control stays in row 0, but a first NoText
            // control starts at row 1 and leaves row 0 empty.
            RibbonControlLayout lastLayout = RibbonControlLayout.SmallColumn;
            RibbonItemInfo groupInfo = null;
            foreach (var ctl in smallGrpControls)
            {
                if (!ctl.Visible)
                    continue;
                var ctrlLayout = grp.GetControlLayout(ctl)[idx];
                if (ctrlLayout != lastLayout && !(ctl is CommandBarSeparator))
                {
                    lastLayout = ctrlLayout;
                    col++;
                    if (groupInfo != null)
                    {
                        // Rect.X is an absolute position and width is relative to x.
                        groupInfo.Rect.Width = x + width - groupInfo.Rect.X;
                        groupInfo = null;
                    }
                    width = 0;
                }
                // Centres the button in its row. For example, a row height of 30 with a button
                // height of 22 puts row 1 at 30 + 4 = 34.
                int center = rowHeight * col + (rowHeight - Metrics.RibbonSmallButtonHeight) / 2; // center vertically
                // Each run of items within a row is wrapped in a Group item, whose width is set
                // when the run ends. A separator before any run has started is dropped.
                if (groupInfo == null)
                {
                    if (ctl is CommandBarSeparator)
                        continue;
                    groupInfo = new RibbonItemInfo(
                        null,
                        new Rectangle(x + width, y + center, 0, Metrics.RibbonSmallButtonHeight),
                        RibbonItemType.Group);
                    list.Add(groupInfo);
                }
                if (ctl is CommandBarSeparator)
                {
                    // A separator ends the current run and leaves a 4-pixel gap before the next
                    // run in the same row.
                    if (groupInfo != null)
                    {
                        groupInfo.Rect.Width = x + width - groupInfo.Rect.X;
                        width += 4;
                        groupInfo = null;
                    }
                    continue;
                }
                int w = Metrics.RibbonSmallButtonHeight;
                if (ctl is CommandBarPopup)
                    w += Metrics.SplitButtonWidth;
                else if (ctl is CommandBarComboBox)
                {
                    // Combo boxes take up the gap between their row and the widest row, so every
                    // row ends at the same right edge.
                    int diff = totMaxWidth - colWidths[col];
                    w = (ctl as CommandBarComboBox).GetScaledWidth() + Metrics.ToolBarComboButtonWidth + diff;
                }
                var info = new RibbonItemInfo(
                    ctl,
                    new Rectangle(x + width, y + center, w, Metrics.RibbonSmallButtonHeight),
                    RibbonItemType.GroupItem);
                info.Row = col;
                // With two rows, the second row is reported as Row 2, the bottom position.
                if (numRows == 2 && col == 1)
                    info.Row = 2;
                if (ctl is CommandBarComboBox)
                    info.ComboWidth = w - Metrics.ToolBarComboButtonWidth;
                list.Add(info);
                width += w;
            }
            if (groupInfo != null)
                groupInfo.Rect.Width = x + width - groupInfo.Rect.X;
            // The returned width is that of the widest row among the rows in use, not the width
            // reached by the last row.
            return totMaxWidth;
        }

        int[] CalcSmallGroupWidths(RibbonGroup grp, int idx, List<CommandBarControl> smallGrpControls)
        {
            // Splits rows by layout change the same way BuildSmallGroup does and adds up each
            // row's item widths. A separator adds 4 only to a row that already has width.
            int[] colWidths = new int[3];
            int col = 0;
            RibbonControlLayout lastLayout = RibbonControlLayout.SmallColumn;
            foreach (var ctl in smallGrpControls)
            {
                if (!ctl.Visible)
                    continue;
                var ctrlLayout = grp.GetControlLayout(ctl)[idx];
                if (ctrlLayout != lastLayout && !(ctl is CommandBarSeparator))
                {
                    lastLayout = ctrlLayout;
                    col++;
                }
                if (ctl is CommandBarSeparator)
                {
                    if (colWidths[col] > 0)
                        colWidths[col] += 4;
                    continue;
                }
                int w = Metrics.RibbonSmallButtonHeight;
                if (ctl is CommandBarPopup)
                    w = Metrics.RibbonSmallButtonHeight + Metrics.SplitButtonWidth;
                else if (ctl is CommandBarComboBox)
                    w = (ctl as CommandBarComboBox).GetScaledWidth() + Metrics.ToolBarComboButtonWidth;
                colWidths[col] += w;
            }
            return colWidths;
        }

        private void GetLargeButtonInfo(Graphics g, CommandBarControl ctl, out string text, out int width)
        {
            // Captions are never laid out narrower than the large image plus 8.
            int DESIRED_MINIMUM_WIDTH = Metrics.LargeImageSize + 8;
            var rawCaption = ctl.Caption.Replace("...", "").Replace("&", "").Trim();
            int measuredWidth;
            var sz = g.MeasureString(rawCaption, ThemeManager.Font, 9999, StringFormat.GenericDefault);
            measuredWidth = (int)sz.Width + 3;

            // A caption stays on one line if it measures under the minimum plus 5, or if it has no
            // space, hyphen or slash to break at.
            if (measuredWidth < DESIRED_MINIMUM_WIDTH + 5 ||
                rawCaption.IndexOfAny(" -/".ToCharArray()) == -1)
            {
                width = Math.Max(DESIRED_MINIMUM_WIDTH, measuredWidth);
                text = rawCaption;
                return;
            }

            // calc 2 rows
            int index = rawCaption.Length / 2;
            int indexOf = rawCaption.IndexOfAny(" -/".ToCharArray(), index);
            int lastIndexOf = rawCaption.LastIndexOfAny(" -/".ToCharArray(), index, index);
            int indexOfWidth = 9999;
            int lastIndexOfWidth = 9999;
            string textForLastIndexOf = null;
            string textForIndexOf = null;
            int popupSplitWidth = (ctl is CommandBarPopup) ? Metrics.SplitButtonWidth : 0;

            if (lastIndexOf > 0)
            {
                // A space is dropped at the break, while a hyphen or slash stays at the end of the
                // first line. For a popup, the second line also reserves room for the split
                // button.
                string s1 = rawCaption.Substring(0, rawCaption[lastIndexOf] == ' ' ? lastIndexOf : lastIndexOf + 1);
                string s2 = rawCaption.Substring(lastIndexOf + 1);
                sz = g.MeasureString(s1, ThemeManager.Font, 9999, StringFormat.GenericDefault);
                int w1 = (int)sz.Width;
                sz = g.MeasureString(s2, ThemeManager.Font, 9999, StringFormat.GenericDefault);
                int w2 = (int)sz.Width + popupSplitWidth;
                lastIndexOfWidth = Math.Max(w1, w2);
                textForLastIndexOf = s1 + "\n" + s2;
            }

            if (indexOf > 0)
            {
                string s1 = rawCaption.Substring(0, rawCaption[indexOf] == ' ' ? indexOf : indexOf + 1);
                string s2 = rawCaption.Substring(indexOf + 1);
                sz = g.MeasureString(s1, ThemeManager.Font, 9999, StringFormat.GenericDefault);
                int w1 = (int)sz.Width;
                sz = g.MeasureString(s2, ThemeManager.Font, 9999, StringFormat.GenericDefault);
                int w2 = (int)sz.Width + popupSplitWidth;
                indexOfWidth = Math.Max(w1, w2);
                textForIndexOf = s1 + "\n" + s2;
            }

            // The narrower split wins, and a tie goes to the break before the middle. If neither
            // break was found, 9999 stays the minimum and the caption is kept on one line at a
            // width of 70.
            measuredWidth = Math.Min(lastIndexOfWidth, indexOfWidth);
            if (measuredWidth == 9999)
            {
                width = 70;
                text = rawCaption;
            }
            else
            {
                width = Math.Max(DESIRED_MINIMUM_WIDTH, measuredWidth + 3);
                text = measuredWidth == lastIndexOfWidth ? textForLastIndexOf : textForIndexOf;
            }
        }

        /// <summary>
        /// The ribbon being measured and invalidated.
        /// </summary>
        RibbonControl m_ribbon;
        /// <summary>
        /// Every control placed by BuildGroupItems, used by InvalidateTabList to decide whether a
        /// change matters.
        /// </summary>
        HashSet<CommandBarControl> m_controls = new HashSet<CommandBarControl>();
        /// <summary>
        /// The number of contextual tabs at the end of the tab list and their starting x, both from
        /// the last build.
        /// </summary>
        int m_numCtxTabs, m_ctxTabStartPos;
        /// <summary>
        /// Set by the constructor and InvalidateTabList, and cleared by BuildTabList when it
        /// rebuilds.
        /// </summary>
        bool m_mustRebuildTabList;
    }
}
