namespace Zaltavex.ExchangeMigratorJournal.Core
{
    /// <summary>
    /// Keeps the record of what has been migrated
    /// </summary>
    public class JournalOperator
    {
        private JournalOperator()
        {
        }

        public static JournalOperator Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        public void Close()
        {
        }

        private class Nested
        {
            static Nested()
            {
            }

            internal static readonly JournalOperator instance = new JournalOperator();
        }
    }
}
