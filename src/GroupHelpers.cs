namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// Denotes state of the keytips. (Used to use keyboard navigation  buttons onthe Ribbon.)
    /// </summary>
    internal enum KeytipHandlerState
    {
        None,
        TabsNoFocus,
        Tabs,
        Controls,
        Menu,
        TraverseTabs,
        TraverseControls
    };

    /// <summary>
    /// The values run from largest to collapsed, so their order can be compared as a size ranking.
    /// </summary>
    internal enum RibbonGroupSize
    {
        Large,
        Medium,
        Small,
        Collapsed
    }

    internal interface IPopupControl
    {
        /// <summary>
        /// Returns whether the popup consumed the message.
        /// </summary>
        bool PopupMessage(System.Windows.Forms.Message m);
    };
}
