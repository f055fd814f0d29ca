/*
 * Accessibility objects that expose popup menus and gallery controls to UI automation. A popup
 * menu or gallery reports its item count and hands out one item object per index, built new on
 * each request rather than cached. Each item's name is a fixed prefix plus the control's Id, or
 * its text when the Id is empty or the control is a button group. Item bounds are converted from
 * owner client coordinates to screen coordinates. The "Press" default action goes back to the
 * owner's ExecuteItemCommand.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using ABB.Robotics.RobotStudio;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
    #region PopupMenuAccessibleObject - facilitates UI automation

    internal class PopupMenuAccessibleObject : Control.ControlAccessibleObject
    {
        private PopupMenu _popupMenu;
        private CommandBarPopup _popup;

        public PopupMenuAccessibleObject(PopupMenu popupMenu, CommandBarPopup popup) : base(popupMenu)
        {
            _popupMenu = popupMenu;
            _popup = popup;
        }

        public override AccessibleRole Role
        {
            get { return AccessibleRole.MenuPopup; }
        }

        public override string Name
        {
            get
            {
                // The getter always builds the name from the menu control's name, e.g. a menu
                // named "Tools" reports "Menu_Tools". A value assigned through the setter goes to
                // the base class and is not read back here.
                return "Menu_" + _popupMenu.Name;
            }
            set
            {
                base.Name = value;
            }
        }

        public override int GetChildCount()
        {
            return _popupMenu.Items.Count;
        }

        public override AccessibleObject GetChild(int index)
        {
            List<MenuItem> items = _popupMenu.Items;

            // Indexes outside 0..Count-1 return null instead of throwing.
            if (index < 0)
                return null;
            if (index >= items.Count)
                return null;
            // A fresh wrapper is created for every call, so two calls for the same index give
            // different instances.
            return new MenuItemAccessibleObject(_popupMenu, items[index]);
        }
    }
    #endregion

    #region MenuItemAccessibleObject - facilitates UI automation

    internal class MenuItemAccessibleObject : AccessibleObject
    {
        private PopupMenu _menu;
        private MenuItem _menuItem;

        public MenuItemAccessibleObject(PopupMenu menu, MenuItem menuItem)
        {
            _menu = menu;
            _menuItem = menuItem;
        }

        public override AccessibleRole Role
        {
            get { return AccessibleRole.MenuItem; }
        }

        public override string Name
        {
            get
            {
                // Headers are told apart by control type and are always named from their text,
                // never their Id.
                if (_menuItem.Control is CommandBarHeader)
                    return "Header_" + _menuItem.Text;

                string n = _menuItem.Control.Id;

                // Example: an item whose control Id is "Save" is named "MenuIte_Save". An item
                // with an empty Id, or any button group, falls back to its text.
                if (String.IsNullOrEmpty(n) || _menuItem.Control is CommandBarButtonGroup)
                    n = _menuItem.Text;

                return "MenuIte_" + n;
            }
        }

        /// <summary>
        /// Menu items are leaves, so GetChild below always returns null.
        /// </summary>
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
                // Items span the full menu width, and Pos is the item's top within the menu.
                // Example: Pos 40, Height 22, menu width 200, menu origin on screen (100,300)
                // gives (100,340,200,22).
                Rectangle b = new Rectangle(0, _menuItem.Pos, _menu.Width, _menuItem.Height);
                b.Offset(_menu.PointToScreen(new Point()));
                return b;
            }
        }

        public override string DefaultAction
        {
            get
            {
                return "Press";
            }
        }

        public override void DoDefaultAction()
        {
            // Runs the item's command through the owning menu, the same way a click on the item
            // would.
            _menu.ExecuteItemCommand(_menuItem);
        }
    }
    #endregion

    #region GalleryControlAccessibleObject - facilitates UI automation

    internal class GalleryControlAccessibleObject : Control.ControlAccessibleObject
    {
        private GalleryControl _gallery;

        public GalleryControlAccessibleObject(GalleryControl galleryControl) : base(galleryControl)
        {
            _gallery = galleryControl;
        }

        public override string Name
        {
            get
            {
                return "Gallery";
            }
        }

        public override int GetChildCount()
        {
            return _gallery.Items.Count;
        }

        public override AccessibleObject GetChild(int index)
        {
            // Look up item in Items list, and get accobj for it
            return new GalleryItemAccessibleObject(_gallery, _gallery.Items[index]);
        }
    }
    #endregion

    #region GalleryItemAccessibleObject - facilitates UI automation

    internal class GalleryItemAccessibleObject : AccessibleObject
    {
        private GalleryControl _gallery;
        private GalleryItem _item;

        public GalleryItemAccessibleObject(GalleryControl gallery, GalleryItem item)
        {
            _gallery = gallery;
            _item = item;
        }

        public override string Name
        {
            get
            {
                // Gallery headers are detected by the item's IsHeader flag rather than by control
                // type as in menus.
                if (_item.IsHeader)
                    return "Header_" + _item.Text;

                string n = _item.Control.Id;

                // Same naming rule as menu items, with the "GalleryItem_" prefix.
                if (String.IsNullOrEmpty(n) || _item.Control is CommandBarButtonGroup)
                    n = _item.Text;

                return "GalleryItem_" + n;
            }
        }

        public override AccessibleRole Role
        {
            get { return AccessibleRole.MenuItem; }
        }

        public override Rectangle Bounds
        {
            get
            {
                // Rect is relative to the gallery's client area, so it is shifted by the gallery's
                // screen origin.
                Rectangle b = _item.Rect;
                b.Offset(_gallery.PointToScreen(new Point()));
                return b;
            }
        }

        public override string DefaultAction
        {
            get
            {
                return "Press";
            }
        }

        public override void DoDefaultAction()
        {
            _gallery.ExecuteItemCommand(_item);
        }
    }
    #endregion
}
