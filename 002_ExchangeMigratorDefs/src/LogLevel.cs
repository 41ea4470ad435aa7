namespace Zaltavex.ExchangeMigratorLib.Enums
{
    public enum LogLevel
    {
        DebugPriority,
        LowPriority,
        NormalPriority,
        HighPriority,
        Error
    }
}
