/*
 * Exposes the ribbon control to accessibility clients as a tree, and shows a single ribbon group
 * enlarged in a popup. The root object has a tab bar, a content pane and an application button.
 * The tab bar lists one tab per entry from AccessibilityGetTabs. The content pane lists the groups
 * of the environment's active ribbon tab, and each group lists its command bar controls. Child
 * objects are built anew on every GetChild call and keep only references to the ribbon control.
 * Their bounds are derived from Metrics constants or from the controller and converted to screen
 * coordinates. The popup wraps a large copy of a group in its own tab and controller, which it
 * closes when the popup closes.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
        /// <summary>
        /// Root accessible object of the ribbon; the child indexes 0, 1 and 2 map to the tab bar,
        /// the content pane and the application button, in that order.
        /// </summary>
        internal class RibbonControlAccessibleObject : Control.ControlAccessibleObject
        {
            private RibbonControl _ctl;

            public RibbonControlAccessibleObject(RibbonControl ctl) : base(ctl)
            {
                _ctl = ctl;
            }

            #region AccessibleObject overrides
            public override AccessibleRole Role
            {
                get { return AccessibleRole.Pane; }
            }

            /// <summary>
            /// This count has to match the cases handled in GetChild below.
            /// </summary>
            public override int GetChildCount()
            {
                return 3;
            }

            /// <summary>
            /// Each call builds a fresh wrapper around the same control, so two calls with the same
            /// index return distinct instances.
            /// </summary>
            public override AccessibleObject GetChild(int index)
            {
                switch (index)
                {
                    case 0:
                        return new RibbonTabBarAccessibleObject(_ctl);

                    case 1:
                        return new RibbonContentAccessibleObject(_ctl);

                    case 2:
                        return new RibbonAppButtonAccessibleObject(_ctl);
                }

                throw null;
            }

            /// <summary>
            /// The getter returns a fixed string; the setter stores through the base, but this
            /// getter does not read that value back.
            /// </summary>
            public override string Name
            {
                get { return "Ribbon"; }

                set
                {
                    base.Name = value;
                }
            }

            public override AccessibleObject Navigate(AccessibleNavigation navdir)
            {
                return base.Navigate(navdir);
            }
            #endregion
        }

    /// <summary>
    /// Leaf object for the application button drawn on the ribbon; it reports no children.
    /// </summary>
    internal class RibbonAppButtonAccessibleObject : AccessibleObject
    {
        private RibbonControl _ctl;

        public RibbonAppButtonAccessibleObject(RibbonControl ctl)
        {
            _ctl = ctl;
        }

        #region AccessibleObject overrides

        public override AccessibleRole Role
        {
            get { return AccessibleRole.ButtonMenu; }
        }

        public override string Name
        {
            get { return "Application Button"; }
            set { base.Name = value; }
        }

        /// <summary>
        /// Unlike the sibling classes, which return the control's AccessibilityObject, this builds
        /// a new root wrapper each time.
        /// </summary>
        public override AccessibleObject Parent
        {
            get { return new RibbonControlAccessibleObject(_ctl); }
        }

        public override int GetChildCount()
        {
            return 0;
        }

        public override AccessibleObject GetChild(int index)
        {
            return null;
        }

        /// <summary>
        /// A fixed 36 by 36 square at client offset (8,4), moved to screen coordinates; with the
        /// ribbon's client origin at screen (100,200) the result is (108,204,36,36).
        /// </summary>
        public override Rectangle Bounds
        {
            get
            {
                Point p = _ctl.PointToScreen(new Point(8, 4));
                return new Rectangle(p, new Size(36, 36));
            }
        }

        public override string DefaultAction
        {
            get { return "Press"; }
        }

        public override void DoDefaultAction()
        {
        }
        #endregion

    }

    /// <summary>
    /// Accessible object for the row of tab headers, whose children are built from the control's
    /// current tab list.
    /// </summary>
    internal class RibbonTabBarAccessibleObject : AccessibleObject
    {
        private RibbonControl _ctl;

        public RibbonTabBarAccessibleObject(RibbonControl ctl)
        {
            _ctl = ctl;
        }

        #region AccessibleObject overrides

        public override AccessibleRole Role
        {
            get { return AccessibleRole.PageTabList; }
        }

        public override string Name
        {
            get { return "RibbonTabBar"; }
            set { base.Name = value; } 
        }

        public override AccessibleObject Parent
        {
            get { return _ctl.AccessibilityObject; }
        }

        /// <summary>
        /// The count is read from AccessibilityGetTabs on each call, so it follows tabs that are
        /// added or removed.
        /// </summary>
        public override int GetChildCount()
        {
            return _ctl.AccessibilityGetTabs().Count;
        }

        /// <summary>
        /// Out-of-range indexes yield null rather than an exception; the tab list is fetched again
        /// after the count check, so both reads are expected to see the same list.
        /// </summary>
        public override AccessibleObject GetChild(int index)
        {
            if (index < 0) return null;
            if (index >= this.GetChildCount()) return null;
            return new RibbonTabAccessibleObject(_ctl, _ctl.AccessibilityGetTabs()[index], this);
        }

        /// <summary>
        /// A band across the full control width, starting just below the title bar and
        /// RibbonTabAreaHeight tall, in client coordinates before conversion to screen.
        /// </summary>
        public override Rectangle Bounds
        {
            get
            {
                Point p = _ctl.PointToScreen(new Point(0, Metrics.TitleBarHeight));
                return new Rectangle(p, new Size(_ctl.Width, Metrics.RibbonTabAreaHeight));
            }
        }
        #endregion
    }

    /// <summary>
    /// One tab header, built from a RibbonTabInfo entry and linked back to the tab bar object that
    /// created it, which it returns as Parent.
    /// </summary>
    internal class RibbonTabAccessibleObject : AccessibleObject
    {
        private RibbonControl _ctl;
        private RibbonTabInfo _rti;
        private RibbonTabBarAccessibleObject _parent;

        public RibbonTabAccessibleObject(RibbonControl ctl, RibbonTabInfo rti, RibbonTabBarAccessibleObject parent)
        {
            _ctl = ctl;
            _rti = rti;
            _parent = parent;
        }

        #region AccessibleObject overrides
        public override AccessibleRole Role
        {
            get { return AccessibleRole.PageTab; }
        }

        public override string Name
        {
            get { return _rti.Text; }
            set { }
        }

        public override AccessibleObject Parent
        {
            get { return _parent; }
        }

        /// <summary>
        /// Only Selectable is reported; selected or focused states are not derived from the tab.
        /// </summary>
        public override AccessibleStates State
        {
            get
            {
                AccessibleStates states = AccessibleStates.Selectable;

                return states;
            }
        }

        public override int GetChildCount()
        {
            return 0;
        }

        public override AccessibleObject GetChild(int index)
        {
            return null;
        }

        /// <summary>
        /// Horizontal extent comes from the tab info and the vertical band matches the tab bar; Pos
        /// 50 with Width 60 covers client x 50 to 110.
        /// </summary>
        public override Rectangle Bounds
        {
            get
            {
                Point p = _ctl.PointToScreen(new Point(_rti.Pos, Metrics.TitleBarHeight));
                return new Rectangle(p, new Size(_rti.Width, Metrics.RibbonTabAreaHeight));
            }
        }
        #endregion
    }

    /// <summary>
    /// Content pane object; its groups come from UIEnvironment.ActiveRibbonTab rather than from the
    /// control, so its children follow whatever tab the environment reports as active.
    /// </summary>
    internal class RibbonContentAccessibleObject : AccessibleObject
    {
        private RibbonControl _ctl;
        static Dictionary<RibbonTab, List<CommandBarControl>> _tabControlsMap = new Dictionary<RibbonTab, List<CommandBarControl>>();

        public RibbonContentAccessibleObject(RibbonControl ctl)
        {
            _ctl = ctl;
        }

        #region AccessibleObject overrides
        public override AccessibleRole Role
        {
            get { return AccessibleRole.Pane; }
        }

        public override string Name
        {
            get { return "RibbonTabContent"; }
            set { base.Name = value; }
        }

        public override AccessibleObject Parent
        {
            get { return _ctl.AccessibilityObject; }
        }

        public override int GetChildCount()
        {
            return UIEnvironment.ActiveRibbonTab.Groups.Count;
        }

        /// <summary>
        /// The index is checked against the live group count before it is used; negative or too
        /// large values give null.
        /// </summary>
        public override AccessibleObject GetChild(int index)
        {
            if (index < 0) return null;
            if (index >= UIEnvironment.ActiveRibbonTab.Groups.Count) return null;
            return new RibbonGroupAccessibleObject(UIEnvironment.ActiveRibbonTab.Groups[index], this, _ctl);
        }

        /// <summary>
        /// Inset 4 pixels on each side below the title and tab rows; a control 800 pixels wide
        /// gives a pane 792 wide starting at client x 4.
        /// </summary>
        public override Rectangle Bounds
        {
            get 
            {
                Point p = _ctl.PointToScreen(new Point(4, Metrics.TitleAndRibbonTabHeight));
                return new Rectangle(p, new Size(_ctl.Width-8, Metrics.RibbonContentAreaHeight)); 
            }
        }
        #endregion
    }

    /// <summary>
    /// Accessible object for one ribbon group; it keeps the ribbon control so it can query group
    /// layout and hit testing.
    /// </summary>
    internal class RibbonGroupAccessibleObject : AccessibleObject
    {
        private RibbonGroup _group;
        private AccessibleObject _parent;
        private RibbonControl _ribbonCtl;

        public RibbonGroupAccessibleObject(RibbonGroup grp, AccessibleObject parent, RibbonControl ctl)
        {
            _group = grp;
            _parent = parent;
            _ribbonCtl = ctl;
        }

        #region AccessibleObject overrides

        public override AccessibleRole Role
        {
            get { return AccessibleRole.Pane; }
        }

        public override string Name
        {
            get { return _group.Caption; }
            set { base.Name = value; }
        }

        public override AccessibleObject Parent
        {
            get { return _parent; }
        }

        /// <summary>
        /// The count rebuilds the list through GetControls, as GetChild does, so indexes agree as
        /// long as the group layout is unchanged between calls.
        /// </summary>
        public override int GetChildCount()
        {
            return this.GetControls().Count;
        }

        public override AccessibleObject GetChild(int index)
        {
            if (index < 0) return null;
            List<CommandBarControl> list = this.GetControls();
            if (index >= list.Count) return null;
            return new RibbonCommandBarControlAccessibleObject(list[index], this, _ribbonCtl);
        }

        public override Rectangle Bounds
        {
            get { return new Rectangle(); }
        }

        /// <summary>
        /// The screen point is converted to ribbon client coordinates and passed to the controller;
        /// when no control lies there, null is returned.
        /// </summary>
        public override AccessibleObject HitTest(int x, int y)
        {
            Point p = _ribbonCtl.PointToClient(new Point(x,y));
            CommandBarControl ctl = _ribbonCtl.Controller.ControlFromPoint(p.X, p.Y);
            if (ctl == null) return null;
            return new RibbonCommandBarControlAccessibleObject(ctl, this, _ribbonCtl);
        }

        #region Private helper functions
        /// <summary>
        /// Builds the ordered child list: nested Group items and separators are skipped, and the
        /// group's own button, when there is one, is appended last. Items [button A, separator,
        /// combo B] plus group button C give [A, B, C].
        /// </summary>
        private List<CommandBarControl> GetControls()
        {
            RibbonGroupInfo rgi = _ribbonCtl.AccessibilityGetGroupInfo(_group);
            List<CommandBarControl> list = new List<CommandBarControl>();
            foreach (RibbonItemInfo rii in rgi.Items)
            {
                if (rii.Type == RibbonItemType.Group) continue;
                if (rii.Control is CommandBarSeparator) continue;
                list.Add(rii.Control);
            }
            if (rgi.RibbonGroup.Button != null)
                list.Add(rgi.RibbonGroup.Button);

            return list;
        }
        #endregion

        #endregion
    }

    /// <summary>
    /// Wraps a single command bar control, reporting a role, a generated name and its laid-out
    /// bounds.
    /// </summary>
    internal class RibbonCommandBarControlAccessibleObject : AccessibleObject
    {
        private RibbonControl _ribbonControl;
        private CommandBarControl _control;
        private AccessibleObject _parent;

        public RibbonCommandBarControlAccessibleObject(CommandBarControl ctl, AccessibleObject parent, RibbonControl ribbonCtl)
        {
            _control = ctl;
            _parent = parent;
            _ribbonControl = ribbonCtl;
        }

        #region AccessibleObject overrides
        /// <summary>
        /// The first matching type test wins; a control of any other type reports None.
        /// </summary>
        public override AccessibleRole Role
        {
            get 
            {
                if (_control is CommandBarButton) return AccessibleRole.PushButton;
                if (_control is CommandBarPopup) return AccessibleRole.ButtonMenu;
                if (_control is CommandBarComboBox) return AccessibleRole.ButtonDropDown;
                return AccessibleRole.None; 
            }
        }

        /// <summary>
        /// The name is built from the control Id, so Id 42 gives "CmdBarCtl_42".
        /// </summary>
        public override string Name
        {
            get 
            {
                return "CmdBarCtl_" + _control.Id;
            }
            set { base.Name = value; }
        }

        public override string DefaultAction
        {
            get { return "Press"; }
        }

        public override AccessibleObject Parent
        {
            get { return _parent; }
        }

        /// <summary>
        /// Pressing is forwarded to the ribbon control's SimulateClick with the wrapped control.
        /// </summary>
        public override void DoDefaultAction()
        {
            _ribbonControl.SimulateClick(_control);
        }

        public override int GetChildCount()
        {
            return 0;
        }

        public override AccessibleObject GetChild(int index)
        {
            return null;
        }

        public override Rectangle Bounds
        {
            get 
            {
                Rectangle r = _ribbonControl.Controller.GetControlRect(_control);
                // The controller's rectangle is in the ribbon's client coordinates; it is shifted
                // by the screen position of the ribbon's client origin, so the reported bounds are
                // in screen coordinates as screen readers expect.
                r.Offset(_ribbonControl.PointToScreen(Point.Empty));
                return r;
            }
        }
        #endregion
    }

    #region RibbonGroupPopup
    /// <summary>
    /// This class is used to show a popup with a copy of a ribbon group in large size.
    /// This is done when there is not enough space in the ribbon for the group.
    /// </summary>
    internal class RibbonGroupPopup : PopupBase
    {
        /// <summary>
        /// Large copy of the source group, owned by this popup, so layout changes here leave the
        /// ribbon's own group info untouched.
        /// </summary>
        RibbonGroupInfo _group;
        /// <summary>
        /// Tab holding only the copied group, which the controller and renderer work from.
        /// </summary>
        RibbonTabInfo _pseudoTab;
        /// <summary>
        /// Controller hosted by this popup; it is closed in OnClosed.
        /// </summary>
        RibbonController _controller;

        /// <summary>
        /// Create a popup based on a ribbon group. A copy will be made of the group
        /// and the copy will be positioned at 1 and set to large size
        /// </summary>
        public RibbonGroupPopup(RibbonControl ribbon, RibbonGroupInfo rgi)
        {
            this.Rounded = false;
            _group = rgi.CreateLargeCopy();
            // Position 1 together with the width of group width plus 2 leaves one pixel each side;
            // a group 120 wide gives a popup 122 wide.
            _group.Pos = 1;

            // There is probably an easier way to do this, but
            // We create a pseudo tab containing the group, this
            // is then used with the ribbon controller
            _pseudoTab = new RibbonTabInfo();
            _pseudoTab.Groups = new List<RibbonGroupInfo>();
            _pseudoTab.Groups.Add(_group);
            // Four pixels shorter than the ribbon content area.
            this.Height = Metrics.RibbonContentAreaHeight - 4;
            this.Width = _group.Width + 2;
            // SetTab has to follow construction so the controller lays out the tab that holds the
            // copy.
            _controller = new RibbonController(PopupManager.FromControl(ribbon), this, -2);
            _controller.SetTab(_pseudoTab);
        }

        // We draw the background ourselves since otherwise we would
        // draw a small white area at the left edge.

        #region PopupBase overrides
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // We do not want to draw any background because tat would
            // also draw the rounded corners
        }

        // Ensure controller is properly closed
        protected override void OnClosed(EventArgs e)
        {
 	        // The base handlers run first, then the controller is closed.
 	        base.OnClosed (e);
            _controller.Close();
        }
        #endregion

        // Paint the tab region separator, paint a background, paint
        // the group using the tab controller and finally draw a border
        // in this order since we can have left over paint from the RibbonTab button
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;

            // The gradient rectangle starts RibbonTabAreaHeight above the popup, so the fill
            // matches the lower part of the ribbon's tab and content gradient; with a tab area of
            // 24 and content of 90 it spans y -24 to 90 while the popup shows y 0 to 86.
            Brush b = Draw.GetGradientBrush(new Rectangle(0, -Metrics.RibbonTabAreaHeight, Width, Metrics.RibbonContentAreaHeight + Metrics.RibbonTabAreaHeight), ThemeColors.RibbonTabBackgroundBlend, ThemeColors.RibbonTabBackgroundBlendPositions);
            g.FillRectangle(b, ClientRectangle);
            
            // The group is drawn through the same controller that handles this popup, with the
            // same -2 value given to the controller's constructor.
            RibbonTabRenderer.DrawTabContentArea(g, _pseudoTab, 0, -2, _controller, null);
            Rectangle r = ClientRectangle;
            // DrawRectangle outlines one pixel beyond the given width and height, so shrinking by
            // one keeps the border inside the client area.
            r.Width -= 1;
            r.Height -= 1;
            g.DrawRectangle(ThemeColors.PopupBorderPen, r);
        }

        /// <summary>
        /// Idle processing is forwarded to the controller, so the owner of the popup has to call
        /// this for the controller to receive it.
        /// </summary>
        internal void OnIdle()
        {
            _controller.OnIdle();
        }
    }
    #endregion
}
