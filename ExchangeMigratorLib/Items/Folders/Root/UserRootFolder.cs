using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Root.Base;
using Zaltavex.ExchangeMigratorLib.MasterObjects.Base;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders.Root
{
	/// <summary>
	/// Mailbox root
	/// </summary>
	public class UserRootFolder : RootFolderBase
	{
		/// <summary>
		/// Konstruktor
		/// </summary>
		/// <param name="parentObject">Master Object</param>
		/// <param name="parent">Migrator providing the source Exchange service</param>
		public UserRootFolder(MasterObjectBase parentObject, IMigrator parent) :
			base(parentObject, parent.Service.GetFolderId(WellKnownFolderName.MsgFolderRoot), parent)
		{
		}
	}
}
