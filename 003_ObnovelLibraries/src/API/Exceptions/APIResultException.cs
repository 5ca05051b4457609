/*
 * Wraps an HTTP error response in an exception so callers can read its status and deserialize its
 * JSON body. The constructor that takes a response stores it and builds the message from its
 * status code. The other constructors leave it null, so the status properties give an empty string
 * or null, and the data getters give the type's default. The bad-request helpers read the body
 * only when the code is 400, parsing it as a map from keys to lists of strings.
 */
using System.Collections.Generic;
using System;
using System.Net.Http;
using System.Net;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Obnovel.Libraries.Utility;





namespace Obnovel.Libraries.API.Exceptions
{
	[Serializable]
	public class APIResultException : AlienException
	{
		// private variables
		private HttpResponseMessage m_httpResponseMessage;

		public APIResultException() { }
		public APIResultException(string message) : base(message) { }
		public APIResultException(string message, Exception inner) : base(message, inner) { }
		protected APIResultException(SerializationInfo info, StreamingContext context)
			: base(info, context) { }


		// public methods
		public APIResultException(HttpResponseMessage i_httpResponseMessage)
			: this(string.Format("The server responded with an error code ({0}).", i_httpResponseMessage.StatusCode))
		{
			// The response is kept so its body can still be read after the exception is caught.
			m_httpResponseMessage = i_httpResponseMessage;
		}





		// public properties
		public string HTTPResponseStatus { get { return m_httpResponseMessage?.ReasonPhrase ?? ""; } }
		public HttpStatusCode? HTTPResponseStatusCode { get { return m_httpResponseMessage?.StatusCode; } }

		public async Task<T> GetHTTPResponseDataAsync<T>()
		{
			if (m_httpResponseMessage == null)
				return default(T);

			return
			JsonConvert.DeserializeObject<T>
			(
				await m_httpResponseMessage.Content.ReadAsStringAsync().ConfigureAwait(false)
			);
		}

		public T GetHTTPResponseData<T>()
		{
			if (m_httpResponseMessage == null)
				return default(T);

			// Waits on the read through Result, unlike the async version above.
			return
			JsonConvert.DeserializeObject<T>
			(
				m_httpResponseMessage.Content.ReadAsStringAsync().Result
			);
		}

		public async Task<Dictionary<string, IEnumerable<string>>> GetBadRequestDetailsAsync()
		{
			// With no stored response the code is null, which is not BadRequest, so null is
			// returned here too.
			if (HTTPResponseStatusCode != HttpStatusCode.BadRequest)
				return null;

			return await GetHTTPResponseDataAsync<Dictionary<string, IEnumerable<string>>>();
		}

		public Dictionary<string, IEnumerable<string>> GetBadRequestDetails()
		{
			if (HTTPResponseStatusCode != HttpStatusCode.BadRequest)
				return null;

			return GetHTTPResponseData<Dictionary<string, IEnumerable<string>>>();
		}
	}
}
