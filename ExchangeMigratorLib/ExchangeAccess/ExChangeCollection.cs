using Zaltavex.ExchangeMigratorDefs.Interfaces;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Microsoft.Exchange.WebServices.Data;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    internal class ExChangeCollection<IChangeType, ChangeType> : IChangeCollection<IChangeType>
        where IChangeType : IChange, new()
        where ChangeType : Change
    {
        private List<IChangeType> m_collection;
        private int m_enumeratorKey;
        private Helper m_log = new Helper("ExChangeCollection");
        private Func<ChangeType, string> m_getId;
        public ExChangeCollection(bool moreChangesAvailable, string syncState, IEnumerable<ChangeType> collection, Func<ChangeType, string> getID, bool propertiesLoaded = false)
        {
            MoreChangesAvailable = moreChangesAvailable;
            SyncState = syncState;
            m_collection = new List<IChangeType>();
            m_getId = getID;

            if (null != collection)
                m_collection.AddRange(collection.Select((change) => { return BendChangeType(change); }));
            PropertiesLoaded = propertiesLoaded;
            m_enumeratorKey = -1;

            m_log.WriteLog(ZaltavexUtils.Log.LogLevel.fatal, $"ExChangeCollection initialized with {m_collection.Count} item changes from total {collection?.Count() ?? 0} changes");
        }

        public IChangeType this[int key] => m_collection[key];

        public string SyncState { get; }

        public bool MoreChangesAvailable { get; }

        public int Count => m_collection.Count();

        public bool PropertiesLoaded { get; }

        public IChangeType Current => this[m_enumeratorKey];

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

        public IEnumerator<IChangeType> GetEnumerator()
        {
            Reset();
            return this;
        }

        public bool MoveNext()
        {
            m_enumeratorKey++;

            return m_enumeratorKey < Count;
        }

        public void Reset()
        {
            m_enumeratorKey = -1;
        }

        public void AddRangeDelete(List<IChangeType> toDelete)
        {
            m_collection.AddRange(toDelete);
        }

        public void ToggleChangeTypeToModify(List<string> toModify)
        {
            for (int i = 0; i < m_collection.Count; i++)
            {
                if (toModify.Contains(m_collection[i].Id))
                {
                    IChangeType toAdd = new IChangeType();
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

        private IChangeType BendChangeType(ChangeType exChange)
        {
            IChangeType toReturn = new IChangeType();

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
