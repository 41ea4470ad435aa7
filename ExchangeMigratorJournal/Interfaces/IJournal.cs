/*
 * Declares what a journal implementation must provide: adding and checking mailing lists, adding
 * users, adding and updating folders identified by user and folder id, reading a folder's date
 * stamp, setting a folder's date range, and recording items.
 */
using System;
using Zaltavex.ExchangeMigratorDefs;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorJournal.Interfaces {
    public interface IJournal {
        void AddMailingList(string name);

        bool MailingListExists(string name);

        void AddUser(string user);

        void AddFolder(string user, string fid, string name, int total, string currentDateBlock);

        void UpdateFolder(string user, string fid, int total);

        DateTime GetFolderDateStamp(string user, string fid);

        bool FolderExists(string user, string fid);

        bool UpdateMigratedInFolder(string user, string fid);

        void UpdateFolderDateBlock(string user, string fid, Tuple<DateTime, DateTime> date);

        void AddItem(string user, string fid, string uid);
    }
}
