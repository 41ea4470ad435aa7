/*
 * Puts Exchange Web Services searches behind an interface whose parameters and results carry no
 * EWS types. ExchangeWebService casts the untyped folder id, view and filters back to their EWS
 * classes and runs the search on its ExchangeService. It then wraps every returned folder or item
 * in a ProxyFolder or ProxyItem and copies the next-page offset and more-available flag into a
 * SearchResult. The service is either built from connection settings at construction or handed in
 * ready-made.
 */
using System.Collections.Generic;
using Zaltavex.ExchangeMigratorLib.ExchangeAccess.ProxyObjects;
using Zaltavex.ExchangeMigratorLib.Services;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess.Services
{
    public abstract class ExchangeServiceProxy
    {
        public abstract SearchResult<ProxyFolder> FindFolders(object folderId, object view);
        public abstract SearchResult<ProxyItem> FindItems(object folderId, object view, object filters);
    }
    public class ExchangeWebService : ExchangeServiceProxy
    {
        private ExchangeService m_exchangeService = null;
        private string m_url = null;
        private string m_user = null;
        private string m_domain = null;
        private string m_password = null;
        private ExchangeVersion m_version;

        public ExchangeWebService(string url, string user, string domain, string password, ExchangeVersion version)
        {
            m_url = url;
            m_user = user;
            m_domain = domain;
            m_password = password;
            m_version = version;
            // The service is obtained once here and reused by every later search on this instance.
            m_exchangeService = ExchangeConnector.EstablishBinding(m_url, m_user, m_domain, m_password, m_version);
        }

        /// <summary>
        /// Wraps an existing service; the url, credential and version fields stay unset in this
        /// case.
        /// </summary>
        public ExchangeWebService(ExchangeService service)
        {
            m_exchangeService = service;
        }

        public override SearchResult<ProxyFolder> FindFolders(object folderId, object view)
        {
            // An id or view of another type makes these casts throw InvalidCastException, while a
            // null passes through the cast unchanged.
            FolderId extractedFolderId = (FolderId)folderId;
            FolderView extractedView = (FolderView)view;


            FindFoldersResults foundFoldersResults = m_exchangeService.FindFolders(extractedFolderId, extractedView);

            List<ProxyFolder> foundFolders = new List<ProxyFolder>();
            int nextPageOffset = 0;
            bool moreAvailable = false;

            // A null result gives an empty list with Offset 0 and MoreAvailable false.
            if (foundFoldersResults != null)
            {
                foreach (Folder folder in foundFoldersResults)
                {
                    foundFolders.Add(new ProxyFolder(folder));
                }
                // A missing next offset becomes 0, so whether another page exists is told by
                // MoreAvailable, not by Offset alone.
                nextPageOffset = foundFoldersResults.NextPageOffset.HasValue ? foundFoldersResults.NextPageOffset.Value : 0;
                moreAvailable = foundFoldersResults.MoreAvailable;
            }
            return new SearchResult<ProxyFolder>(foundFolders) { MoreAvailable = moreAvailable, Offset = nextPageOffset };
        }

        public override SearchResult<ProxyItem> FindItems(object folderId, object view, object filters)
        {
            FolderId extractedFolderId = (FolderId)folderId;
            ItemView extractedView = (ItemView)view;
            SearchFilter.SearchFilterCollection extractedFilters = (SearchFilter.SearchFilterCollection)filters;

            // EWS takes the filter collection before the view here, the reverse of this method's
            // parameter order.
            FindItemsResults<Item> results = m_exchangeService.FindItems(extractedFolderId, extractedFilters, extractedView);
            List<ProxyItem> foundItems = new List<ProxyItem>();
            int nextPageOffset = 0;
            bool moreAvailable = false;

            if (results != null)
            {
                foreach (Item item in results)
                {
                    foundItems.Add(new ProxyItem(item));
                }
                nextPageOffset = results.NextPageOffset.HasValue ? results.NextPageOffset.Value : 0;
                moreAvailable = results.MoreAvailable;
            }
            return new SearchResult<ProxyItem>(foundItems) { MoreAvailable = moreAvailable, Offset = nextPageOffset };
        }
    }
}
