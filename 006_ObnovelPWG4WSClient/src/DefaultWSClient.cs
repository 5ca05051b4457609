/*
 * Base for the web service clients: it holds the server URL plus per-instance request state, an
 * optional body and extra POST form parameters, and offers two ways to send. PerformRequestAsync
 * builds a request, lets InjectInto fill its body from that state, and turns a non-success status
 * into an APIResultException. PerformPostReq posts a given StringContent synchronously and returns
 * the response whatever its status. Content and post parameters are never cleared, so every later
 * PerformRequestAsync call reuses them.
 */
using Obnovel.Libraries.API.Exceptions;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Obnovel.PWG4.WS.Client
{
    /// <summary>
    /// Default WebService client for WSPWG4
    /// </summary>
    public class DefaultWSClient
    {
        /// <summary>
        /// URL to WSPWG4
        /// </summary>
        protected string m_serverURL { get; set; }

        /// <summary>
        /// Potentially set an HTTP content
        /// </summary>
        protected HttpContent Content { get; private set; }

        /// <summary>
        /// Sent as a form-urlencoded body on POSTs made through PerformRequestAsync, unless Content
        /// is set.
        /// </summary>
        private Dictionary<string, string> m_additionalPostParameters = new Dictionary<string, string>();

        public DefaultWSClient(string serverURL)
        {
            m_serverURL = serverURL;
        }

        /// <summary>
        /// Create the HTTP client
        /// </summary>
        /// <returns></returns>
        protected HttpClient CreateHttpClient()
        {
            // Returns a new client for each call, and callers dispose it with using. Because each
            // client is fresh, PerformPostReq can still set Timeout, which is only allowed before
            // a client's first request.
            return new HttpClient();
        }

        /// <summary>
        /// The content set here overrides post parameters in InjectInto and stays set for all later
        /// requests.
        /// </summary>
        public void SetHttpContent(HttpContent i_httpContent)
        {
            Content = i_httpContent;
        }

        public void SetJsonContent(object i_objectContent)
        {
            // Json.NET serializes the object, and the text is stored as UTF-8 application/json
            // content.
            SetTextContent(JsonConvert.SerializeObject(i_objectContent));
        }

        public void SetTextContent(string i_content, string i_contentType = "application/json")
        {
            Content = new StringContent(i_content, Encoding.UTF8, i_contentType);
        }

        /// <summary>
        /// Add a POST parameter for calls
        /// </summary>
        /// <param name="i_key"></param>
        /// <param name="i_value"></param>
        public void AddPostParameter(string i_key, string i_value)
        {
            // Dictionary.Add throws ArgumentException if the same key is added twice.
            m_additionalPostParameters.Add(i_key, i_value);
        }

        /// <summary>
        /// Inject objects in the request
        /// </summary>
        /// <param name="io_httpRequestMessage"></param>
        protected virtual void InjectInto(HttpRequestMessage io_httpRequestMessage)
        {
            // Only POST requests get the form body, and an empty parameter set still yields an
            // empty form-urlencoded body.
            if (io_httpRequestMessage.Method == HttpMethod.Post)
            {
                Dictionary<string, string> additionalParametersToSend = new Dictionary<string, string>();
                foreach (string additionalParameter in m_additionalPostParameters.Keys)
                {
                    additionalParametersToSend.Add(additionalParameter, m_additionalPostParameters[additionalParameter]);
                }
                io_httpRequestMessage.Content = new FormUrlEncodedContent(additionalParametersToSend);
            }

            // Checked after the form body so that Content, when set, replaces it. It is assigned
            // for any HTTP method, not only POST.
            if (Content != null)
            {
                io_httpRequestMessage.Content = Content;
            }
        }

        /// <summary>
        /// Perform the ASYNC request with an arbitrary method and endpoint
        /// </summary>
        /// <param name="i_httpMethod"></param>
        /// <param name="i_endpointURL"></param>
        /// <param name="i_httpClient"></param>
        /// <returns></returns>
        protected async Task<HttpResponseMessage> PerformRequestAsync(HttpMethod i_httpMethod, string i_endpointURL, HttpClient i_httpClient)
        {
            HttpRequestMessage httpRequestMessage = new HttpRequestMessage(i_httpMethod, i_endpointURL);
            HttpResponseMessage httpResponseMessage;
            try
            {
                InjectInto(httpRequestMessage);

                // ConfigureAwait(false) lets the continuation run without the caller's
                // synchronization context.
                httpResponseMessage = await i_httpClient.SendAsync(httpRequestMessage).ConfigureAwait(false);
            }
            catch
            {
                throw;
            }
            if (!(httpResponseMessage.IsSuccessStatusCode))
            {
                // The APIResultException carries the response, and GetCFG and RemoveCFG unwrap it
                // to obtain the server's code.
                throw new APIResultException(httpResponseMessage);
            }

            return httpResponseMessage;
        }

        protected HttpResponseMessage PerformPostReq(string URI, HttpClient client, StringContent Data)
        {
            HttpResponseMessage resp = new HttpResponseMessage();

            try
            {
                // Each caller passes a fresh client, so setting Timeout here is allowed. A request
                // that exceeds five minutes fails with TaskCanceledException.
                client.Timeout = TimeSpan.FromMinutes(5);
                // GetAwaiter().GetResult() blocks and rethrows the original exception rather than
                // an AggregateException. The response is returned whatever its status, leaving the
                // status check to the caller.
                resp = client.PostAsync(URI, Data).GetAwaiter().GetResult();
            }
            catch
            {
                throw;
            }

            return resp;
        }
    }
}
