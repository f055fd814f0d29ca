/*
 * Defines the five states a sliding open-and-close transition can be in.
 */
namespace ValleTia.StudioAppFramework
{
    internal enum SlidingState
    {
        Closed,
        Expanding,
        Expanded,
        AboutToClose,
        Closing
    }
}
