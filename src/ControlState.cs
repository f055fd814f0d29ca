namespace ValleTia.StudioAppFramework
{
	/// <summary>Enabled and checked state of a ribbon control, as its update handlers last reported.</summary>
	internal class ControlState
	{
		public bool Enabled;
		public bool Checked;
	}
}
