/*
 * Holds the palette that the drawing code reads, as public static colors, pens, brushes, gradient
 * color arrays and gradient stop positions, all filled in by code rather than by declared values.
 * The static constructor calls ApplyCurrentTheme, which first sets the values shared by every
 * theme. It then overwrites the rest with the Blue, Black or Silver set, chosen by the RobotStudio
 * visual style theme. Each theme method ends by passing four of its colors to
 * EnvironmentAPI.Setup.SetVisualStyle, so that call has to come after those fields are assigned. A
 * private path can also re-tint the Blue set toward one base color: it walks the fields by
 * reflection and converts each color to HSV and back.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;

using ValleTia.EnvironmentAPI;

using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// Common RobotStudio color palette for navigating the different themes in the application.
    /// </summary>
    public static class ThemeColors
    {
        /// <summary>
        /// Main ribbon background color
        /// </summary>
        public static Color RibbonBackground;

        /// <summary>
        /// Default shared text color
        /// </summary>
        public static Color TextColor;

        /// <summary>
        /// Disabled shared text color
        /// </summary>
        public static Color DisabledTextColor;

        /// <summary>
        /// Solid color used for RibbonTabItemStyle separator line and other splitters
        /// </summary>
        public static Color SplitterColor;
        
        /// <summary>
        /// MDI background color
        /// </summary>
        public static Color MdiBackground;

        /// <summary>
        /// Dwm gridview glass gradient blur color
        /// </summary>
        public static Color GlassGradientColor;

        /// <summary>
        /// Color of tab text
        /// </summary>
        public static Color RibbonTabTextColor;

        /// <summary>
        /// Color of active tab text
        /// </summary>
        public static Color RibbonTabActiveTextColor;

        /// <summary>
        /// Color of tracked tab text
        /// </summary>
        public static Color RibbonTabTrackedTextColor;

        /// <summary>
        /// Color of tab text on backstage area tabs
        /// </summary>
        public static Color RibbonTabBackstageTextColor;

        /// <summary>
        /// Document window tab group fill color.
        /// </summary>
        public static Color DockTabGroupBackground;

        /// <summary>
        /// Tab border color
        /// </summary>
        public static Pen RibbonTabBorderPen;

        /// <summary>
        /// Tab border color for tabs on the backstage area
        /// </summary>
        public static Pen BackstageRibbonTabBorderPen;

        /// <summary>
        /// Window border line color used for normal and inactive state.
        /// </summary>
        public static Pen MainFormBorderPen;

        /// <summary>
        /// Popup form border pen for an active control, such as a GroupButtonItem or checked button
        /// </summary>
        public static Pen PopupBorderPen;

        /// <summary>
        /// Popup form inner border pen for an active control, such as a GroupButtonItem or checked button
        /// </summary>
        public static Pen PopupInnerBorderPen;

        /// <summary>
        /// Popup form shadow bottom and right border pen for an active control, such as a GroupButtonItem or checked button
        /// </summary>
        public static Pen PopupBorderShadowPen;

        /// <summary>
        /// ThemeColors border shared pen for PopupWindow, Popup button tracked, and popup ribbon gallery tracked states
        /// </summary>
        public static Pen BorderPen;

        /// <summary>
        /// Separator in ToolStrip, gallery groups and in dropdown buttons
        /// </summary>
        public static Pen SeparatorPen;

        /// <summary>
        /// Shadow separator in ToolStrip, gallery groups and in dropdown buttons
        /// </summary>
        public static Pen SeparatorShadowPen;

        /// <summary>
        /// Fill color tab border inner pen.
        /// </summary>
        public static Pen RibbonTabInnerBorderPen;

        /// <summary>
        /// Color of a non selected tab that is tracked
        /// </summary>
        public static Pen RibbonTabTrackedBorderPen;

        /// <summary>
        /// Pen for drawing arrow.
        /// </summary>
        public static Pen RibbonArrowPen;

        /// <summary>
        /// Pen for drawing scroll arrow.
        /// </summary>
        public static Pen RibbonArrowDisabledPen;

        /// <summary>
        /// Pen for drawing arrow under button.
        /// </summary>
        public static Pen RibbonArrowShadowPen;

        /// <summary>
        /// Text color pen (used for glyph drawing).
        /// </summary>
        public static Pen TextColorPen;

        /// <summary>
        /// Ribbon tab group scrollbuttons in ribbon tabs
        /// </summary>
        public static Pen RibbonScrollBorderPen;

        /// <summary>
        /// Ribbon tab group scrollbuttons in ribbon tabs
        /// </summary>
        public static Pen RibbonScrollBorderShadowPen;

        /// <summary>
        /// Compactgroup border pen
        /// </summary>
        public static Pen CompactGroupBorderPen;

        /// <summary>
        /// Titlebar button tracked outer border.
        /// </summary>
        public static Pen TitleButtonTrackedOuter;

        /// <summary>
        /// Titlebar button pressed outer border.
        /// </summary>
        public static Pen TitleButtonPressedOuter;

        /// <summary>
        /// Inline gallery border pen, drawn around the gallery items and scroll buttons.
        /// </summary>
        public static Pen InlineGalleryBorderPen;

        /// <summary>
        /// Tab text brush.
        /// </summary>
        public static Brush TextBrush;

        /// <summary>
        /// StatusBar tab text brush.
        /// </summary>
        public static Brush StatusBarTextBrush;

        /// <summary>
        /// Disabled tab text brush.
        /// </summary>
        public static Brush DisabledTextBrush;

        /// <summary>
        /// Ribbon group title text brush.
        /// </summary>
        public static Brush RibbonGroupTitleBrush;

        /// <summary>
        /// FileMenu header background brush.
        /// </summary>
        public static Brush MenuHeaderBackgroundBrush;

        /// <summary>
        /// ComboBox back brush.
        /// </summary>
        public static Brush ComboBackBrush;

        /// <summary>
        /// ComboBox tracked back brush.
        /// </summary>
        public static Brush ComboTrackedBackBrush;

        /// <summary>
        /// Menu margin brush.
        /// </summary>
        public static Brush MenuMarginBrush;

        /// <summary>
        /// A brush for the back of the auto hide Dock Snap panel.
        /// </summary>
        public static Brush AutoHideBackBrush;

        /// <summary>
        /// Brush used for tooltip text.
        /// </summary>
        public static Brush ToolTipTextBrush;

        /// <summary>
        /// Brush used for text in the main form title bar.
        /// </summary>
        public static Brush MainFormCaptionBrush;

        /// <summary>
        /// Brush used for text in the main form title bar.
        /// </summary>
        public static Brush MainFormInactiveCaptionBrush;

        /// <summary>
        /// Inline gallery background brush.
        /// </summary>
        public static Brush InlineGalleryBackBrush;

        /// <summary>
        /// Inline gallery background brush for tracked items.
        /// </summary>
        public static Brush InlineGalleryTrackedBackBrush;

        /// <summary>
        /// Contextual tab background brush.
        /// </summary>
        public static Brush TabBackgroundBrush;

        /// <summary>
        /// Background blend for
        /// <see cref="RibbonGroupTitleStyle"/>
        /// </summary>
        public static Color[] RibbonGroupTitleBackBlend;

        /// <summary>
        /// Background blend for
        /// <see cref="RibbonTabItemStyle"/>
        /// </summary>
        public static Color[] RibbonTabBackgroundBlend;

        /// <summary>
        /// Tab blend for tabs on the backstage area
        /// </summary>
        public static Color[] BackstageRibbonTabBlend;

        /// <summary>
        /// Color blend for status bar background painting
        /// </summary>
        public static Color[] StatusBarBlend;

        /// <summary>
        /// Background blend for selected
        /// <see cref="RibbonTabItem"/>
        /// </summary>
        public static Color[] TabActiveBlend;

        /// <summary>
        /// Background blend for non-selected
        /// <see cref="RibbonTabItem"/> (inactive)
        /// </summary>
        public static Color[] TabInactiveBlend;

        /// <summary>
        /// Standard background for tracked/hot state
        /// </summary>
        public static Color[] ControlTrackedBackgroundBlend;

        /// <summary>
        /// Standard background for checked/toggled state
        /// </summary>
        public static Color[] ControlCheckedBackgroundBlend;

        /// <summary>
        /// Standard background for tracked/hot and checked/toggled state
        /// </summary>
        public static Color[] ControlTrackedCheckedBackgroundBlend;

        /// <summary>
        /// Standard background for pressed state
        /// </summary>
        public static Color[] ControlPressedBackgroundBlend;

        /// <summary>
        /// Standard background for active popup state
        /// </summary>
        public static Color[] ControlActivePopupBackgroundBlend;

        /// <summary>
        /// Titlebar background blend.
        /// </summary>
        public static Color[] TitleBarBlend;

        /// <summary>
        /// Titlebar button tracked blend.
        /// </summary>
        public static Color[] TitleButtonTrackedBlend;

        /// <summary>
        /// Titlebar button pressed blend.
        /// </summary>
        public static Color[] TitleButtonPressedBlend;

        /// <summary>
        /// Inactive titlebar background blend.
        /// </summary>
        public static Color[] InactiveTitleBarBlend;

        /// <summary>
        /// Tab scrollbutton blend in normal/pressed states.
        /// </summary>
        public static Color[] RibbonTabScrollButtonBlend;

        /// <summary>
        /// Compactgroup blend.
        /// </summary>
        public static Color[] CompactGroupBackBlend;

        /// <summary>
        /// Compactgroup blend.
        /// </summary>
        public static Color[] CompactGroupTrackedBlend;

        /// <summary>
        /// Compactgroup blend.
        /// </summary>
        public static Color[] CompactGroupPressedBlend;

        /// <summary>
        /// Inline gallery button blend.
        /// </summary>
        public static Color[] InlineGalleryButtonBlend;

        /// <summary>
        /// Inline gallery disabled button blend.
        /// </summary>
        public static Color[] InlineGalleryDisabledButtonBlend;

        /// <summary>
        /// Color used when RibbonTab is flashing with a cute animation to draw focus.
        /// </summary>
        public static Color[] FlashTabBlend;

        /// <summary>
        /// The color of the background in a BackstageTabArea
        /// </summary>
        public static Color[] BackstageTabAreaBlend;

        /// <summary>
        /// Vertical separator blend colors for RibbonGroups
        /// </summary>
        public static Color[] RibbonGroupSeparatorBlend;

        /// <summary>
        /// Vertical separator shadow blend colors for RibbonGroups
        /// </summary>
        public static Color[] RibbonGroupSeparatorShadowBlend;

        /// <summary>
        /// Vertical separator blend color for ribbon tabgroup buttons
        /// </summary>
        public static Color[] RibbonSeparatorBlend;

        /// <summary>
        /// Vertical separator shadow blend colors for tabgroup buttons
        /// </summary>
        public static Color[] RibbonSeparatorShadowBlend;

        /// <summary>
        /// Background blend positions for
        /// <see cref="RibbonTabItemStyle"/>
        /// , as a value between 0f to 1f.
        /// </summary>
        public static float[] RibbonTabBackgroundBlendPositions;

        /// <summary>
        /// Background blend positions for
        /// <see cref="TabItemStyle"/>
        /// , as a value between 0f to 1f.
        /// </summary>
        public static float[] TabBlendPositions;

        /// <summary>
        /// Runs once, before the first read of any field or call of any member of this class, so
        /// every field already holds the palette of the theme active at that moment. That first
        /// access therefore also reads UIEnvironment.VisualStyle.Theme through ApplyCurrentTheme.
        /// </summary>
        static ThemeColors()
        {
            ApplyCurrentTheme();
        }

        /// <summary>
        /// Rebuilds the whole palette for the current theme and can be called again after the theme
        /// changes. Every call stores newly created pens, brushes and arrays in the fields. Code
        /// that copied a field into its own variable keeps drawing with the previous instance until
        /// it reads the field again.
        /// </summary>
        internal static void ApplyCurrentTheme()
        {
            // The Blue, Black and Silver methods assign none of the fields set by the common step.
            // These shared values are the same for every theme, and the order of the two steps
            // does not change the result.
            ApplyCommonTheme();
            // There is no default branch. For any other theme value only the common fields are
            // set, and the remaining fields keep what they held. On the first run that means empty
            // Color values and null pens, brushes and arrays.
            switch (UIEnvironment.VisualStyle.Theme)
            {
                // Each branch calls exactly one theme method, which both fills the theme fields
                // and pushes four of its colors to the environment.
                case ABB.Robotics.RobotStudio.Environment.Theme.Blue:
                    ApplyBlueTheme();
                    break;
                case ABB.Robotics.RobotStudio.Environment.Theme.Black:
                    ApplyBlackTheme();
                    break;
                case ABB.Robotics.RobotStudio.Environment.Theme.Silver:
                    ApplySilverTheme();
                    break;
            }
        }

        /// <summary>
        /// Sets the fields whose values do not differ between themes: backstage and popup pens, the
        /// control state gradients, and a few text and margin brushes. The control state arrays
        /// differ in length. Tracked, checked and tracked-checked have five entries, while pressed
        /// and active popup have four, so code that pairs them with stop positions must match each
        /// array's own length.
        /// </summary>
        private static void ApplyCommonTheme()
        {
            // Brushes.White is the shared brush from System.Drawing, so this field points at that
            // common instance rather than at a brush made for this class.
            ComboTrackedBackBrush = Brushes.White;
            RibbonTabBackstageTextColor = Color.White;

            BackstageRibbonTabBorderPen = new Pen(Color.FromArgb(0xad, 0x4e, 0x1b));
            PopupBorderPen = new Pen(Color.FromArgb(0x86, 0x86, 0x86));
            PopupInnerBorderPen = new Pen(Color.FromArgb(0xc5, 0xc5, 0xc5));
            PopupBorderShadowPen = new Pen(Color.FromArgb(0xf5, 0xf5, 0xf5));

            // Entries are read by position, following the inline state labels. Inserting or
            // removing an entry shifts every state after it.
            BackstageRibbonTabBlend = new Color[] {
                /* Normal */
                Color.FromArgb(0xdb, 0x63, 0x23),
                /* Hot */
                Color.FromArgb(0xe3, 0x69, 0x23),
                /* Active */
                Color.FromArgb(0xff,0x98,0x60)};

            // The second and third entries are equal, so any gradient drawn through them has a
            // constant band between those two stops.
            ControlTrackedBackgroundBlend = new Color[] {
                Color.FromArgb(0xfd,0xee,0xb3),
                Color.FromArgb(0xfd,0xe3,0x8a),
                Color.FromArgb(0xfd,0xe3,0x8a),
                Color.FromArgb(0xfd,0xe6,0x8d),
                Color.FromArgb(0xfd,0xfd,0xeb)};

            ControlCheckedBackgroundBlend = new Color[] {
                Color.FromArgb(0xff,0xe5,0x75),
                Color.FromArgb(0xff,0xd8,0x6c),
                Color.FromArgb(0xff,0xd8,0x6c),
                Color.FromArgb(0xff,0xd8,0x6b),
                Color.FromArgb(0xff,0xf0,0x7d)};

            ControlTrackedCheckedBackgroundBlend = new Color[] {
                Color.FromArgb(0xff,0xed,0x9c),
                Color.FromArgb(0xff,0xe1,0x69),
                Color.FromArgb(0xff,0xe1,0x69),
                Color.FromArgb(0xff,0xe1,0x69),
                Color.FromArgb(0xff,0xf9,0xc4)};

            ControlPressedBackgroundBlend = new Color[] {
                Color.FromArgb(0xf6,0xc8,0x67),
                Color.FromArgb(0xff,0xe4,0x8a),
                Color.FromArgb(0xff,0xe4,0x8a),
                Color.FromArgb(0xfa,0xd7,0x7a)};

            ControlActivePopupBackgroundBlend = new Color[] {
                Color.FromArgb(0xfd,0xd4,0xa8),
                Color.FromArgb(0xfa,0xae,0x60),
                Color.FromArgb(0xf9,0x93,0x2e),
                Color.FromArgb(0xfc,0xe7,0x9e)};

            ToolTipTextBrush = new SolidBrush(Color.FromArgb(0x4c, 0x4c, 0x4c));

            MenuMarginBrush = new SolidBrush(Color.FromArgb(0xf5, 0xf5, 0xf5));
        }

        /// <summary>
        /// Fills every theme-specific field with the Blue palette and then reports four of those
        /// colors to the environment. It is also the starting point for ApplyCustomColorScheme,
        /// which re-tints whatever this method leaves in the fields.
        /// </summary>
        private static void ApplyBlueTheme()
        {
            RibbonBackground = Color.FromArgb(0xbf, 0xdb, 0xff);
            // Several later assignments derive from TextColor: the tab text colors, TextColorPen
            // and TextBrush. This assignment has to stay ahead of them.
            TextColor = Color.FromArgb(30, 57, 91);
            DisabledTextColor = Color.FromArgb(135, 146, 159);
            SplitterColor = Color.FromArgb(220, 232, 246);
            MdiBackground = Color.FromArgb(0x69, 0x98, 0xb8);
            GlassGradientColor = Color.FromArgb(0xff, 0xff, 0xff);
            // Color is a value type, so these three fields receive copies. Changing TextColor
            // later does not change them.
            RibbonTabTextColor = TextColor;
            RibbonTabTrackedTextColor = TextColor;
            RibbonTabActiveTextColor = TextColor;
            // This color and the tab blends set below are the four values sent to SetVisualStyle
            // at the end of the method.
            DockTabGroupBackground = Color.FromArgb(213, 228, 242);

            /* Borders */
            RibbonTabBorderPen = new Pen(Color.FromArgb(159, 178, 199));
            MainFormBorderPen = new Pen(Color.FromArgb(59, 90, 130));
            BorderPen = new Pen(Color.FromArgb(84, 133, 186));

            /* Separators */
            SeparatorPen = new Pen(Color.FromArgb(248, 250, 252));
            SeparatorShadowPen = new Pen(Color.FromArgb(141, 172, 211));            
            RibbonTabInnerBorderPen = new Pen(Color.FromArgb(241, 245, 252));
            RibbonTabTrackedBorderPen = new Pen(Color.FromArgb(177, 181, 186));
            // Built from TextColor as assigned at the top of this method. The Pen takes the color
            // at construction and does not follow later changes to the field.
            TextColorPen = new Pen(TextColor);
            RibbonArrowPen = new Pen(Color.FromArgb(0x56, 0x7d, 0xb1));
            RibbonArrowDisabledPen = new Pen(Color.FromArgb(0xb7, 0xb7, 0xb7));
            RibbonArrowShadowPen = new Pen(Color.FromArgb(234, 242, 249));
            RibbonScrollBorderPen = new Pen(Color.FromArgb(172, 196, 217));
            RibbonScrollBorderShadowPen = new Pen(Color.FromArgb(238, 244, 250));
            CompactGroupBorderPen = new Pen(Color.FromArgb(187, 201, 218));
            TitleButtonTrackedOuter = new Pen(Color.FromArgb(169, 202, 243));
            TitleButtonPressedOuter = new Pen(Color.FromArgb(162, 191, 227));
            InlineGalleryBorderPen = new Pen(Color.FromArgb(185, 208, 237));

            // Built from TextColor, like TextColorPen, so glyph lines and text are drawn in one
            // color.
            TextBrush = new SolidBrush(TextColor);
            // StatusBarTextBrush refers to the same brush object as TextBrush in this theme. The
            // Black theme instead gives the status bar its own brush.
            StatusBarTextBrush = TextBrush;
            DisabledTextBrush = new SolidBrush(DisabledTextColor);
            RibbonGroupTitleBrush = new SolidBrush(Color.FromArgb(56, 78, 115));
            MenuHeaderBackgroundBrush = new SolidBrush(Color.FromArgb(221, 231, 238));
            ComboBackBrush = new SolidBrush(Color.FromArgb(234, 242, 251));
            AutoHideBackBrush = new SolidBrush(Color.FromArgb(215, 230, 249));
            MainFormCaptionBrush = new SolidBrush(Color.FromArgb(0x3e, 0x6a, 0xaa));
            MainFormInactiveCaptionBrush = new SolidBrush(Color.FromArgb(160, 160, 160));
            InlineGalleryBackBrush = new SolidBrush(Color.FromArgb(212, 230, 248));
            InlineGalleryTrackedBackBrush = new SolidBrush(Color.FromArgb(236, 243, 251));
            TabBackgroundBrush = new SolidBrush(Color.FromArgb(199, 217, 237));

            /* Background blend colors */
            RibbonGroupTitleBackBlend = new Color[] {
                Color.FromArgb(194,216,240),
                Color.FromArgb(192,217,240)};

            // Two colors drawn at the two stops in RibbonTabBackgroundBlendPositions below. The
            // color count and the position count have to stay equal, here 2 and 2.
            RibbonTabBackgroundBlend = new Color[] {
                Color.FromArgb(0xf5,0xfa,0xff),
                Color.FromArgb(0xd8,0xe4,0xf2)};
            // Stops at the start and end of the gradient, 0 and 1, one per entry in
            // RibbonTabBackgroundBlend.
            RibbonTabBackgroundBlendPositions = new float[]{
                0f,1f};

            StatusBarBlend = new Color[] {
                Color.FromArgb(0xdc,0xe8,0xf6),
                Color.FromArgb(0xb3,0xc4,0xd8)};          

            // Same two colors as RibbonTabBackgroundBlend, but held in a separate array, so
            // changing one array does not affect the other.
            TabActiveBlend = new Color[] {
                Color.FromArgb(0xf5,0xfa,0xff),
                Color.FromArgb(0xd8,0xe4,0xf2)};

            // Index 1, the darker end, is the first color passed to SetVisualStyle below.
            TabInactiveBlend = new Color[] {
                Color.FromArgb(216, 228, 242),
                Color.FromArgb(201, 212, 224)};
            // A new array rather than a reference to RibbonTabBackgroundBlendPositions. The Black
            // theme, by contrast, shares one array between the two fields.
            TabBlendPositions = new float[]{
                0f,1f};

            TitleBarBlend = new Color[] {
                Color.FromArgb(193,212,236),
                Color.FromArgb(187,206,230)};

            // Both entries are equal, so the inactive title bar is drawn as a flat color even
            // though it is stored as a gradient.
            InactiveTitleBarBlend = new Color[] {
                Color.FromArgb(223,235,247),
                Color.FromArgb(223,235,247)};

            TitleButtonTrackedBlend = new Color[]{
                Color.FromArgb(250,251,254),
                Color.FromArgb(242,247,255),
                Color.FromArgb(228,239,254),
                Color.FromArgb(225,236,251)};

            TitleButtonPressedBlend = new Color[] {
                Color.FromArgb(202,223,250),
                Color.FromArgb(176,202,233),
                Color.FromArgb(176,202,233),
                Color.FromArgb(0xba,0xe2,0xfa)};

            RibbonTabScrollButtonBlend = new Color[] {
                Color.FromArgb(229, 240, 249),
                Color.FromArgb(211, 224, 241),
                Color.FromArgb(199, 216, 237),
                Color.FromArgb(232, 242, 255)};

            CompactGroupBackBlend = new Color[] {
                Color.FromArgb(221,233,249),
                Color.FromArgb(199,218,243),
                Color.FromArgb(186,209,240),
                Color.FromArgb(214,238,254)};

            CompactGroupTrackedBlend = new Color[] {
                Color.FromArgb(242,246,251),
                Color.FromArgb(227,235,245),
                Color.FromArgb(215,227,241),
                Color.FromArgb(214,237,253)};

            CompactGroupPressedBlend = new Color[] {
                Color.FromArgb(169,187,211),
                Color.FromArgb(137,167,207),
                Color.FromArgb(118,153,199),
                Color.FromArgb(183,214,253)};

            InlineGalleryButtonBlend = new Color[] {
                Color.FromArgb(222, 235, 254),
                Color.FromArgb(222, 235, 254),
                Color.FromArgb(222, 235, 254),
                Color.FromArgb(207, 224, 247)};

            InlineGalleryDisabledButtonBlend = new Color[] {
                Color.FromArgb(240, 243, 246),
                Color.FromArgb(234, 237, 241),
                Color.FromArgb(224, 228, 232),
                Color.FromArgb(234, 237, 241)};

            FlashTabBlend = new Color[] {
                Color.FromArgb(231, 248, 205),
                Color.FromArgb(183, 233, 102),
                Color.FromArgb(153, 207, 67),
                Color.FromArgb(154, 208, 67)};

            BackstageTabAreaBlend = new Color[] {
                Color.FromArgb(237,245,252),
                Color.FromArgb(195,212,235)
            };

            RibbonGroupSeparatorBlend = new Color[] {
                Color.FromArgb(0xe2,0xec,0xf7),
                Color.FromArgb(0x93,0xa7,0xc3)
            };

            RibbonGroupSeparatorShadowBlend = new Color[] {
                Color.FromArgb(0xf0,0xf6,0xfc),
                Color.FromArgb(0xec,0xf1,0xf7)
            };

            // Three entries, where the group separator blends above have two. The middle entry is
            // the darkest of the three.
            RibbonSeparatorBlend = new Color[] {
                Color.FromArgb(209, 222, 237),
                Color.FromArgb(145, 166, 194),
                Color.FromArgb(197, 211, 229)
            };

            RibbonSeparatorShadowBlend = new Color[] {
                Color.FromArgb(0xf0,0xf6,0xfb),
                Color.FromArgb(0xef,0xf5,0xfa),
                Color.FromArgb(0xe5,0xee,0xf8)
            };
            
            // Sends four colors to the environment in a fixed order. They are the darker end of
            // the inactive tab blend, the two ends of the ribbon tab background blend, and the
            // dock tab group background. This call must stay after all four fields are assigned.
            // Moved earlier, it would send the previous theme's values, or index a null array on
            // the first run.
            EnvironmentAPI.Setup.SetVisualStyle(new Color[]{TabInactiveBlend[1], RibbonTabBackgroundBlend[0], RibbonTabBackgroundBlend[1], DockTabGroupBackground});

        }

        /// <summary>
        /// Fills the theme fields with the Black palette. The ribbon, status bar and backstage
        /// backgrounds are dark and the tab text is light. TextColor itself is black, and the
        /// active tab, drawn over the light gray TabActiveBlend, uses it.
        /// </summary>
        private static void ApplyBlackTheme()
        {
            RibbonBackground = Color.FromArgb(0x53, 0x53, 0x53);
            // Black here reaches TextColorPen, TextBrush and the active tab text. The other tab
            // text colors are set separately below to light values.
            TextColor = Color.Black;
            DisabledTextColor = Color.FromArgb(0x8d, 0x8d, 0x8d);
            SplitterColor = Color.FromArgb(0x83, 0x83, 0x83);
            MdiBackground = Color.FromArgb(76, 76, 76);
            GlassGradientColor = Color.FromArgb(0x4b, 0x4b, 0x4b);
            RibbonTabTextColor = Color.FromArgb(0xe2, 0xe2, 0xe2);
            RibbonTabTrackedTextColor = Color.White;
            RibbonTabActiveTextColor = TextColor;
            DockTabGroupBackground = Color.FromArgb(235, 235, 235);

            /* Borders */
            RibbonTabBorderPen = new Pen(Color.FromArgb(94, 94, 94));
            MainFormBorderPen = new Pen(Color.FromArgb(0x2f, 0x2f, 0x2f));
            BorderPen = new Pen(Color.FromArgb(102, 102, 102));

            /* Separators */
            SeparatorPen = new Pen(Color.FromArgb(0xe7, 0xe9, 0xeb));
            SeparatorShadowPen = new Pen(Color.FromArgb(0xa6, 0xaa, 0xad));            
            // Color.FromArgb(0, 0, 0, 0) has zero alpha, so this pen draws nothing visible and
            // tabs get no visible inner border in this theme. RibbonArrowShadowPen below uses the
            // same transparent color.
            RibbonTabInnerBorderPen = new Pen(Color.FromArgb(0, 0, 0, 0));
            RibbonTabTrackedBorderPen = new Pen(Color.FromArgb(94, 94, 94));
            TextColorPen = new Pen(TextColor);
            RibbonArrowPen = new Pen(Color.FromArgb(0x5f, 0x5f, 0x5f));
            RibbonArrowDisabledPen = new Pen(Color.FromArgb(0xb7, 0xb7, 0xb7));
            RibbonArrowShadowPen = new Pen(Color.FromArgb(0, 0, 0, 0));
            RibbonScrollBorderPen = new Pen(Color.FromArgb(0x9e, 0xa8, 0xb1));
            RibbonScrollBorderShadowPen = new Pen(Color.FromArgb(0xe8, 0xec, 0xef));
            CompactGroupBorderPen = new Pen(Color.FromArgb(149, 149, 149));
            TitleButtonTrackedOuter = new Pen(Color.FromArgb(76, 80, 84));
            TitleButtonPressedOuter = new Pen(Color.FromArgb(20, 22, 24));
            InlineGalleryBorderPen = new Pen(Color.FromArgb(0xac, 0xac, 0xac));

            TextBrush = new SolidBrush(TextColor);
            // Unlike Blue and Silver, the status bar text gets its own light brush, matching the
            // dark StatusBarBlend set below.
            StatusBarTextBrush = new SolidBrush(Color.FromArgb(0xe6, 0xe6, 0xe6));
            DisabledTextBrush = new SolidBrush(DisabledTextColor);
            RibbonGroupTitleBrush = new SolidBrush(Color.FromArgb(0x24, 0x24, 0x24));
            MenuHeaderBackgroundBrush = new SolidBrush(Color.FromArgb(235, 235, 235));
            ComboBackBrush = new SolidBrush(Color.FromArgb(232, 232, 232));
            AutoHideBackBrush = new SolidBrush(Color.FromArgb(0x43, 0x47, 0x52));
            MainFormCaptionBrush = new SolidBrush(Color.FromArgb(0xae, 0xd1, 0xff));
            MainFormInactiveCaptionBrush = new SolidBrush(Color.FromArgb(0xe1, 0xe1, 0xe1));
            InlineGalleryBackBrush = new SolidBrush(Color.FromArgb(0xda, 0xe2, 0xe2));
            InlineGalleryTrackedBackBrush = new SolidBrush(Color.FromArgb(0xf7, 0xf7, 0xf7));
            TabBackgroundBrush = new SolidBrush(Color.FromArgb(0x6a, 0x6a, 0x6a));

            /* Background blend colors */
            RibbonGroupTitleBackBlend = new Color[] {
                Color.FromArgb(182,184,184),
                Color.FromArgb(156,158,158)};

            RibbonTabBackgroundBlend = new Color[] {
                Color.FromArgb(207, 207, 207),
                Color.FromArgb(163, 163, 163)};
            RibbonTabBackgroundBlendPositions = new float[]{
                0f,1f};

            StatusBarBlend = new Color[] {
                Color.FromArgb(67, 71, 82),
                Color.FromArgb(59, 62, 70)};

            TabActiveBlend = new Color[] {
                Color.FromArgb(207,207,207),
                Color.FromArgb(163,163,163)};

            TabInactiveBlend = new Color[] {
                Color.FromArgb(0xa3,0xa3,0xa3),
                Color.FromArgb(0x77,0x77,0x77)};
            // Assigns the same array instance, not a copy, so both position fields refer to one
            // array. Writing an element through either field changes both.
            TabBlendPositions = RibbonTabBackgroundBlendPositions;

            TitleBarBlend = new Color[] {
                Color.FromArgb(121,121,121),
                Color.FromArgb(113,113,113)};

            TitleButtonTrackedBlend = new Color[]{
                Color.FromArgb(195, 201, 208),
                Color.FromArgb(158, 167, 177),
                Color.FromArgb(123, 136, 149),
                Color.FromArgb(162, 187, 203)};

            TitleButtonPressedBlend = new Color[] {
                Color.FromArgb(66, 66, 66),
                Color.FromArgb(43, 43, 43),
                Color.FromArgb(0, 0, 0),
                Color.FromArgb(49, 62, 77)};

            InactiveTitleBarBlend = new Color[] {
                Color.FromArgb(158, 158, 158),
                Color.FromArgb(158, 158, 158) };

            RibbonTabScrollButtonBlend = new Color[] {
                Color.FromArgb(220, 223, 227),
                Color.FromArgb(220, 223, 227),
                Color.FromArgb(188, 194, 200),
                Color.FromArgb(229, 232, 236)};

            CompactGroupBackBlend = new Color[] {
                Color.FromArgb(244, 244, 245),
                Color.FromArgb(200, 205, 212),
                Color.FromArgb(185, 192, 201),
                Color.FromArgb(235, 235, 235)};

            CompactGroupTrackedBlend = new Color[] {
                Color.FromArgb(246, 246, 246),
                Color.FromArgb(214, 220, 228),
                Color.FromArgb(203, 210, 221),
                Color.FromArgb(235, 235, 235)};

            CompactGroupPressedBlend = new Color[] {
                Color.FromArgb(214, 214, 215),
                Color.FromArgb(173, 177, 184),
                Color.FromArgb(156, 162, 171),
                Color.FromArgb(210, 214, 214)};

            InlineGalleryButtonBlend = new Color[] {
                Color.FromArgb(219, 223, 228),
                Color.FromArgb(216, 221, 226),
                Color.FromArgb(180, 185, 194),
                Color.FromArgb(205, 210, 216)};

            InlineGalleryDisabledButtonBlend = new Color[] {
                Color.FromArgb(240, 243, 246),
                Color.FromArgb(234, 237, 241),
                Color.FromArgb(224, 228, 232),
                Color.FromArgb(232, 235, 239)};

            FlashTabBlend = new Color[] {
                Color.FromArgb(218, 235, 194),
                Color.FromArgb(143, 196, 68),
                Color.FromArgb(109, 168, 30),
                Color.FromArgb(110, 168, 30)};

            BackstageTabAreaBlend = new Color[] {
                Color.FromArgb(113,113,113),
                Color.FromArgb(58,58,58)
            };

            RibbonGroupSeparatorBlend = new Color[] {
               Color.FromArgb(176,176,176),
                Color.FromArgb(82,82,82)
            };

            RibbonGroupSeparatorShadowBlend = new Color[] {
                Color.FromArgb(201,201,201),
                Color.FromArgb(175,175,175)
            };

            RibbonSeparatorBlend = new Color[] {
               Color.FromArgb(0x91,0x91,0x91),
                Color.FromArgb(0x53,0x53,0x53),
                Color.FromArgb(0x78,0x78,0x78)
            };

            RibbonSeparatorShadowBlend = new Color[] {
                Color.FromArgb(202,202,202),
                Color.FromArgb(204,204,204),
                Color.FromArgb(195,195,195)
            };
            
            // Same indexes as Blue, since this theme's RibbonTabBackgroundBlend also has two
            // entries.
            EnvironmentAPI.Setup.SetVisualStyle(new Color[]{TabInactiveBlend[1], RibbonTabBackgroundBlend[0], RibbonTabBackgroundBlend[1], DockTabGroupBackground});
        }

        /// <summary>
        /// Fills the theme fields with the Silver palette. Unlike the other two themes, its ribbon
        /// tab background uses three stops, which changes the indexes sent to SetVisualStyle at the
        /// end.
        /// </summary>
        private static void ApplySilverTheme()
        {
            RibbonBackground = Color.FromArgb(0xd0, 0xd4, 0xdd);
            TextColor = Color.FromArgb(70, 71, 74);
            DisabledTextColor = Color.FromArgb(141, 141, 141);
            SplitterColor = Color.FromArgb(160, 160, 160);
            MdiBackground = Color.FromArgb(170, 174, 181);
            GlassGradientColor = Color.FromArgb(0xff, 0xff, 0xff);
            RibbonTabTextColor = TextColor;
            RibbonTabTrackedTextColor = TextColor;
            RibbonTabActiveTextColor = TextColor;
            DockTabGroupBackground = Color.FromArgb(238, 238, 244);

            /* Borders */
            RibbonTabBorderPen = new Pen(Color.FromArgb(190, 190, 190));
            MainFormBorderPen = new Pen(Color.FromArgb(114, 120, 128));
            BorderPen = new Pen(Color.FromArgb(110, 115, 120));

           /* Separators */
            SeparatorPen = new Pen(Color.FromArgb(0xe8,0xeb,0xed));
            SeparatorShadowPen = new Pen(Color.FromArgb(0xad, 0xb1, 0xb5));            
            RibbonTabInnerBorderPen = new Pen(Color.White);
            RibbonTabTrackedBorderPen = new Pen(Color.FromArgb(189, 190, 193));
            TextColorPen = new Pen(TextColor);
            RibbonArrowPen = new Pen(Color.FromArgb(124, 124, 124));
            RibbonArrowDisabledPen = new Pen(Color.FromArgb(0xb7, 0xb7, 0xb7));
            RibbonArrowShadowPen = new Pen(Color.FromArgb(0xea, 0xf2, 0xf9));
            RibbonScrollBorderPen = new Pen(Color.FromArgb(0x9d, 0xa7, 0xb1));
            RibbonScrollBorderShadowPen = new Pen(Color.FromArgb(0xe5, 0xe8, 0xec));
            CompactGroupBorderPen = new Pen(Color.FromArgb(208, 212, 217));
            TitleButtonTrackedOuter = new Pen(Color.FromArgb(183, 193, 206));
            TitleButtonPressedOuter = new Pen(Color.FromArgb(147, 152, 157));
            InlineGalleryBorderPen = new Pen(Color.FromArgb(169, 177, 184));

            TextBrush = new SolidBrush(TextColor);
            // StatusBarTextBrush and, two lines below, RibbonGroupTitleBrush both refer to the
            // TextBrush object, so all three draw in TextColor.
            StatusBarTextBrush = TextBrush;
            DisabledTextBrush = new SolidBrush(DisabledTextColor);
            RibbonGroupTitleBrush = TextBrush;
            MenuHeaderBackgroundBrush = new SolidBrush(Color.FromArgb(235, 235, 235));
            ComboBackBrush = new SolidBrush(Color.FromArgb(232, 234, 236));
            AutoHideBackBrush = new SolidBrush(Color.FromArgb(231, 232, 235));
            MainFormCaptionBrush = new SolidBrush(Color.FromArgb(53, 110, 170));
            MainFormInactiveCaptionBrush = new SolidBrush(Color.FromArgb(0x8a, 0x8a, 0x8a));            
            InlineGalleryBackBrush = new SolidBrush(Color.FromArgb(0xE8,0xEA,0xEC));
            InlineGalleryTrackedBackBrush = new SolidBrush(Color.FromArgb(0xf0,0xf1,0xf2));
            TabBackgroundBrush = new SolidBrush(Color.FromArgb(0xdc, 0xe2, 0xe8));

            /* Background blend colors */
            RibbonGroupTitleBackBlend = new Color[] {
                Color.FromArgb(223, 227, 239),
                Color.FromArgb(195, 199, 209)};

            // Three colors matched to the three stops in RibbonTabBackgroundBlendPositions. The
            // gradient stays white from 0 to 0.5, then blends from white to the light gray at 1.
            RibbonTabBackgroundBlend = new Color[] {
                Color.White,
                Color.White,
                Color.FromArgb(234, 237, 241)};
            // Stops at 0, 0.5 and 1, one per color above. A two-entry position array here would no
            // longer match the three-entry blend.
            RibbonTabBackgroundBlendPositions = new float[]{
                0f, 0.5f, 1f};

            StatusBarBlend = new Color[] {
                Color.FromArgb(231, 232, 235),
                Color.FromArgb(181, 187, 199)};

            // Two entries, where RibbonTabBackgroundBlend has three. In Blue and Black the two
            // fields hold the same colors; here they are different gradients.
            TabActiveBlend = new Color[] {
                Color.White,
                Color.FromArgb(234,237,241)};

            TabInactiveBlend = new Color[] {
                Color.FromArgb(0xea,0xed,0xf1),
                Color.FromArgb(0xdb,0xdd,0xe0)};
            // Two stops to match the two-entry TabActiveBlend and TabInactiveBlend. It cannot
            // share the three-stop ribbon tab array the way Black does.
            TabBlendPositions = new float[]{
                0f,1f};

            TitleBarBlend = new Color[] {
                Color.FromArgb(235, 237, 240),
                Color.FromArgb(227, 230, 232)};

            TitleButtonTrackedBlend = new Color[]{
                Color.FromArgb(247, 249, 251),
                Color.FromArgb(241, 244, 250),
                Color.FromArgb(222, 230, 242),
                Color.FromArgb(224, 231, 241)};

            TitleButtonPressedBlend = new Color[] {
                Color.FromArgb(216, 219, 224),
                Color.FromArgb(170, 175, 182),
                Color.FromArgb(137, 144, 151),
                Color.FromArgb(199, 209, 217)};

            InactiveTitleBarBlend = new Color[] {
                Color.FromArgb(0xFC, 0xFC, 0xFC),
                Color.FromArgb(0xFC, 0xFC, 0xFC) };

            RibbonTabScrollButtonBlend = new Color[] {
                Color.FromArgb(220, 223, 227),
                Color.FromArgb(200, 205, 211),
                Color.FromArgb(188, 194, 200),
                Color.FromArgb(229, 232, 236)};

            CompactGroupBackBlend = new Color[] {
                Color.FromArgb(242, 246, 246),
                Color.FromArgb(207, 212, 220),

                Color.FromArgb(196, 203, 214),
                Color.FromArgb(235, 236, 236)};

            CompactGroupTrackedBlend = new Color[] {
                Color.FromArgb(245, 248, 248),
                Color.FromArgb(245, 247, 249),
                Color.FromArgb(238, 241, 244),
                Color.FromArgb(238, 241, 244)};

            CompactGroupPressedBlend = new Color[] {
                Color.FromArgb(219, 220, 220),
                Color.FromArgb(191, 195, 204),
                Color.FromArgb(178, 184, 194),
                Color.FromArgb(217, 222, 222)};

            InlineGalleryButtonBlend = new Color[] {
                Color.FromArgb(219, 223, 228),
                Color.FromArgb(216, 221, 226),
                Color.FromArgb(180, 185, 194),
                Color.FromArgb(205, 210, 216)};

            InlineGalleryDisabledButtonBlend = new Color[] {
                Color.FromArgb(240, 243, 246),
                Color.FromArgb(234, 237, 241),
                Color.FromArgb(224, 228, 232),
                Color.FromArgb(232, 235, 239)};

            FlashTabBlend = new Color[] {
                Color.FromArgb(231, 248, 205),
                Color.FromArgb(183, 233, 102),
                Color.FromArgb(153, 207, 67),
                Color.FromArgb(154, 208, 67)};

            BackstageTabAreaBlend = new Color[] {
                Color.FromArgb(251, 252, 253),
                Color.FromArgb(224,227,231)
            };

            RibbonGroupSeparatorBlend = new Color[] {
                Color.FromArgb(246,247,248),
                Color.FromArgb(176,182,188)
            };

            RibbonGroupSeparatorShadowBlend = new Color[] {
                Color.FromArgb(0xFD,0xFD,0xFD),
                Color.White
            };

            RibbonSeparatorBlend = new Color[] {
                Color.FromArgb(242,246,248),
                Color.FromArgb(191,195,199),
                Color.FromArgb(243,245,248)
            };

            // All three entries are white, so this shadow is a solid white line despite being
            // stored as a blend.
            RibbonSeparatorShadowBlend = new Color[] {
                Color.White,
                Color.White,
                Color.White
            };
            
            // Indexes 1 and 2 pick the last two of the three ribbon tab colors, white and the
            // light gray, keeping the same order of four values as the other themes. Blue and
            // Black use 0 and 1 because their arrays have two entries.
            EnvironmentAPI.Setup.SetVisualStyle(new Color[]{TabInactiveBlend[1], RibbonTabBackgroundBlend[1], RibbonTabBackgroundBlend[2], DockTabGroupBackground});

        }

        /// <summary>
        /// Re-tints the palette to one base color. It starts from the Blue set, then rewrites each
        /// public static Color, Color array, non-null SolidBrush and Pen. Each keeps its own
        /// brightness but takes the hue and saturation of baseColor. Example: with pure red as base
        /// (hue 0, saturation 1), TextColor (30, 57, 91), whose value is 91/255, becomes (91, 0,
        /// 0).
        /// </summary>
        private static void ApplyCustomColorScheme(Color baseColor)
        {
            // Fields assigned by ApplyBlueTheme are reset to the Blue values first, so their
            // brightness comes from the Blue palette whatever theme was active. Fields set only by
            // ApplyCommonTheme are not reset here and are adjusted from their current values.
            ApplyBlueTheme();

            double hue, sat, val;
            // Only hue and sat are used. val is computed, but the brightness of each adjusted
            // color comes from that color itself.
            ColorToHSV(baseColor, out hue, out sat, out val);

            /* Color scheme generation */
            var fields = typeof(ThemeColors).GetFields(BindingFlags.Static | BindingFlags.Public);
            // GetFields with Static and Public returns only this class's public static fields. The
            // float[] position arrays match none of the type checks below and keep their Blue
            // values, as do fields of any other type.
            foreach (var field in fields)
            {
                if (field.FieldType == typeof(Color))
                {
                    // Color is a struct, so GetValue returns a boxed copy. The adjusted value only
                    // takes effect because it is written back with SetValue.
                    var c = (Color)field.GetValue(null);
                    field.SetValue(null, AdjustColor(c, hue, sat));
                }
                else if (field.FieldType == typeof(Color[]))
                {
                    var cs = (Color[])field.GetValue(null);
                    // Builds a new array instead of writing into the existing one. Any other
                    // reference to the old array keeps the unadjusted colors.
                    var newcs = cs.Select(c => AdjustColor(c, hue, sat)).ToArray();
                    field.SetValue(null, newcs);

                }
                else if (field.FieldType == typeof(Brush))
                {
                    var b = (Brush)field.GetValue(null);
                    // Only SolidBrush instances are replaced. Any other brush type keeps its
                    // original color, and a null field also fails this check and stays unchanged.
                    var sb = b as SolidBrush;
                    if (sb != null)
                    {
                        // Each field gets its own new brush. TextBrush and StatusBarTextBrush, one
                        // shared object after ApplyBlueTheme, therefore end up as two separate
                        // brushes with the same adjusted color.
                        var newBrush = new SolidBrush(AdjustColor(sb.Color, hue, sat));
                        field.SetValue(null, newBrush);
                    }
                }
                else if (field.FieldType == typeof(Pen))
                {
                    var pen = (Pen)field.GetValue(null);
                    // Only the color is carried to the new pen; width and other settings take the
                    // Pen defaults. Every pen in this class is constructed from a color alone.
                    var newPen = new Pen(AdjustColor(pen.Color, hue, sat));
                    field.SetValue(null, newPen);
                }
            }

            // Sent after the loop so the environment receives the adjusted colors. The indexes are
            // Blue's, which fit because the reset to Blue leaves two-entry ribbon tab blends.
            EnvironmentAPI.Setup.SetVisualStyle(new Color[]{TabInactiveBlend[1], RibbonTabBackgroundBlend[0], RibbonTabBackgroundBlend[1], DockTabGroupBackground});

        }

        /// <summary>
        /// Keeps the brightness (HSV value) of color and replaces its hue and saturation with the
        /// given ones. The result always has alpha 255, and the h and s computed from color are not
        /// used.
        /// </summary>
        private static Color AdjustColor(Color color, double hue, double sat)
        {
            double h, s, v;
            ColorToHSV(color, out h, out s, out v);
            return ColorFromHSV(hue, sat, v);
        }

        /// <summary>
        /// Converts to HSV with hue in degrees and saturation and value in the range 0 to 1.
        /// Example: (30, 57, 91) has max 91 and min 30, so saturation is 1 - 30/91 ≈ 0.670 and
        /// value is 91/255 ≈ 0.357. Blue is the largest channel, so GetHue gives 240 + 60·(30 -
        /// 57)/61 ≈ 213.4.
        /// </summary>
        private static void ColorToHSV(Color color, out double hue, out double saturation, out double value)
        {
            int max = Math.Max(color.R, Math.Max(color.G, color.B));
            int min = Math.Min(color.R, Math.Min(color.G, color.B));

            // Color.GetHue is defined for HSL, but HSL and HSV share the same hue angle, so it
            // serves here. It returns 0 for grays, where max equals min.
            hue = color.GetHue();
            // The max == 0 check covers black, which would otherwise divide by zero. Black gets
            // saturation 0 and value 0.
            saturation = (max == 0) ? 0 : 1d - (1d * min / max);
            value = max / 255d;
        }

        /// <summary>
        /// Inverse of ColorToHSV using six 60-degree hue sectors. Tracing the ColorToHSV example:
        /// hue 213.4 gives sector 3 and fraction 0.557, and value becomes 91. Then p = 91·0.330 ≈
        /// 30 and q = 91·(1 - 0.557·0.670) ≈ 57, so sector 3 returns (30, 57, 91), the original
        /// color.
        /// </summary>
        private static Color ColorFromHSV(double hue, double saturation, double value)
        {
            // hi is the sector index, 0 to 5, and f is the position inside that sector. The modulo
            // folds a hue of exactly 360 back to sector 0, the same as hue 0.
            int hi = Convert.ToInt32(Math.Floor(hue / 60)) % 6;
            double f = hue / 60 - Math.Floor(hue / 60);

            value = value * 255;
            // Convert.ToInt32 on a double rounds to the nearest integer and picks the even one on
            // a tie, so components are rounded rather than truncated. With value and saturation
            // both in 0 to 1, every component stays within 0 to 255.
            int v = Convert.ToInt32(value);
            int p = Convert.ToInt32(value * (1 - saturation));
            int q = Convert.ToInt32(value * (1 - f * saturation));
            int t = Convert.ToInt32(value * (1 - (1 - f) * saturation));

            // Each sector puts v on the dominant channel and p on the weakest, with q or t on the
            // channel that falls or rises across the sector. Sector 0 runs from red toward yellow
            // and sector 3 from cyan toward blue, and the final else handles sector 5.
            if (hi == 0)
                return Color.FromArgb(255, v, t, p);
            else if (hi == 1)
                return Color.FromArgb(255, q, v, p);
            else if (hi == 2)
                return Color.FromArgb(255, p, v, t);
            else if (hi == 3)
                return Color.FromArgb(255, p, q, v);
            else if (hi == 4)
                return Color.FromArgb(255, t, p, v);
            else
                return Color.FromArgb(255, v, p, q);

        }
    }
}
