/*
 * Saves an EWS post item as a message file whose name combines the item's creation time with an
 * IMAP-style flag mask. Load wraps a PostItem in a PostItemWrapper and optionally loads it.
 * SaveItem then writes the wrapper's MIME bytes into a directory built from the target path and
 * the parent folder's encoded name, and stamps the file with the creation time. Without a
 * PostItemWrapper, SaveItem only returns false and GetFileName fails. The save result is also kept
 * in m_canBeDeleted, while DeleteItem always returns false.
 */
using Ews = Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorLib.Interfaces;
using Zaltavex.ExchangeMigratorLib.Items.Folders.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Base;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using System;
using System.IO;
using Zaltavex.ExchangeMigratorLib.Versit;
using Zaltavex.ExchangeMigratorLib.Enums;
using Zaltavex.ExchangeMigratorLib.Migrations.Base;
using Zaltavex.ExchangeMigratorLib.Exceptions;
using Zaltavex.ExchangeMigratorLib.Modules.Migration;
using Zaltavex.ExchangeMigratorDefs.Utils;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects
{
    /// <summary>
    /// Base class for processing items from folders.
    /// </summary>
    public class IpmPost : IpmItemBase, IStoreableObject
    {
        #region Constructors

        public IpmPost(IpfFolderBase parentFolder, Ews.Item item, int id)
            : base(parentFolder, item, id, "IpmPost")
        {
            // The extension set here is the one GetFileName appends to every saved file.
            this.m_extension = "imap"; 
        }
        #endregion

        #region Properties
        #endregion

        public override string GetFileName(DateTime date)
        {
            // The name is the creation time as 18 digits (year down to ten-thousandths of a
            // second), a dash, eight hex flag digits and the extension. For example, a read draft
            // gives flags 00000012 and a name ending "-00000012.imap".
            return String.Format("{0:yyyyMMddHHmmssffff}-{1}.{2}", date, GetFlagsInHex(CreateEmailFlags()), m_extension);
        }

        /// <summary>
        /// Loads selected values from Ews object.
        /// </summary>
        public override void Load(bool load)
        {
            Ews.PostItem postItem;
            // Items that are not a PostItem leave m_itemWrapper as it was, so SaveItem will not
            // find a new wrapper for them.
            if ((postItem = m_item as Ews.PostItem) != null)
            {
                m_itemWrapper = new PostItemWrapper(postItem);
                // The load argument decides whether the wrapper fetches its values now or is only
                // created.
                if (load)
                    m_itemWrapper.Load();
            }
        }

       

        /// <summary>
        /// Converts email flags to hexa.
        /// </summary>
        /// <param name="flags">Email flags.</param>
        /// <returns>Hexa representation of flags.</returns>
        public string GetFlagsInHex(EmailFlags flags)
        {
            // Each listed flag adds its own distinct power-of-two bit, so the sum equals a bitwise
            // OR of the mapped bits, and enum flags not tested below add nothing. For example,
            // cIMAPSeen with cIMAPForwarded gives 0x02 + 0x80 = 0x82.
            int hexaValue = 0;

            // Each test needs every bit of the enum value to be set, so a flag whose value spans
            // several bits counts only when all of them are present.
            if ((flags & EmailFlags.cIMAPAnswered) == EmailFlags.cIMAPAnswered)
            {
                hexaValue += 0x04;
            }

            if ((flags & EmailFlags.cIMAPDeleted) == EmailFlags.cIMAPDeleted)
            {
                hexaValue += 0x20;
            }

            if ((flags & EmailFlags.cIMAPDraft) == EmailFlags.cIMAPDraft)
            {
                hexaValue += 0x10;
            }

            if ((flags & EmailFlags.cIMAPFlagged) == EmailFlags.cIMAPFlagged)
            {
                hexaValue += 0x08;
            }

            if ((flags & EmailFlags.cIMAPForwarded) == EmailFlags.cIMAPForwarded)
            {
                hexaValue += 0x80;
            }

            if ((flags & EmailFlags.cIMAPJunk) == EmailFlags.cIMAPJunk)
            {
                hexaValue += 0X400;
            }

            if ((flags & EmailFlags.cIMAPLabel1) == EmailFlags.cIMAPLabel1)
            {
                hexaValue += 0x2000;
            }

            if ((flags & EmailFlags.cIMAPLabel2) == EmailFlags.cIMAPLabel2)
            {
                hexaValue += 0x4000;
            }

            if ((flags & EmailFlags.cIMAPLabel3) == EmailFlags.cIMAPLabel3)
            {
                hexaValue += 0x8000;
            }

            if ((flags & EmailFlags.cIMAPLabel4) == EmailFlags.cIMAPLabel4)
            {
                hexaValue += 0x10000;
            }

            if ((flags & EmailFlags.cIMAPLabel5) == EmailFlags.cIMAPLabel5)
            {
                hexaValue += 0x20000;
            }

            if ((flags & EmailFlags.cIMAPLabel6) == EmailFlags.cIMAPLabel6)
            {
                hexaValue += 0x40000;
            }

            if ((flags & EmailFlags.cIMAPMDNRequired) == EmailFlags.cIMAPMDNRequired)
            {
                hexaValue += 0x800;
            }

            if ((flags & EmailFlags.cIMAPMDNSent) == EmailFlags.cIMAPMDNSent)
            {
                hexaValue += 0x40;
            }

            if ((flags & EmailFlags.cIMAPNonJunk) == EmailFlags.cIMAPNonJunk)
            {
                hexaValue += 0x200;
            }

            if ((flags & EmailFlags.cIMAPRecent) == EmailFlags.cIMAPRecent)
            {
                hexaValue += 0x01;
            }

            if ((flags & EmailFlags.cIMAPRedirected) == EmailFlags.cIMAPRedirected)
            {
                hexaValue += 0x1000;
            }

            if ((flags & EmailFlags.cIMAPReserved_) == EmailFlags.cIMAPReserved_)
            {
                hexaValue += 0x0100;
            }

            if ((flags & EmailFlags.cIMAPSeen) == EmailFlags.cIMAPSeen)
            {
                hexaValue += 0x02;
            }

            // "X8" gives eight uppercase hex digits padded with leading zeros. With all nineteen
            // bits set the sum is 0x7FFFF, which prints as 0007FFFF, so the result always fits in
            // eight digits.
            return hexaValue.ToString("X8");
        }

        /// <summary>
        /// Only the draft, read and resend properties of the wrapper are mapped, to Draft, Seen and
        /// Forwarded, so every other flag stays clear. For example, an item that is read and resent
        /// yields Seen|Forwarded, which prints as "00000082".
        /// </summary>
        EmailFlags CreateEmailFlags()
        {
            // This is a direct cast. It throws InvalidCastException for another wrapper type, and
            // the property reads below fail when the wrapper is null, so it needs a prior Load
            // that saw a PostItem.
            PostItemWrapper postItemWrapper = (PostItemWrapper)m_itemWrapper;
            // Starting from zero means an item with none of the three properties set maps to
            // "00000000".
            EmailFlags mailFlags = 0;

            if (postItemWrapper.IsDraft)
            {
                mailFlags |= EmailFlags.cIMAPDraft;
            }

            if (postItemWrapper.IsRead)
            {
                mailFlags |= EmailFlags.cIMAPSeen;
            }

            if (postItemWrapper.IsResend)
            {
                mailFlags |= EmailFlags.cIMAPForwarded;
            }

            return mailFlags;
        }

        /// <summary>
        /// Saves the MIME content of the item as a message file.
        /// </summary>
        /// <param name="path">Target path.</param>
        /// <param name="context">Migration context with singletons.</param>
        /// <returns>True, if &apos;item&apos; was successfully saved.</returns>
        public override bool SaveItem( string path, MigrationContext context)
        {
            bool status = false;
            // The context is stored before any check, so it is set even when the save is refused.
            this.SetMigrationContext(context);
            // Without a parent folder there is no folder name to build the target directory from,
            // so the save is logged as an error and refused.
            if (ParentFolder != null)
            {
                PostItemWrapper postItemWrapper;
                // When the item was not loaded or is not a post, nothing is logged and status
                // stays false.
                if ((postItemWrapper = m_itemWrapper as PostItemWrapper) != null)
                {
                    m_log.WriteDebugLog(String.Format("Saving message {0}", GetFileName(postItemWrapper.DateTimeCreated.Value)));
                    // The directory is the target path followed by the parent folder's UTF-encoded
                    // full name and a trailing separator, and the file name is appended to it.
                    String pathAndFolder = String.Format("{0}\\{1}\\", path, ParentFolder.GetUtfEncodedFolderFullName());
                    String fileFullName = String.Format("{0}\\{1}", pathAndFolder, GetFileName(postItemWrapper.DateTimeCreated.Value));

                    if (!String.IsNullOrEmpty(fileFullName))
                    {
                        // Every failure inside this block is logged and swallowed, so callers
                        // learn of it only through the false result.
                        try
                        {
                            // A file and its directory are created only when MIME content exists,
                            // so an empty item leaves nothing on disk.
                            if (postItemWrapper.MimeContent != null)
                            {
                                // CreateDirectory creates every missing level and does nothing for
                                // levels that already exist.
                                System.IO.Directory.CreateDirectory(pathAndFolder);
                                // File.Create overwrites a file with the same name, as happens
                                // when two items in one folder share creation time and flags.
                                using (FileStream fileStream = System.IO.File.Create(fileFullName))
                                {
                                    byte[] content = postItemWrapper.MimeContent.Content;
                                    fileStream.Write(content, 0, content.Length);
                                    // The stream is closed before the timestamps are set, so a
                                    // final flush cannot change the last write time applied below.
                                    fileStream.Close();
                                }
                                //set times
                                System.IO.File.SetCreationTime(fileFullName, (DateTime)(postItemWrapper.DateTimeCreated));
                                System.IO.File.SetLastAccessTime(fileFullName, (DateTime)(postItemWrapper.DateTimeCreated));
                                System.IO.File.SetLastWriteTime(fileFullName, (DateTime)(postItemWrapper.DateTimeCreated));
                                // Status becomes true only after the content and all three times
                                // are written; an exception in any of these steps leaves it false.
                                status = true;
                            }
                            else
                            {
                                m_log.WriteLog(LogLevel.Error, String.Format("Empty content of the message"));
                            }
                        }
                        catch (IOException e)
                        {
                            m_log.WriteLog(LogLevel.Error, String.Format("Unable to save message: {0}", e.Message));
                        }
                        catch (UnauthorizedAccessException e_Unauthorized)
                        {
                            m_log.WriteLog(LogLevel.Error, String.Format("Unable to save message, because of unauthorized access: {0}", e_Unauthorized.Message));
                        }
                        catch (NotSupportedException e_NotSupported)
                        {
                            m_log.WriteLog(LogLevel.Error, String.Format("Unable to save message, because target OS does not support it: {0}", e_NotSupported.Message));
                        }
                        catch (Exception e_General)
                        {
                            m_log.WriteLog(LogLevel.Error, String.Format("Unable to save message for general reasons: {0}", e_General.Message));
                        }
                    }
                }
            }
            else
            {
                m_log.WriteLog(LogLevel.Error, String.Format("Unable to save message, because it has no parent folder"));
            }
            // The result is also recorded in m_canBeDeleted, so only a successfully saved item is
            // marked as deletable.
            return (m_canBeDeleted = status);
        }

        /// <summary>
        /// Post items are never deleted here, whatever m_canBeDeleted holds.
        /// </summary>
        public override bool DeleteItem()
        {
            return false;
        }
    }
}
