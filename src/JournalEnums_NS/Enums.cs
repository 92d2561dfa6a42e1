/*
 * Enumerations that pick the log file layout and the priority stamped on each journal entry.
 */
namespace JournalEnums_NS
{
    public enum FileType
    {
        SingleFile,
        MaxSizeFiles
    }
    public enum Priority
    {
        NONE,
        ERROR_NOW,
        ERROR_THREEHOURS,
        ERROR_TOMORROW,
        ERROR_NEXTWEEK,
        AUDIT,
        WARNING,
        INPUT,
        OUTPUT
    }
}
