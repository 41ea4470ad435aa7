/*
 * Converts Exchange sync change records into TChange objects and serves them both as an indexable
 * list and as its own enumerator. The constructor keeps the sync state and the more-changes flag,
 * then maps each Create, Update or Delete change through ConvertChangeType. GetEnumerator resets
 * one shared cursor and returns the collection itself, so two enumerations running at once move
 * the same position. After construction, callers can append delete entries and turn chosen entries
 * into updates.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    /// <summary>
    /// TChange needs a parameterless constructor because ConvertChangeType and
    /// ToggleChangeTypeToModify create fresh instances with new.
    /// </summary>
    internal class ExChangeCollection<TChange, TExchangeChange> : IChangeCollection<TChange>
        where TChange : IChange, new()
        where TExchangeChange : Change
    {
        private List<TChange> m_collection;
        /// <summary>
        /// Cursor index for the self-enumerator; -1 means before the first element.
        /// </summary>
        private int m_enumeratorKey;
        private Helper m_log = new Helper("ExChangeCollection");
        /// <summary>
        /// Delete changes are initialized from an id alone, and this delegate extracts that id from
        /// the Exchange change.
        /// </summary>
        private Func<TExchangeChange, string> m_getId;
        public ExChangeCollection(bool moreChangesAvailable, string syncState, IEnumerable<TExchangeChange> collection, Func<TExchangeChange, string> getID, bool propertiesLoaded = false)
        {
            MoreChangesAvailable = moreChangesAvailable;
            SyncState = syncState;
            m_collection = new List<TChange>();
            m_getId = getID;

            if (null != collection)
                m_collection.AddRange(collection.Select((change) => { return ConvertChangeType(change); }));
            PropertiesLoaded = propertiesLoaded;
            m_enumeratorKey = -1;

            // Each source change yields one converted entry, so at this point both counts in the
            // message are equal.
            m_log.WriteLog(ZaltavexUtils.Log.LogLevel.fatal, $"ExChangeCollection initialized with {m_collection.Count} item changes from total {collection?.Count() ?? 0} changes");
        }

        public TChange this[int key] => m_collection[key];

        public string SyncState { get; }

        public bool MoreChangesAvailable { get; }

        public int Count => m_collection.Count();

        public bool PropertiesLoaded { get; }

        /// <summary>
        /// Reading Current before the first MoveNext, or after MoveNext returned false, indexes out
        /// of range and throws from the List indexer.
        /// </summary>
        public TChange Current => this[m_enumeratorKey];

        object IEnumerator.Current
        {
            get
            {
                return Current;
            }
        }

        public void Dispose()
        {
            // no-op
        }

        /// <summary>
        /// Returns this after a reset, so each foreach restarts from the beginning, and nested
        /// loops over the same instance interfere with each other.
        /// </summary>
        public IEnumerator<TChange> GetEnumerator()
        {
            Reset();
            return this;
        }

        /// <summary>
        /// With Count 2, successive calls move the key to 0, 1 and 2 and return true, true and
        /// false.
        /// </summary>
        public bool MoveNext()
        {
            m_enumeratorKey++;

            return m_enumeratorKey < Count;
        }

        public void Reset()
        {
            m_enumeratorKey = -1;
        }

        public void AddRangeDelete(List<TChange> toDelete)
        {
            m_collection.AddRange(toDelete);
        }

        /// <summary>
        /// Each entry whose Id is in toModify is replaced in place by a new TChange built with
        /// InitUpdate from the old entry, and order is kept; List.Contains makes the cost about
        /// entries times ids.
        /// </summary>
        public void ToggleChangeTypeToModify(List<string> toModify)
        {
            for (int i = 0; i < m_collection.Count; i++)
            {
                if (toModify.Contains(m_collection[i].Id))
                {
                    TChange toAdd = new TChange();
                    toAdd.InitUpdate(m_collection[i]);
                    m_collection[i] = toAdd;
                }
            }
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            Reset();
            return this;
        }

        private TChange ConvertChangeType(TExchangeChange exChange)
        {
            TChange toReturn = new TChange();

            // A change type other than these three leaves the new TChange uninitialized, but it is
            // still added to the collection.
            switch (exChange.ChangeType)
            {
                case Microsoft.Exchange.WebServices.Data.ChangeType.Create:
                    toReturn.InitCreate(exChange);
                    break;
                case Microsoft.Exchange.WebServices.Data.ChangeType.Update:
                    toReturn.InitUpdate(exChange);
                    break;
                case Microsoft.Exchange.WebServices.Data.ChangeType.Delete:
                    toReturn.InitDelete(m_getId(exChange));
                    break;
            }

            return toReturn;
        }
    }
}
