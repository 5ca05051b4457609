/*
 * Builds and sends an HTTP request that can carry an application GUID header, an Accept-Language
 * header and a body. PerformAsync creates the request message, lets InjectInto decorate it, then
 * sends it through the supplied HttpClient. For POST, form parameters added by subclasses become
 * the body, but content set through SetHttpContent, SetJsonContent or SetTextContent is applied
 * last and replaces it.
 */
using System;
using System.Security;
using System.Net.Http;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;

namespace Obnovel.Libraries.APILib.Requests
{
    public class AuthenticatedRequest
    {
        private readonly Guid m_clientApplicationGUID = Guid.Empty;
        private readonly string m_headerKeyForAppGUID;
        private Dictionary<string, string> m_additionalPostParameters = new Dictionary<string, string>();

        public string RequestedLanguage { get; set; }
        public HttpContent Content { get; private set; }
        
        public AuthenticatedRequest()
        {
        }

        /// <summary>
        /// Without this constructor the header key stays null, so no GUID header is sent.
        /// </summary>
        public AuthenticatedRequest(Guid i_clientApplicationGUID, string i_headerKeyForAppGUID)
        {
            m_clientApplicationGUID = i_clientApplicationGUID;
            m_headerKeyForAppGUID = i_headerKeyForAppGUID;
        }

        public virtual void InjectInto(HttpRequestMessage io_httpRequestMessage)
        {
            // Form content is built even when no parameters were added, so a POST gets a body
            // before any explicit Content overrides it.
            if (io_httpRequestMessage.Method == HttpMethod.Post)
            {
                Dictionary<string, string> postContentData = new Dictionary<string, string>();
                foreach (var parameterName in m_additionalPostParameters.Keys)
                {
                    postContentData.Add(parameterName, m_additionalPostParameters[parameterName]);
                }
                io_httpRequestMessage.Content = new FormUrlEncodedContent(postContentData);
            }

            if (RequestedLanguage != null)
            {
                io_httpRequestMessage.Headers.Add("Accept-Language", this.RequestedLanguage);
            }
            if (m_headerKeyForAppGUID != null)
            {
                // HttpRequestHeaders.Add throws if the configured key is not a valid request
                // header name.
                io_httpRequestMessage.Headers.Add(m_headerKeyForAppGUID, m_clientApplicationGUID.ToString());
            }
            if (this.Content != null)
            {
                io_httpRequestMessage.Content = this.Content;
            }

        }

        public virtual async Task<HttpResponseMessage> PerformAsync(HttpMethod i_httpMethod, string i_endpointURL, HttpClient i_httpClient)
        {
            var actualAPIRequestMessage = new HttpRequestMessage(i_httpMethod, i_endpointURL);

            this.InjectInto(actualAPIRequestMessage);

            return await i_httpClient.SendAsync(actualAPIRequestMessage).ConfigureAwait(false);
        }

        protected void AddPostParameter(string i_key, string i_value)
        {
            // Dictionary.Add throws on a repeated key, so each parameter name can be added only
            // once.
            m_additionalPostParameters.Add(i_key, i_value);
        }

        public void SetHttpContent(HttpContent i_httpContent)
        {
            this.Content = i_httpContent;
        }

        public void SetJsonContent(object i_objectContent)
        {
            this.SetTextContent(JsonConvert.SerializeObject(i_objectContent), "application/json");
        }

        /// <summary>
        /// Text is encoded as UTF-8; the content type defaults to JSON.
        /// </summary>
        public void SetTextContent(string i_content, string i_contentType = "application/json")
        {
            this.Content = new StringContent(i_content, Encoding.UTF8, i_contentType);
        }
    }
}
