/*
 * Wraps an Exchange sticky note and renders it as an Exchange ActiveSync Notes element or as vNote
 * text. Both renderings read their values through the base wrapper's properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base;
using Zaltavex.ExchangeMigratorLib.Eas;
using Zaltavex.ExchangeMigratorLib.Protocols;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Extensions
{
    public class StickyNoteWrapper : ItemWrapper
    {
        public StickyNoteWrapper(Item item)
            : base(item, LoadAttachments.None, "StickyNoteWrapper")
        {
        }

        public override void Load()
        {
            try
            {
                // On failure the error is logged and m_isLoaded is set false instead of throwing.
                m_item.Load(m_propSetToLoad);
                m_isLoaded = true;
            }
            catch (Exception ex)
            {
                m_log.WriteLog(Enums.LogLevel.Error, ex.Message);
                m_isLoaded = false;
            }
        }

        public override string GetEas()
        {
            EasWriter easWriter = new EasWriter("Notes");
            // Everything below sits inside ApplicationData, which the final CloseElement closes;
            // the fields go in the order message class, body, categories, subject.
            easWriter.OpenElement("ApplicationData");

            easWriter.WriteStringValue("IPM.StickyNote", "MessageClass");

            easWriter.WriteBody(this.Body);

            // The Categories element is opened and closed even when the note has no categories.
            easWriter.OpenElement("Categories");
            foreach (string category in Categories)
            {
                easWriter.WriteStringValue(category, "Category");
            }
            easWriter.CloseElement();

            easWriter.WriteStringValue(this.Subject, "Subject");

            easWriter.CloseElement();
            return easWriter.ToString();
        }

        public override string GetVersit()
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("BEGIN:VNOTE");
            sb.AppendLine("VERSION:1.1");
            sb.AppendLine("PRODID:-//ZaltaVex//Exchange Migrator//EN");

            sb.AppendLine(String.Format("SUMMARY:{0}", this.Subject));

            sb.Append(GetVersitBody("DESCRIPTION"));
            // The CATEGORIES line is written even when the list is empty.
            sb.AppendLine(String.Format("CATEGORIES:{0}", ProtocolUtils.GetCommaList(new List<string>(this.Categories))));
            
            // CREATED, LAST-MODIFIED and DTSTAMP are each left out when their time is unknown;
            // DTSTAMP reuses the creation time, so it matches CREATED.
            if (this.DateTimeCreated.HasValue)
            {
                sb.AppendLine(String.Format("CREATED:{0}", ProtocolUtils.GetVersitDateZulu(this.DateTimeCreated.Value)));
            }
            if (this.LastModifiedTime.HasValue)
            {
                sb.AppendLine(String.Format("LAST-MODIFIED:{0}", ProtocolUtils.GetVersitDateZulu(this.LastModifiedTime.Value)));
            }
            if (this.DateTimeCreated.HasValue)
            {
                sb.AppendLine(String.Format("DTSTAMP:{0}", ProtocolUtils.GetVersitDateZulu(this.DateTimeCreated.Value)));
            }

            // The sensitivity value is converted by GetSensitivity and upper-cased for the CLASS
            // line.
            sb.AppendLine(String.Format("CLASS:{0}", ProtocolUtils.GetSensitivity(this.Sensitivity).ToString().ToUpper()));

            sb.AppendLine("END:VNOTE");
            return sb.ToString();
        }
    }
}
