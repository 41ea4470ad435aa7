/*
 * Specializes the folder migrator for a single user mailbox. CreateItem wraps the MigratedUser in
 * a User master object, and Migrate runs the base folder and item migration and then, for
 * Exchange, Office 365 or file sources, reads content filter rules, out-of-office settings and
 * signature from the source service into the MigratedUser. AfterMigration pushes that user data to
 * the target through the account object and the new API client, and can trigger an HTTP populate
 * call on the target server, waiting for it only a limited time.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Zaltavex.ExchangeMigratorDefs.Items;
using Zaltavex.ExchangeMigratorDefs.Items.Base;
using Zaltavex.ExchangeMigratorDefs.Items.ZaltaVex;
using Zaltavex.ExchangeMigratorDefs.Utils;
using Zaltavex.ExchangeMigratorLib.Com;
using Zaltavex.ExchangeMigratorLib.ExchangeAccess;
using Zaltavex.ExchangeMigratorLib.ZaltaVex.NewApi;
using Zaltavex.ExchangeMigratorLib.MasterObjects;
using Zaltavex.ExchangeMigratorLib.MigrationCore.Migrators.Base;
using Zaltavex.ExchangeMigratorDefs.Interfaces;
using Zaltavex.ExchangeMigratorJournal.Settings;
using Zaltavex.ZaltavexUtils.Log;

namespace Zaltavex.ExchangeMigratorLib.MigrationCore.Migrators
{
    public class UserMigration : FolderMigratorBase
    {
        private readonly MigratedUser m_migratedUser;
        private readonly ZaltaVexAccount m_zaltavexAccountCom;
        private readonly ZaltaVexClient m_newApiClient;

        public UserMigration(IService service, MigratedUser migratedUser, ZaltaVexAccount zaltavexAccountCom,
            ZaltaVexClient newApiClient) : base(service, migratedUser.SourceUsername)
        {
            m_migratedUser = migratedUser;
            m_zaltavexAccountCom = zaltavexAccountCom;
            m_newApiClient = newApiClient;
        }

        /// <summary>
        /// Also stores the object in m_migratedObject so the base-class members operate on this
        /// user.
        /// </summary>
        public override object CreateItem()
        {
            return m_migratedObject = new User(m_migratedUser, this, Service);
        }

        /// <summary>
        /// User settings are gathered only after base.Migrate returns, which also happens when it
        /// logged an error and returned early.
        /// </summary>
        public override void Migrate()
        {
            base.Migrate();

            if (MigratorSettings.Instance.MigrationSource != ExchangeMigratorDefs.Enums.MigrationSourceType.Exchange &&
                MigratorSettings.Instance.MigrationSource != ExchangeMigratorDefs.Enums.MigrationSourceType.Office365 &&
                MigratorSettings.Instance.MigrationSource != ExchangeMigratorDefs.Enums.MigrationSourceType.FromFile)
            {
                return;
            }

            ExService svcEws = (ExService)Service;

            if (svcEws != null)
            {
                m_migratedUser.ContentFilter = svcEws.GetContentFilterRules(m_migratedUser.FolderTypeMap);
                m_migratedUser.AutoResponder = svcEws.GetOoOf();
                m_migratedUser.Signature = svcEws.GetSignature();
            }
            else
            {
                m_log.WriteLog(LogLevel.Error, "Service is not ExService type, but it should be");
            }
        }

        /// <summary>
        /// The account update always runs, the content filter update needs the new API client, and
        /// populate runs only when enabled in settings; exceptions from the account or filter
        /// update are not caught here.
        /// </summary>
        public override void AfterMigration()
        {
            base.AfterMigration();

            m_zaltavexAccountCom.UpdateUserAccount(m_migratedUser);
            if (m_newApiClient != null)
            {
                m_newApiClient.UpdateContentFilter(m_migratedUser);
            }
            else
            {
                m_log.WriteLog(LogLevel.Error, $"Cannot update content filter for {m_migratedUser.SourceAddress}. New API client not initialized");
            }

            if (MigratorSettings.Instance.ZaltavexServerHttpPopulateEnable)
            {
                CallPopulate(m_migratedUser);
            }
        }

        /// <summary>
        /// Called by the base Migrate after the IMAP service is up; does nothing for a non-User
        /// master object or when no categories come back.
        /// </summary>
        protected override void UpdateCategories()
        {
            User user = m_migratedObject as User;
            if (null != user)
            {
                List<Category> categories = user.GetCategories();
                if (null != categories)
                {
                    m_migratedObject.TargetImapService.SetCategories(categories);
                }
            }
        }

        /// <summary>
        /// Sends one GET to the populate endpoint and waits at most 10 seconds (CancelAfter 10000
        /// ms); a timeout is logged as info because the server keeps working on it. Every exception
        /// is logged here and none is rethrown.
        /// </summary>
        private void CallPopulate(MigratedItem user)
        {
            CancellationTokenSource tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(10000);

            try
            {
                string tlsSubstring = "";
                string portSubstring = "";
                if (MigratorSettings.Instance.ZaltavexServerHttpUseTls)
                {
                    // When using TLS connection use the appropriate schema.
                    tlsSubstring = "s";

                    // Add port substring if the port is not the default port.
                    if (MigratorSettings.Instance.ZaltavexServerHttpPopulatePort != 443)
                    {
                        portSubstring = $":{MigratorSettings.Instance.ZaltavexServerHttpPopulatePort}";
                    }
                }
                else
                {
                    // Add port substring if the port is not the default port.
                    if (MigratorSettings.Instance.ZaltavexServerHttpPopulatePort != 80)
                    {
                        portSubstring = $":{MigratorSettings.Instance.ZaltavexServerHttpPopulatePort}";
                    }
                }

                // The target address and the secret are URL-encoded as query values, the secret
                // being sent as the impersonate parameter.
                string url = "http" + tlsSubstring + "://" + MigratorSettings.Instance.ZaltavexServerPopulateLocation +
                             portSubstring +
                             "/webmail/server/populate.php?account=" + WebUtility.UrlEncode(user.TargetAddress) +
                             "&impersonate=" + WebUtility.UrlEncode(MigratorSettings.Instance.ZaltavexServerHttpPopulateSecret);

                HttpClient httpClient = new HttpClient();
                Task<HttpResponseMessage> responseTask = httpClient.GetAsync(url, tokenSource.Token);
                // Wait wraps a cancellation or failure in an AggregateException, which is handled
                // below.
                responseTask.Wait();
                HttpResponseMessage result = responseTask.Result;

                if (result.IsSuccessStatusCode)
                {
                    m_log.WriteLog(LogLevel.Info, "Populate call for user " + user.TargetAddress + " finished succefully");
                }
                else
                {
                    // The response body is read only on failure, for the error log.
                    Task<string> resultContent = result.Content.ReadAsStringAsync();
                    resultContent.Wait();
                    m_log.WriteLog(LogLevel.Error, $"Populate call for user {user.TargetAddress} finished with status \"{result.StatusCode}\" reason phrase \"{result.ReasonPhrase}\" and body: {resultContent.Result}");
                }
            }
            catch (TaskCanceledException)
            {
                m_log.WriteLog(LogLevel.Info,
                    "Populate for user " + user.TargetAddress + " is running and it can take long time so we canceled waiting.");
            }
            catch (AggregateException ex)
            {
                // Handle treats every inner exception as handled by returning true, so nothing is
                // rethrown; cancellations are logged as info and other faults as errors.
                ex.Handle((inner) =>
                {
                    if (inner is TaskCanceledException)
                    {
                        m_log.WriteLog(LogLevel.Info,
                            "Populate for user " + user.TargetAddress +
                            " is running and it can take long time so we canceled waiting.");
                    }
                    else
                    {
                        m_log.WriteLog(LogLevel.Error,
                            "Populate call for user " + user.TargetAddress + " failed with exception: " + inner.ToString());
                    }

                    return true;
                });
            }
            catch (Exception ex)
            {
                m_log.WriteLog(LogLevel.Error,
                    "Populate call for user " + user.TargetAddress + " failed with exception: " + ex.ToString());
            }
        }
    }
}
