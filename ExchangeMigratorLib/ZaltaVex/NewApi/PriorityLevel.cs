namespace Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi
{
    /// <summary>
    /// Priority
    /// </summary>
    public enum PriorityLevel : int
    {
        /// <summary>
        /// Highest priority
        /// </summary>
        Highest = 1,
        /// <summary>
        /// High priority = 2
        /// </summary>
        High = 2,
        /// <summary>
        /// Normal priority = 3
        /// </summary>
        Normal = 3,
        /// <summary>
        /// Low priority = 4
        /// </summary>
        Low = 4,
        /// <summary>
        /// Lowest priority = 5
        /// </summary>
        Lowest = 5,
    }
}
