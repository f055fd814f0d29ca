// Stand-in for the host's add-in API (outside code that can't be had here): the bridge through
// which the API tells the framework's command-bar manager that ribbon and toolbar state changed.
using ABB.Robotics.RobotStudio.Environment;

namespace ValleTia.EnvironmentAPI
{
	public interface ICommandBarManager
	{
		/// <summary>A control's caption, image, visibility or child controls changed.</summary>
		void ControlChanged(CommandBarControl control);
		/// <summary>A ribbon group's caption, images or controls changed.</summary>
		void RibbonGroupChanged(RibbonGroup group);
		/// <summary>Ribbon tabs were added or removed, or a tab's caption, visibility or Flash changed.</summary>
		void RibbonTabsChanged();
		/// <summary>A contextual tab group was shown or hidden.</summary>
		void ContextualTabsChanged();
		/// <summary>The quick access toolbar's controls changed.</summary>
		void QuickAccessToolBarChanged();
		/// <summary>UIEnvironment.RibbonMinimized changed.</summary>
		void RibbonMinimizedChanged();
		/// <summary>UIEnvironment.BackstageVisible changed.</summary>
		void BackstageVisibleChanged();
	}
}
