/*
 * Wraps an EWS ContactGroup as an IContactGroup, adding its members, last-modified time,
 * sensitivity and creation time on top of ExItem. When the service was requested at Exchange 2007
 * SP1, Members does not use the group's Members collection. It rebuilds the list from an extended
 * property that holds an array of binary entry ids, keeping only one-off entries as name and
 * address pairs. For every other requested version it returns the EWS collection directly.
 * Property reads go through ExItem.GetPropertyValue with a lambda, so each getter runs inside that
 * helper.
 */
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorLib.EntryIds;
using Zaltavex.ZaltavexUtils.Log;
using Microsoft.Exchange.WebServices.Data;
using System;

namespace Zaltavex.ExchangeMigratorLib.ExchangeAccess
{
    public class ExContactGroup : ExItem, IContactGroup
    {
        /// <summary>
        /// Same object as the one passed to the base constructor, kept with its ContactGroup type
        /// so Members can reach the group's Service, ExtendedProperties and Members.
        /// </summary>
        private ContactGroup m_contactGroup;

        public ExContactGroup(ContactGroup contactGroup)
          : base(contactGroup)
        {
            m_contactGroup = contactGroup;
        }

        public GroupMemberCollection Members
        {
            get
            {
                // Only an exact match on Exchange2007_SP1 takes the rebuild path; any other
                // requested version falls through to the EWS Members collection at the end.
                if (m_contactGroup.Service.RequestedServerVersion == ExchangeVersion.Exchange2007_SP1)
                {
                    m_log.WriteLog(LogLevel.DEBUG, "Exchange 2007 SP1");
                    GroupMemberCollection groupMemberCollection = new GroupMemberCollection();
                    // Only properties present in ExtendedProperties are seen; if none has id
                    // 32852, the collection stays empty and null is returned.
                    foreach (ExtendedProperty extendedProperty in m_contactGroup.ExtendedProperties)
                    {
                        m_log.WriteLog(LogLevel.DEBUG, string.Format("Property {0}", extendedProperty.PropertyDefinition.Id.Value));
                        if (extendedProperty.PropertyDefinition.Id.Value == 32852)
                        {
                            m_log.WriteLog(LogLevel.DEBUG, "Property is list of members");
                            // The value is cast to an array of byte arrays, one entry id per
                            // member; a property with this id holding another type throws
                            // InvalidCastException here.
                            byte[][] memberEntryIds = (byte[][])extendedProperty.Value;
                            m_log.WriteLog(LogLevel.DEBUG, string.Format("Number of members: {0}", memberEntryIds.Length));
                            foreach (byte[] entryIdBytes in memberEntryIds)
                            {
                                // EntryId.Create picks the concrete entry id type from the bytes.
                                // Only OneOffEntryId results, which carry a display name and
                                // address themselves, become members; any other kind is logged and
                                // dropped.
                                EntryId entryId = EntryId.Create(entryIdBytes);
                                if (entryId is OneOffEntryId)
                                {
                                    OneOffEntryId oneOffEntryId = (OneOffEntryId)entryId;
                                    m_log.WriteLog(LogLevel.INFOMSG, string.Format("Appending line: {0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8}", oneOffEntryId.DisplayName, oneOffEntryId.EmailAddress, oneOffEntryId.AddressType, oneOffEntryId.Format, oneOffEntryId.IsValid, oneOffEntryId.L, oneOffEntryId.M, oneOffEntryId.Mae, oneOffEntryId.U));
                                    groupMemberCollection.Add(new GroupMember(oneOffEntryId.DisplayName, oneOffEntryId.EmailAddress));
                                }
                                else
                                    m_log.WriteLog(LogLevel.DEBUG, "EntryId is of type " + entryId);
                            }
                        }
                    }
                    // An empty result is reported as null, not as an empty collection, so callers
                    // must check for null; e.g. a group whose two entries are both non-one-off
                    // returns null.
                    if (groupMemberCollection.Count == 0)
                        return null;
                    return groupMemberCollection;
                }
                m_log.WriteLog(LogLevel.DEBUG, "Exchange 2010 SP1/SP2");
                return m_contactGroup.Members;
            }
        }

        public DateTime? LastModifiedTime
        {
            get
            {
                // GetPropertyValue<DateTime> yields a non-nullable DateTime, so the value wrapped
                // here is never null even though the property type allows it.
                return new DateTime?(ExItem.GetPropertyValue<DateTime>(() => m_item.LastModifiedTime));
            }
        }

        public Sensitivity Sensitivity
        {
            get
            {
                return ExItem.GetPropertyValue<Sensitivity>(() => m_item.Sensitivity);
            }
        }

        // CREATED is written as UTC, so not in the user's time zone (ExItem.DateTimeCreated)
        DateTime? IItem.DateTimeCreated => GetPropertyValue(() => (DateTime?)m_item.DateTimeCreated);
    }
}
