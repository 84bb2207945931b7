namespace Utility
{
    /// <summary>
    /// Log.Write drops a message whose level is greater than Log.Level, so the order matters.
    /// </summary>
    public enum LogLevel
    {
        ERROR,
        WARN,
        INFO,
        DEBUG
    }

    public enum ErrorNum
    {
        SUCCESS,
        ERR_PARAM,
        ERR_FILE,
        ERR_CONNECTION,
        ERR_EXCEPTION
    }

    public enum GALLALIAErrorNum
    {
        SUCCESS,
        ERR_PASSWORD,
        ERR_CONNECTION,
        ERR_OTHER
    }

    /// <summary>
    /// rspCode of a calendar reply.
    /// </summary>
    public enum GALLALIAResultNo
    {
        SUCCESS = 0
    }

    public enum GALLALIACalendarType
    {
        PERSONAL = 0,
        SHARED,
        PUBLIC,
        ERROR
    }

    /// <summary>
    /// Cast from the server's calendar perm; any other perm is full write.
    /// </summary>
    public enum GALLALIACalendarRight
    {
        READ = 0,
        WRITE_SELF = 1
    }

    public enum AlarmAction
    {
        DISPLAY,
        EMAIL,
        ERROR
    }

    public enum RoutineType
    {
        DAILY,
        WEEKLY,
        MONTHLY,
        YEARLY,
        UNKNOWN
    }

    public enum NotifyType
    {
        Create,
        Modify,
        Delete
    }

    public enum RDOUtilError
    {
        SUCCESS,
        ERR_PARAM,
        ERR_NEED_PROFILE,
        ERR_MISSING_CALENDAR,
        ERR_INVALID_ID,
        ERR_COLLISION_CALENDAR,
        ERR_RDO_ERROR
    }
}
