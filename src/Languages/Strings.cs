/*
 * Labels whose names, as text, pick rows of the localized texts.
 */
namespace Lorvator.Languages
{
    public static class Strings
    {
        public enum Label
        {
            Lorvator_Updater,
            Current_File
        }
    }
}
