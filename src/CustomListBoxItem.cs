using System.Drawing;

namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// An entry of a CustomListBox: a caption with an optional image and a greyed second line.
    /// </summary>
    public class CustomListBoxItem
    {
        public CustomListBoxItem(string caption, Image image, object tag)
        {
            Caption = caption;
            Image = image;
            Tag = tag;
        }

        public string Caption { get; set; }
        public Image Image { get; set; }
        /// <summary>
        /// The second line, drawn greyed under the caption; null for none.
        /// </summary>
        public string Text { get; set; }
        public object Tag { get; set; }
        /// <summary>
        /// Set by the list box's layout.
        /// </summary>
        public Rectangle Rect { get; set; }
    }
}
