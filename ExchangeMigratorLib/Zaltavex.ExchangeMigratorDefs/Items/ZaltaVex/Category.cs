namespace Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex
{
    /// <summary>A category (tag) with its HTML colour, as read from the source and written into the target's tag colours.</summary>
    public class Category
    {
        private readonly string m_name;
        private readonly string m_htmlColor;

        /// <summary>
        /// htmlColor is stored as given; ToString relies on it already holding the #RRGGBB form.
        /// </summary>
        public Category(string name, string htmlColor)
        {
            m_name = name;
            m_htmlColor = htmlColor;
        }

        /// <summary>The form joined with ';' into the target's tag colour metadata: <c>name:#RRGGBB</c>.</summary>
        public override string ToString()
        {
            return m_name + ":" + m_htmlColor;
        }
    }
}
