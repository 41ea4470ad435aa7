/*
 * Defines the folder and item classes used in RCP folder descriptions and converts between these
 * enum values and one-letter type codes in both directions. The two switches are meant to be
 * inverses: every char produced by ConvertFolderClassToTypeChar is mapped back to the same member
 * by ConvertFolderTypeCharToClass. Six members have no letter, so they throw in the first
 * converter and can never be produced by the second. These are EventClassMail, UnionClass,
 * UploadFolderClass, FileClassLink, MailClassLink and WebMeetingClassLink.
 */
using System;

namespace Zaltavex.ExchangeMigratorLib.ZaltaVex
{
    public class ZaltaVexClassTypes
    {
        //RCP folder XML <CLASS>?</CLASS>
        public enum FolderClass
        {
            /// <summary>
            /// Values count up from 0 in declaration order, so MailFolderClass is 13. Inserting or
            /// reordering members shifts every later value.
            /// </summary>
            ContactClassContact = 0,
            ContactClassList,
            EventClassEvent,
            EventClassOccurrence,
            EventClassTask,
            EventClassNote,
            EventClassJournal,
            EventClassFile,
            EventClassMail,
            EventClassGroupChat,
            EventClassGroupChatRoom,
            EventClassHoliday,
            UnionClass,
            MailFolderClass,
            SpamFolderClass,
            SharedFolderClass,
            PublicFolderClass,
            PlaceHolderFolderClass,
            ResourceFolderClass,
            PersonalFolderClass,
            UploadFolderClass,
            EventClassLink,
            FileClassLink,
            MailClassLink,
            WebMeetingClassLink,
            AccountClassLink

        };


        /// <summary>
        /// Several letters are not the member's initial, for example 'A' for spam, 'U' for personal
        /// and 'Q' for event links. Any change here must be mirrored in
        /// ConvertFolderTypeCharToClass to keep the round trip intact.
        /// </summary>
        public static char ConvertFolderClassToTypeChar(FolderClass folderClass)
        {
            switch (folderClass)
            {
                case FolderClass.ContactClassContact: return 'C';
                case FolderClass.ContactClassList: return 'L';
                case FolderClass.EventClassEvent: return 'E';
                case FolderClass.EventClassOccurrence: return 'O';
                case FolderClass.EventClassTask: return 'T';
                case FolderClass.EventClassNote: return 'N';
                case FolderClass.EventClassJournal: return 'J';
                case FolderClass.EventClassFile: return 'F';
                case FolderClass.EventClassGroupChat: return 'I';
                case FolderClass.EventClassGroupChatRoom: return 'Y';
                case FolderClass.EventClassHoliday: return 'H';
                case FolderClass.MailFolderClass: return 'M';
                case FolderClass.SpamFolderClass: return 'A';
                case FolderClass.SharedFolderClass: return 'S';
                case FolderClass.PublicFolderClass: return 'P';
                case FolderClass.PlaceHolderFolderClass: return 'X';
                case FolderClass.ResourceFolderClass: return 'R';
                case FolderClass.PersonalFolderClass: return 'U';
                case FolderClass.EventClassLink: return 'Q';
                case FolderClass.AccountClassLink: return 'W';
                // Reached for the six members without a letter and for any integer cast to
                // FolderClass outside the declared range.
                default: throw new NotImplementedException($"Unknown folderClass = {folderClass}");
            }
        }

        /// <summary>
        /// Matching is case-sensitive, so a lowercase letter such as 'm' falls through to the
        /// exception rather than mapping to MailFolderClass.
        /// </summary>
        public static FolderClass ConvertFolderTypeCharToClass(char typeChar)
        {
            switch (typeChar)
            {
                case 'C': return FolderClass.ContactClassContact;
                case 'L': return FolderClass.ContactClassList;
                case 'E': return FolderClass.EventClassEvent;
                case 'O': return FolderClass.EventClassOccurrence;
                case 'T': return FolderClass.EventClassTask;
                case 'N': return FolderClass.EventClassNote;
                case 'J': return FolderClass.EventClassJournal;
                case 'F': return FolderClass.EventClassFile;
                case 'I': return FolderClass.EventClassGroupChat;
                case 'Y': return FolderClass.EventClassGroupChatRoom;
                case 'H': return FolderClass.EventClassHoliday;
                case 'M': return FolderClass.MailFolderClass;
                case 'A': return FolderClass.SpamFolderClass;
                case 'S': return FolderClass.SharedFolderClass;
                case 'P': return FolderClass.PublicFolderClass;
                case 'X': return FolderClass.PlaceHolderFolderClass;
                case 'R': return FolderClass.ResourceFolderClass;
                case 'U': return FolderClass.PersonalFolderClass;
                case 'Q': return FolderClass.EventClassLink;
                case 'W': return FolderClass.AccountClassLink;
                // Any char that is not one of the 20 letters above throws.
                default: throw new NotImplementedException($"Unknown folderType char='{typeChar}'");
            }
        }
    }

}
