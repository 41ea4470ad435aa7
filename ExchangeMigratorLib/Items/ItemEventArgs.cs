namespace Zaltavex.ExchangeMigratorLib.Items
{
    using System;

    using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;

    /// <summary>
    /// Container EventArgs that can carry item objects
    /// </summary>
    public class ItemEventArgs : EventArgs
    {
        /// <summary>
        /// Object carried by this event. This property can be set to null.
        /// When this object is set, then migrator provider will call SaveItem method
        /// and will save carried object immediately.
        /// </summary>
        public IpmItemBase CarriedObject { get; set; }

        /// <summary>
        /// CarriedObject stays null, so by default nothing is saved immediately.
        /// </summary>
        public ItemEventArgs()
        {
        }
    }

}
