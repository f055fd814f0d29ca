namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// A header line of a CustomListBox. It cannot be selected, and shows EmptyText when no item
    /// follows it.
    /// </summary>
    public class CustomListBoxHeaderItem : CustomListBoxItem
    {
        public CustomListBoxHeaderItem(string caption, string emptyText) : base(caption, null, null)
        {
            EmptyText = emptyText;
        }

        public string EmptyText { get; set; }
        /// <summary>
        /// Set by the list box's layout when no item follows the header.
        /// </summary>
        public bool ShowEmptyText { get; set; }
    }
}
