/*
 * Wraps an Exchange post item, adding the posted time, sender, read flag and submitted flag to the
 * properties the base wrapper loads. It exposes the first three with fallbacks when Exchange did
 * not supply them.
 */
using System;
using Microsoft.Exchange.WebServices.Data;
using Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers.Base;

namespace Zaltavex.ExchangeMigratorLib.Items.Objects.Wrappers
{
    public class PostItemWrapper : ItemWrapper
    {
        private PostItem m_postItem = null;

        public DateTime? PostedTime
        {
            get
            {
                // EWS throws ServiceObjectPropertyException for a property that was not loaded, so
                // the getter answers null instead.
                try
                {
                    return m_postItem.PostedTime;
                }
                catch (ServiceObjectPropertyException)
                {
                    //Property was not set on current PostItem.
                    return null;
                }
            }
        }

        public EmailAddress Sender
        {
            get
            {
                try
                {
                    return m_postItem.Sender;
                }
                catch (ServiceObjectPropertyException)
                {
                    //Property was not set on current PostItem.
                    return null;
                }
            }
        }

        public bool IsRead
        {
            get
            {
                try
                {
                    return m_postItem.IsRead;
                }
                catch (ServiceObjectPropertyException)
                {
                    // False also stands for unknown, so an unloaded item reads as unread.
                    return false;
                }
            }
        }        

        public PostItemWrapper(Item item)
            : base(item, LoadAttachments.MimeContent, "PostItemWrapper")
        {
            // Throws InvalidCastException when the item is not a PostItem; the extra properties
            // are added before any Load call uses the set.
            m_postItem = (PostItem)item;
            AddProperties();
        }

        public override void Load()
        {
            try
            {
                // Loads through the PostItem reference; errors are logged and leave m_isLoaded
                // false.
                m_postItem.Load(m_propSetToLoad);
                m_isLoaded = true;
            }
            catch (Exception ex)
            {
                m_log.WriteLog(Enums.LogLevel.Error, ex.Message);
                m_isLoaded = false;
            }
        }

        private void AddProperties()
        {
            m_propSetToLoad.Add(PostItemSchema.PostedTime);
            m_propSetToLoad.Add(PostItemSchema.Sender);
            m_propSetToLoad.Add(PostItemSchema.IsRead);
            m_propSetToLoad.Add(PostItemSchema.IsSubmitted);
        }
    }
}
