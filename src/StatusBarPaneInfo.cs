using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// A pane shown in the StatusBarEx, with the place and width its last layout gave it.
    /// </summary>
    internal class StatusBarPaneInfo
    {
        public StatusBarPaneInfo(StatusBarPane pane)
        {
            Pane = pane;
        }

        public StatusBarPane Pane { get; }
        public int Pos { get; set; }
        public int Width { get; set; }
    }
}
