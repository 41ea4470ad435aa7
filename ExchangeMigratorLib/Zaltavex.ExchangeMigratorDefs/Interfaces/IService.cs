/*
 * Declares what the migrator needs from a source connection: impersonating a user given by an EWS
 * ConnectingIdType, binding folders by id or well-known name, syncing the folder tree and a
 * folder's items from a sync-state string, and expanding public folders, mailing lists and groups.
 * It also reads vCards, GAL members and categories, and instances are disposable.
 */
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;

namespace Zaltavex.ExchangeMigratorDefs.Interfaces
{
    /// <summary>A source mail server connection (ExService over EWS, ImapService over IMAP).</summary>
    public interface IService : IDisposable
    {
        void Impersonate(ConnectingIdType idType, string id);
        IFolder Bind(string folderId);
        IFolder Bind(WellKnownFolderName folderName);
        IFolder BindNoLog(WellKnownFolderName folderName);
        string GetFolderId(WellKnownFolderName folderName);
        IChangeCollection<IFolderChange> SyncFolderHierarchy(string masterObject, string syncState);
        IChangeCollection<IItemChange> SyncFolderItems(IFolder folder, string syncState);
        void ExpandPublicFolders(out string message);
        List<string> ExpandMailingList(string sourceAddress);
        List<string> ExpandGroup(string sourceSid);
        string GetUserVCard(string userDomainName, string companyContactId, string userId);
        HashSet<string> GetGalMembers(string domainName);
        List<Category> GetCategories();
    }
}
