namespace Zaltavex.ExchangeMigratorConsole.Tools
{
    /// <summary>
    /// Images of the program's windows. The console program has no window and ships no image, so there is nothing to load.
    /// </summary>
    public class ImageHelper
    {
        private ImageHelper()
        {
        }

        /// <summary>
        /// Created on first access through Nested, like the other singletons.
        /// </summary>
        public static ImageHelper Instance
        {
            get
            {
                return Nested.instance;
            }
        }

        /// <summary>
        /// Does nothing; calling it has no effect.
        /// </summary>
        public void Initialize()
        {
        }

        private class Nested
        {
            static Nested()
            {
            }

            internal static readonly ImageHelper instance = new ImageHelper();
        }
    }
}
