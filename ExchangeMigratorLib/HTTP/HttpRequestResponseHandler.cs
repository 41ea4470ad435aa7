/*
 * Builds and sends HTTP requests synchronously over a supplied HttpClient. InitRequest prepares a
 * GET or POST message with an Accept header, keep-alive, and an optional X-Token header taken from
 * Token. ProcessRequestAndGetResponse sends it while blocking on the result, records the status
 * code, and reads the body with the caller's reader.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;

namespace Zaltavex.ExchangeMigratorLib.HTTP
{
    public class HttpRequestResponseHandler
    {
        HttpClient m_httpClient;

        public HttpRequestResponseHandler(HttpClient client)
        {
            m_httpClient = client;
        }

        public HttpStatusCode StatusCode { get; private set; }

        /// <summary>
        /// Any status other than 200 OK, including other 2xx codes, throws after StatusCode is
        /// stored, so callers can still inspect it; blocking on .Result wraps send and read
        /// failures in AggregateException.
        /// </summary>
        public ResultType ProcessRequestAndGetResponse<ResultType>(
            HttpRequestMessage request, Func<HttpContent, System.Threading.Tasks.Task<ResultType>> createReadResponseTask)
        {
            HttpResponseMessage response = m_httpClient.SendAsync(request).Result;

            StatusCode = response.StatusCode;

            if (response.StatusCode != System.Net.HttpStatusCode.OK)
                throw new Exception(string.Format("Failed with HTTP status={0}", response.StatusCode));

            return createReadResponseTask.Invoke(response.Content).Result;
        }

        /// <summary>
        /// The request is a POST only when both requestStr and contentType are non-empty; otherwise
        /// it is a GET and requestStr is ignored. An empty uri falls back to the client's
        /// BaseAddress.
        /// </summary>
        public HttpRequestMessage InitRequest(string acceptHeader, string requestStr = "", string contentType = "", string uri = "")
        {
            uri = string.IsNullOrEmpty(uri) ? m_httpClient.BaseAddress.ToString() : uri;
            var isPostRequest = !string.IsNullOrEmpty(requestStr) && !string.IsNullOrEmpty(contentType);
            HttpRequestMessage message = new HttpRequestMessage(isPostRequest ? HttpMethod.Post : HttpMethod.Get, uri);
            message.Headers.Accept.Clear();
            message.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(acceptHeader));
            message.Headers.Connection.Clear();
            message.Headers.Connection.Add("keep-alive");
            message.Headers.Remove("X-Token");
            if (!string.IsNullOrEmpty(Token))
                message.Headers.Add("X-Token", Token);

            if (isPostRequest)
                message.Content = new StringContent(requestStr, Encoding.UTF8, contentType);

            return message;
        }

        public string Token { get; set; }
    }
}
