/*
 * Marks a folder as one of ten special mailbox folders, or as not special.
 */
namespace Zaltavex.ExchangeMigratorLib.Enums
{
	public enum ZaltaVexFolderType
	{
		NotSpecial = 0,
		Inbox = 1,
		JunkEmail = 2,
		Trash = 3,
		Drafts = 4,
		Sent = 5,
		Calendar = 6,
		Contacts = 7,
		Journal = 8,
		Notes = 9,
		Outbox = 10,
	}
}
