// Stand-in for the host's add-in API (outside code that can't be had here): the list type behind
// the API's collections; it tells its owner about every item added or removed.
using System;
using System.Collections.ObjectModel;
using System.Linq;

namespace ABB.Robotics.RobotStudio.Environment
{
	/// <summary>A list that reports each added (true) or removed (false) item to its owner.</summary>
	public class ApiCollection<T> : Collection<T>
	{
		private readonly Action<T, bool> _changed;

		internal ApiCollection(Action<T, bool> changed)
		{
			_changed = changed;
		}

		protected override void InsertItem(int index, T item)
		{
			base.InsertItem(index, item);
			_changed?.Invoke(item, true);
		}

		protected override void RemoveItem(int index)
		{
			T item = this[index];
			base.RemoveItem(index);
			_changed?.Invoke(item, false);
		}

		protected override void ClearItems()
		{
			var old = this.ToList();
			base.ClearItems();
			foreach (T item in old)
				_changed?.Invoke(item, false);
		}
	}

	/// <summary>The controls of a popup, group, toolbar or menu.</summary>
	public class CommandBarControlCollection : ApiCollection<CommandBarControl>
	{
		internal CommandBarControlCollection(Action<CommandBarControl, bool> changed) : base(changed)
		{
		}

		/// <summary>Adds the control registered under the id.</summary>
		public CommandBarControl Add(string id)
		{
			CommandBarControl ctl = CommandBarControl.Lookup(id);
			if (ctl == null)
				throw new ArgumentException("No command bar control has the id " + id, nameof(id));
			Add(ctl);
			return ctl;
		}
	}
}
