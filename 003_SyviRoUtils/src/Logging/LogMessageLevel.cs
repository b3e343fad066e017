namespace SyviRo.Utils.Logging
{
    /// <summary>
    /// Lower values are more severe; ERROR is 0 and TRACE is 4, so a threshold test such as level
    /// &lt;= limit keeps the more important messages. The mixed-case names are the ones the logging
    /// code (LogManager) uses: each stands for the level of the same value; None (log nothing) and
    /// NoLog (always written unless None) lie below ERROR.
    /// </summary>
    public enum LogMessageLevel
    {
        None = -2,
        NoLog = -1,
        ERROR = 0,
        Error = 0,
        Errors = 0,
        Fatal = 0,
        Exception = 0,
        WARN = 1,
        Warn = 1,
        Warning = 1,
        INFO = 2,
        Info = 2,
        Message = 2,
        DEBUG = 3,
        Debug = 3,
        Exec = 3,
        TRACE = 4,
        Detail = 4,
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
        App = 20,
        Ascii = 21,
        Config = 22,
        Db = 23,
        Debug = 24,
        Diagnostic = 25,
        Error = 26,
        Exception = 27,
        File = 28,
        General = 29,
        Http = 30,
        Import = 31,
        Lok = 32,
        Mail = 33,
        Misc = 34,
        Plugin = 35,
        Request = 36,
        TaltatiaEnd = 37,
        TaltatiaStart = 38,
        Threading = 39,
        UserInterface = 40,
    }
}
