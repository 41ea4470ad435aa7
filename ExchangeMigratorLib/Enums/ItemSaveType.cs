/*
 * Kinds of output an item can be saved as: vCard, vCalendar or file.
 */
namespace Zaltavex.ExchangeMigratorLib.Enums
{
	public enum ItemSaveType
	{
		VCard = 0,
		VCalendar = 1,
		File = 2
	}
}
