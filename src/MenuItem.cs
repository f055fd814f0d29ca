/*
 * Holds the layout and display data of one menu entry built from a command-bar control; every
 * field is public and nothing is computed here.
 */
using System.Drawing;
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.StudioAppFramework
{
	internal class MenuItem
	{
		public CommandBarControl Control;
		public int Pos;
    public int Height;
    public object Tag;
    public string Text;
    public string ShortcutText;
    public Image Image;
    
    public bool Enabled;
    public bool Checked;
    public bool IsHeader;
    public string HelpText;
    public bool SeparatorAfter;
	}
}
