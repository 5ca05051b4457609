/*
 * Sends an SSO registration request as JSON and, on a success status, deserializes the body into
 * the response object passed by ref, leaving the result at 0. A failing status's body is parsed as
 * the error code. -998 marks a caught exception that is logged to a file under Logs, and -997
 * means that log write also threw.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using Obnovel.PWG4.WS.Client.Models;
using Newtonsoft.Json;

namespace Obnovel.PWG4.WS.Client
{
	namespace Clients
	{
		public class SSOClient : FileUploadWSClient
		{
			public SSOClient(string serverURL) : base(serverURL)
			{

			}

			public int GetSSORegistrationToken(SSORegistrationRequest i_request,
																ref SSORegistrationResponse data_out)
			{
				int res = 0;
				using (var client = CreateHttpClient())
				{
					var body = new StringContent(JsonConvert.SerializeObject(i_request), Encoding.UTF8, "application/json");
					var responseMessage = new HttpResponseMessage();
					try
					{
						responseMessage = PerformPostReq(string.Format("{0}/SSORegistration/generate-sso-token", m_serverURL), client, body);
						if (responseMessage.IsSuccessStatusCode)
						{
							// This body is JSON for the response object, so its quotes must stay.
							var responseJson = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult();
							data_out = JsonConvert.DeserializeObject<SSORegistrationResponse>(responseJson);
						}
						else
						{
							// If this body is not an integer, int.Parse throws and the catch turns
							// the result into -998; data_out keeps the caller's value on every
							// failure path.
							res = int.Parse(responseMessage.Content.ReadAsStringAsync().Result);
						}
					}
					catch (Exception ex)
					{
						res = -998;
						try
						{
							if (!Directory.Exists("Logs"))
							{
								Directory.CreateDirectory("Logs");
							}
							File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ex.Message);
						}
						catch
						{
							res = -997;
						}
					}
				}
				return res;
			}
		}
	}
}
