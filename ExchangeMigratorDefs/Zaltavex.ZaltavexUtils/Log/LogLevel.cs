/*
 * Maps many spellings of log severity onto seven numeric levels, 0 through 6, so that every alias
 * compares as its shared level.
 */
namespace Zaltavex.ZaltavexUtils.Log
{
    /// <summary>
    /// Log levels, lowest first; every spelling the callers use stands at its level.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Each alias has the same value as its level, so ToString on a level may return any of its
        /// names, and parsing any listed spelling gives that level.
        /// </summary>
        Trace = 0, TRACE = Trace, trace = Trace, Verbose = Trace, VERBOSE = Trace, FULL_DEBUG = Trace,
        DebugPriority = 1, Debug = DebugPriority, DEBUG = DebugPriority, debug = DebugPriority, DETAIL = DebugPriority, DEV = DebugPriority,
        LowPriority = 2, Info = LowPriority, INFO = LowPriority, info = LowPriority, INFORMATION = LowPriority, Information = LowPriority, INFOMSG = LowPriority,
        NormalPriority = 3, Normal = NormalPriority, NORMAL = NormalPriority, Notice = NormalPriority,
        HighPriority = 4, Warning = HighPriority, WARNING = HighPriority, warning = HighPriority, Warn = HighPriority, WARN = HighPriority, IMPORTANT = HighPriority,
        Error = 5, ERROR = Error, error = Error,
        Fatal = 6, fatal = Fatal, Always = Fatal
    }
}
