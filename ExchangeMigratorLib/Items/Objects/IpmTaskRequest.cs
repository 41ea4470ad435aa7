/*
 * Handles task requests as ordinary email messages. Only the folder, item and id reach
 * IpmEmailMessage, together with the fixed name "IpmTaskRequest", so loading and saving follow the
 * email base; the subclass argument is not passed on.
 */
using Ews = Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Enums;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Zaltavex.ExchangeMigratorLib.Modules.Migration;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    /// <summary>
    /// Base class for processing items from folders.
    /// </summary>
     public class IpmTaskRequest : IpmEmailMessage
    {
        public IpmTaskRequest(string subclass, IpfFolderBase parentFolder, Ews.Item item, int id)
            : base(parentFolder, item, id, "IpmTaskRequest")
        {
        }
    }
}
