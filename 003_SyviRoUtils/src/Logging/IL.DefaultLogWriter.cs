namespace SyviRo.Utils.Logging
{
    /// <summary>
    /// Lower values are more severe; ERROR is 0 and TRACE is 4, so a threshold test such as level
    /// &lt;= limit keeps the more important messages.
    /// </summary>
    public enum LogMessageLevel
    {
        ERROR = 0,
        WARN = 1,
        INFO = 2,
        DEBUG = 3,
        TRACE = 4,
    }
    /// <summary>
    /// The numbers have gaps (6, 9, 13 and 16 are absent), so do not treat these values as a dense
    /// range.
    /// </summary>
    public enum LogMessageType
    {
        SqlCommand = 1,
        SqlQuery = 2,
        SqlSystemCommand = 3,
        SqlComment = 4,
        SqlEnd = 5,
        SqlDomain = 7,
        TaltatiaActionParam = 8,
        AppServer = 10,
        Presentation = 11,
        Communication = 12,
        DataWindow = 14,
        ServerCache = 15,
        Agent = 17,
        MenuTest = 18,
        WebServer = 19,
    }
}
