namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    public static class ProductUtils
    {
        /// <summary>
        /// The product's name as it signs what it writes (vCalendar PRODID, document revision author).
        /// </summary>
        public static string GetProductName()
        {
            // This text is written into output, so changing it changes every PRODID and revision
            // author written from then on.
            return "Exchange Migrator";
        }
    }
}
