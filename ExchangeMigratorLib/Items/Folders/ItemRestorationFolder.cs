using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;

namespace Zaltavex.ExchangeMigratorLib.Items.Folders
{
	/// <summary>
	/// Use for groupware items found inside deleted items; such items will get
	/// restored into their normal destination folders (calendar, contacts,...)
	/// </summary>
	public class ItemRestorationFolder : IpfGroupwareFolder
	{
		public ItemRestorationFolder(IpfFolderBase folder) : base(folder)
		{
			// Assigned after the base constructor has run, so this value replaces any folder type
			// the base set.
			FolderType = ZaltaVexFolderType.RemovedFolder;
		}
	}
}
