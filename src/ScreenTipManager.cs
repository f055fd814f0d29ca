/*
 * Shows a screen tip for the command bar control or text under the mouse after a 900 millisecond
 * delay, with at most one tip at a time. Callers set the tracked target and a position in the
 * parent control's coordinates. Any change of target fades out the current tip and restarts the
 * delay. The timer tick then builds, positions and shows a new ScreenTip unless a popup is open,
 * and the closed handler forgets the tip once it closes.
 */
using System;
using System.Windows.Forms;
using ABB.Robotics.RobotStudio.Environment;
using System.Drawing;
using ValleTia.EnvironmentAPI;

namespace ValleTia.StudioAppFramework
{
    public class ScreenTipManager : IDisposable
    {
        /// <summary>
        /// Fires once per target, because the tick handler stops it before doing anything else.
        /// </summary>
        Timer _timer = new Timer();
        Control _parentControl;
        internal event EventHandler DisplayingScreenTip;
        ScreenTip _screenTip;
        CommandBarControl _trackedControl;
        string _trackedText;
        Point _location;
        /// <summary>
        /// Optional top edge of the tracked item in parent coordinates. When it is set, a tip that
        /// would run past the bottom of the screen is moved above it.
        /// </summary>
        Point? _topLocation;

        public ScreenTipManager(Control parentControl)
        {
            _parentControl = parentControl;
            _timer.Interval = 900;
            _timer.Tick += new EventHandler(_timer_Tick);
        }

        #region IDisposable Members

        public void Dispose()
        {
            _timer.Tick -= new EventHandler(_timer_Tick);
            _timer.Dispose();
        }

        #endregion

        /// <summary>
        /// Tracking the same control again returns early, so mouse moves within one control do not
        /// restart the delay. When screen tips are turned off, the control is treated as null,
        /// which closes any current tip and leaves the timer stopped.
        /// </summary>
        public void SetTrackedControl(CommandBarControl ctl)
        {
            if (!UIEnvironment.ShowScreenTips)
            {
                ctl = null;
            }

            if (ctl == _trackedControl)
                return;

            if (_screenTip != null)
            {
                _screenTip.FadeClose();
                _screenTip = null;
            }

            _trackedControl = ctl;
            _trackedText = null;
            _timer.Stop();

            if (_trackedControl != null)
                _timer.Start();
        }

        /// <summary>
        /// Forgets the tracked control or text and stops the pending tip, since Location is relative
        /// to the old parent.
        /// </summary>
        public void SetParentControl(Control parentControl)
        {
            _parentControl = parentControl;

            if (_screenTip != null)
            {
                _screenTip.FadeClose();
                _screenTip = null;
            }

            _trackedControl = null;
            _trackedText = null;

            _timer.Stop();
        }

        /// <summary>
        /// Works like SetTrackedControl for a plain caption. Tracking text clears the tracked
        /// control, and tracking a control clears the text, so only one kind of target is pending.
        /// </summary>
        internal void SetTrackedText(string text)
        {
            if (!UIEnvironment.ShowScreenTips)
            {
                text = null;
            }

            if (text == _trackedText)
                return;

            if (_screenTip != null)
            {
                _screenTip.FadeClose();
                _screenTip = null;
            }

            _trackedText = text;
            _trackedControl = null;
            _timer.Stop();

            if (_trackedText != null)
                _timer.Start();
        }

        public Point Location
        {
            get { return _location; }
            set { _location = value; }
        }

        public Point? TopLocation
        {
            get { return _topLocation; }
            set { _topLocation = value; }
        }

        void _timer_Tick(object sender, EventArgs e)
        {
            try
            {
                _timer.Stop();

                if (_parentControl == null || _parentControl.IsDisposed)
                    return;

                PopupManager pm = PopupManager.FromControl(_parentControl);
                // No tip is shown while the parent's popup manager has an open popup.
                if (_trackedControl != null || _trackedText != null)
                {
                    if (pm == null || pm.ActivePopup == null)
                    {
                        if (DisplayingScreenTip != null)
                            DisplayingScreenTip(this, EventArgs.Empty);

                        if (_trackedControl != null)
                        {
                            // Create new tooltip window
                            _screenTip = new ScreenTip(_trackedControl);
                        }
                        else
                        {
                            _screenTip = new ScreenTip(_trackedText);
                        }

                        // Location is converted from parent to screen coordinates, so it must be
                        // given relative to the current parent.
                        Point location = _parentControl.PointToScreen(_location);
                        if (_topLocation != null)
                        {
                            // Check if it will fit - otherwise pop the tooltip over the top
                            int desiredBottom = location.Y + _screenTip.Height;
                            Screen screen = Screen.FromPoint(location);

                            // Example: a tip 80 pixels tall at screen y 1000, on a work area
                            // ending at 1040, would end at 1080, so it is moved up to end at
                            // TopLocation's screen y.
                            if (screen.WorkingArea.Bottom < desiredBottom)
                                location = new Point(location.X, _parentControl.PointToScreen((Point)_topLocation).Y - _screenTip.Height);
                        }

                        _screenTip.Location = location;
                        _screenTip.ShowNoActivate();

                        // Register closed event
                        _screenTip.Closed += new EventHandler(_screenTip_Closed);
                    }
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs when a shown tip closes, whether by fading or through CloseScreenTip, and drops the
        /// manager's reference to it.
        /// </summary>
        void _screenTip_Closed(object sender, EventArgs e)
        {
            ScreenTip tip = (ScreenTip)sender;
            tip.Closed -= new EventHandler(_screenTip_Closed);
            _screenTip = null;
        }

        /// <summary>
        /// Closes the current tip at once, with no fade; the Closed handler then clears the
        /// reference.
        /// </summary>
        internal void CloseScreenTip()
        {
            if (_screenTip != null)
            {
                _screenTip.Close();
            }
        }
    }
}
