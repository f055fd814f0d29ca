namespace ValleTia.StudioAppFramework
{
    /// <summary>
    /// An enumeration to specify the type of ribbon menu or item. 
    /// Used during the creation of the ribbon items.
    /// </summary>
    internal enum RibbonItemType
    {
        /// <summary>
        /// A single large item which has an image, text and a tool tip.
        /// </summary>
        Large,

        /// <summary> 
        /// A single small item which has an image, text and a tool tip
        /// </summary> 
        Small,

        /// <summary>
        /// A group item, which can contain only small items.
        /// You can have a group within a group.
        /// A vertical seperator is also a type of a group item.
        /// </summary>
        Group,

        /// <summary>
        /// A GroupItem which is placed within a group and is stretched to the
        /// entire width of the group.
        /// You cannot define a group within a GroupItem
        /// </summary>
        GroupItem,

        /// <summary>
        /// A seperator item which has a line seperating small/large 
        /// items within a group
        /// </summary>
        Separator,
        
        /// <summary>
        /// Group of small items, One row or Two row depending on the number of 
        /// items added to the Group.
        /// </summary>
        Inline
    }
}
