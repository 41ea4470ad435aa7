using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    /// <summary>
    /// A calendar item, stored in the target as vCalendar text through the groupware API.
    /// </summary>
    public class IpmAppointment : IpmGroupwareItemBase
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="IpmAppointment"/> class.
        /// </summary>
        /// <param name="parentFolder">The parent folder.</param>
        /// <param name="item">The item.</param>
        /// <param name="oid">The oid.</param>
        public IpmAppointment(IpfStoreableFolderBase parentFolder, IItem item, string oid)
            : base(parentFolder, item, oid, "IpmAppointment")
        {
        }

        /// <summary>
        /// Loads the specified load - method to load item asynchronously. It allows UI to load items parallel.
        /// </summary>
        /// <param name="load">if set to <c>true</c> [load].</param>
        public override void Load(bool load)
        {
            // Only IVersitItem sources get a wrapper. Other items are logged here and later fail
            // in SaveItem as an invalid wrapper.
            DoLoad<IVersitItem, ItemWrapper>(load, (item) => new ItemWrapper(item, "AppointmentWrapper"));
        }

        /// <summary>
        /// Gets the versit.
        /// </summary>
        /// <returns></returns>
        public override string GetVersit()
        {
            // Reads the saved appointment back as vCalendar. The result is empty when the item was
            // not saved.
            return DoGetVersit((iwGroupware, gid, oid) => iwGroupware.GetVCalendarVersit(gid, oid));
        }

        /// <summary>
        /// Saves the item.
        /// </summary>
        /// <param name="context">The context.</param>
        /// <returns></returns>
        public override bool SaveItem(MigrationContext context)
        {
            // "appointment.ics" reaches only AlternativeSave, for folders that are not groupware
            // folders. No attachment step is passed.
            return DoSaveItem<ItemWrapper>(context, (ZaltaVexGroupware groupwareCom, string itemBody, string fid) =>
            {
                // The returned id replaces m_oid. DoSaveItem then treats an empty id or "0" as a
                // failed save.
                m_oid = groupwareCom.AddVCalendar(fid, itemBody, m_oid, false);
                return;
            }, "appointment.ics", null);
        }
    }
}
