// Stand-in for the missing ProductUtils helper: own code written from the callers in this repository; not the vendor's code.
namespace Zaltavex.ExchangeMigratorDefs.Utils
{
    public static class ProductUtils
    {
        /// <summary>
        /// The product's name as it signs what it writes (vCalendar PRODID, document revision author).
        /// </summary>
        public static string GetProductName()
        {
            return "Exchange Migrator";
        }
    }
}
