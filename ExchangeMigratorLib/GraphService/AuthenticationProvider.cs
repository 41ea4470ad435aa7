/*
 * Obtains and caches an app-only OAuth access token through an MSAL confidential client, built
 * from a client id, secret and tenant and the authority host in the settings. GetAccessTokenAsync
 * asks MSAL for a new token only when the cached AuthenticationResult is missing or ends within
 * the given safety margin; otherwise it hands back the cached token. GetAccessToken blocks on that
 * task, and AuthenticateRequestAsync writes the token into a request's bearer Authorization
 * header. The cached result is instance state shared by all three.
 */
using Zaltavex.ZaltavexUtils.Log;
using static Zaltavex.ZaltavexUtils.Log.Logger;
using Microsoft.Identity.Client;
using Zaltavex.ExchangeMigratorJournal.Settings;
using LogLevel = Zaltavex.ZaltavexUtils.Log.LogLevel;
using System;
using System.Net.Http.Headers;
using System.Threading.Tasks;

namespace Zaltavex.ExchangeMigratorLib.GraphService
{
    public class AuthenticationProvider
    {
        private readonly string clientId;
        private readonly string clientSecret;
        private readonly string[] appScopes;
        private readonly string tenantId;

        private IConfidentialClientApplication clientApplication;
        private AuthenticationResult authentication;

        private readonly Zaltavex.ZaltavexUtils.Log.Logger.Helper log = new Zaltavex.ZaltavexUtils.Log.Logger.Helper("AuthenticationProvider");

        /// <summary>
        /// Factory for EWS use: its single scope is the Exchange Online resource's .default scope,
        /// which under client credentials requests the application permissions already granted to
        /// the app.
        /// </summary>
        public static AuthenticationProvider newEwsProvider(string clientId, string clientSecret, string tenantId)
        {
            string[] appScopes = new string[] { "https://outlook.office365.com/.default" };
            return new AuthenticationProvider(clientId, clientSecret, appScopes, tenantId);
        }

        public AuthenticationProvider(string clientId, string clientSecret, string[] appScopes, string tenantId)
        {
            this.clientId = clientId;
            this.clientSecret = clientSecret;
            this.appScopes = appScopes;
            this.tenantId = tenantId;
            // Instance discovery is enabled only when the authority is the default cloud one
            // (GraphAccess.IsDefaultAuthority); for any other authority host it is switched off.
            this.clientApplication = ConfidentialClientApplicationBuilder
                .Create(this.clientId)
                .WithClientSecret(this.clientSecret)
                .WithClientId(this.clientId)
                .WithAuthority(MigratorSettings.Instance.Office365AuthorityHost, this.tenantId)
                .WithInstanceDiscovery(GraphAccess.IsDefaultAuthority)
                .Build();
        }

        public bool TokenExpired(TimeSpan safeTimeSpan)
        {
            // Expired means missing, or ending before now plus the margin; e.g. with a five-minute
            // margin, a token ending in four minutes counts as expired and is renewed early.
            if (this.authentication == null || this.authentication.ExpiresOn < DateTime.Now + safeTimeSpan)
            {
                return true;
            }
            return false;
        }

        public DateTimeOffset ExpiresOn()
        {
            // Precondition: a token must have been acquired first, since authentication stays null
            // until GetAccessTokenAsync sets it.
            return this.authentication.ExpiresOn;
        }

        public async Task<string> GetAccessTokenAsync(TimeSpan safeTimeSpan , bool force = false)
        {
            if (this.TokenExpired(safeTimeSpan))
            {
                string oldToken = "";
                if (this.authentication != null)
                {
                    oldToken = this.authentication.AccessToken;
                }

                // force is only consulted when the cached token already counts as expired.
                // WithForceRefresh(true) makes MSAL skip its own token cache, while false lets
                // MSAL return a token it still holds.
                this.authentication = await this.clientApplication.AcquireTokenForClient(this.appScopes).WithForceRefresh(force).ExecuteAsync();

                // Logs only when the token actually changed, since MSAL may hand back the same
                // token it cached.
                if (string.IsNullOrEmpty(oldToken) || !oldToken.Equals(this.authentication.AccessToken))
                {
                    log.WriteLog(ZaltavexUtils.Log.LogLevel.DEBUG, "Created new OAuth token with new expiration " + authentication.ExpiresOn.ToString() + " and scopes: " + String.Join(", ", appScopes));
                }
            }

            return this.authentication.AccessToken;
        }

        public string GetAccessToken(TimeSpan safeTimeSpan, bool force = false)
        {
            Task<string> tokenTask = this.GetAccessTokenAsync(safeTimeSpan, force);
            // Blocks the calling thread; a failed acquisition surfaces from Wait as an
            // AggregateException wrapping the MSAL error.
            tokenTask.Wait();
            if (!tokenTask.IsCompleted)
            {
                log.WriteLog(LogLevel.ERROR, "Failed to obtain access token");
                throw new Exception("Failed to obtain access token");
            }
            return tokenTask.Result;
        }

        public async Task AuthenticateRequestAsync(System.Net.Http.HttpRequestMessage request)
        {
            // default(TimeSpan) is a zero margin, so the cached token is reused right up to its
            // expiry time.
            request.Headers.Authorization = new AuthenticationHeaderValue("bearer", await this.GetAccessTokenAsync(default(TimeSpan)));
        }
    }
}
