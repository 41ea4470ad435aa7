/*
 * Migrates contacts and carries their X.509 certificates along with them. Load picks the item
 * interface, and GetVersit reads a stored contact back as a vCard. SaveItem gives DoSaveItem a
 * callback that stores the vCard and keeps the returned oid in m_oid, the name contact.ics, and a
 * certificate step. That step converts each certificate to PEM and uploads them all as one block
 * for that oid. Each certificate gets its own statistics entry, so its size, errors and completion
 * are tracked apart from the contact.
 */
using System;
using System.Collections;
using System.Text;
using Zaltavex.ExchangeMigratorDefs.Enums;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorDefs.Items.Stats;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ExchangeMigratorLib.Certificates;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;
using Zaltavex.ZaltavexUtils.Log;
using Microsoft.Exchange.WebServices.Data;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    public class IpmContact : IpmGroupwareItemBase
    {
        /// <summary>
        /// Tag matched against each extended property; its value is expected to be an array of byte
        /// arrays, one per certificate.
        /// </summary>
        private const int PR_USER_X509_CERTIFICATE = 0x3A70;

        public IpmContact(IpfStoreableFolderBase parentFolder, IItem item, string oid)
            : base(parentFolder, item, oid, "IpmContact")
        {
        }

        /// <summary>
        /// Lazily yields each certificate as raw bytes. Only properties with the tag above and a
        /// byte[][] value count: that tag with any other value type is passed over, and a contact
        /// without it yields nothing.
        /// </summary>
        public IEnumerable GetCertificates(ContactWrapper contactWrapper)
        {
            foreach(ExtendedProperty exProperty in contactWrapper.ExtendedProperties)
            {
                if (exProperty.PropertyDefinition.Tag == PR_USER_X509_CERTIFICATE)
                {
                    if(exProperty.Value is byte[][])
                    {
                        byte[][] certificates = (byte[][])exProperty.Value;
                        foreach(byte[] certificate in certificates)
                        {
                            yield return certificate;
                        }
                    }
                }
            }
            yield break;
        }

        #region IpmItemBase members

        public override void Load(bool load)
        {
            // Both branches build a ContactWrapper. The branch only sets which interface DoLoad
            // works with: IOldContact when the item has it, otherwise IVersitItem.
            if (m_item is IOldContact)
            {
                DoLoad<IOldContact, ContactWrapper>(load, (item) => new ContactWrapper(item));
            }
            else
            {
                DoLoad<IVersitItem, ContactWrapper>(load, (item) => new ContactWrapper(item));
            }
        }

        #endregion

        #region IpmGroupwareItemBase members

        public override string GetVersit()
        {
            return DoGetVersit((iwGroupware, gid, oid) 
                => iwGroupware.GetVCardVersit(gid, oid));
        }

        public override bool SaveItem(MigrationContext context)
        {
            return DoSaveItem<ContactWrapper>(context
                     , (groupwareCom, itemBody, fid) =>
                     {
                         // The last argument is true only when the item is not an IVersitItem. The
                         // returned oid replaces m_oid, which the certificate step later passes to
                         // AddCertificate.
                         m_oid = groupwareCom.AddVCard(fid, itemBody, m_oid
                             , !(m_item is IVersitItem));
                     }
                     , "contact.ics"
                     , (groupwareCom, wrapper, folder) =>
                     {
                         int cnt = 0;
                         StringBuilder sb = new StringBuilder();
                         foreach(byte[] certificate in GetCertificates(wrapper))
                         {
                             // Ids number from 1 per contact: an item with id A1 and two
                             // certificates gives A1/Cert-1 and A1/Cert-2. Each is registered and
                             // sized before parsing, so one that fails still appears in the
                             // statistics. cnt counts failures too, so the loop further down
                             // visits every id made here.
                             string certId = string.Format("{0}/Cert-{1}", m_item.Id, ++cnt);
                             Statistics.AddItem(MasterObjectStatistics, ParentFolder.Fid, certId, ChangeType.Create, certId, "CertificateAttachment");
                             Statistics.AddDataSize(MasterObjectStatistics, ParentFolder.Fid, certId, (ulong)certificate.Length);

                             Certificate crt = new Certificate(certificate);
                             try
                             {
                                 crt.Parse();
                                 string pem = crt.GetPemCertificate;
                                 // Each PEM block is followed by two line breaks. A certificate
                                 // that throws in Parse or GetPemCertificate is left out, and the
                                 // rest still go.
                                 sb.Append(pem);
                                 sb.AppendLine();
                                 sb.AppendLine();
                             }
                             catch (Exception exc)
                             {
                                 Statistics.SetItemStatus(MasterObjectStatistics, ParentFolder.Fid, certId, Statistics.StatusType.Error, exc.Message);
                                 m_log.WriteLog(LogLevel.ERROR, "Contact's certificate encountered an error: " + exc.Message);
                             }
                         }

                         string allCerts = sb.ToString();
                         // Nothing is uploaded when no certificate parsed, including when the
                         // contact has none.
                         if (!string.IsNullOrEmpty(allCerts))
                         {
                             if (!string.IsNullOrEmpty(groupwareCom.AddCertificate(folder.GwFid, m_oid, allCerts)))
                             {
                                 for (int i = 1; i <= cnt; i++)
                                 {
                                     string certId = string.Format("{0}/Cert-{1}", m_item.Id, i);
                                     // A null or empty result from AddCertificate leaves every
                                     // entry as it was. On success, only entries with an empty
                                     // status message become Done, so ones that got an error
                                     // message in the catch keep it.
                                     if (MasterObjectStatistics.FolderStats[ParentFolder.Fid].ItemStats[certId].StatusMsg.Length == 0)
                                     {
                                         MasterObjectStatistics.FolderStats[ParentFolder.Fid].ItemStats[certId].State = Statistics.MigrationState.Done;
                                     }
                                 }
                             }
                         }
                     }
                     );
        }
        #endregion
    }
}
