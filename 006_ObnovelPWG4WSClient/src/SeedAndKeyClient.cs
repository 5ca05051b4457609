/*
 * Requests seed-and-key data from the server and returns it as bytes through a ref argument, with
 * an integer status as the result. The two methods differ only in the endpoint path, and the
 * second posts to a test route. Each serializes the request as JSON, strips the quotes from a
 * successful body and base64-decodes it. A failing status's body is parsed as the code.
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
		public class SeedAndKeyClient : FileUploadWSClient
		{
			public SeedAndKeyClient(string serverURL) : base(serverURL)
			{

			}

			public int GetSeedAndKey(SeedAndKeyRequest i_request,
																ref byte[] data_out)
			{
				int res = 0;
				using (var client = CreateHttpClient())
				{
					var body = new StringContent(JsonConvert.SerializeObject(i_request), Encoding.UTF8, "application/json");
					var responseMessage = new HttpResponseMessage();
					try
					{
						responseMessage = PerformPostReq(string.Format("{0}/SeedAndKey", m_serverURL), client, body);
						if (responseMessage.IsSuccessStatusCode)
						{
							// If the base64 body is malformed after the quotes are removed,
							// FromBase64String throws; that lands in the catch as -998 and leaves
							// data_out unchanged.
							var base64File = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
							data_out = Convert.FromBase64String(base64File);
						}
						else
						{
							res = int.Parse(responseMessage.Content.ReadAsStringAsync().Result);
						}
					}
					catch (Exception ex)
					{
						// The exception message goes to a new file in a Logs folder relative to
						// the working directory, named by a fresh GUID and a fourteen-digit local
						// timestamp; -997 replaces -998 only when that write itself throws.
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

			public int GetSeedAndKeyTest(SeedAndKeyRequest i_request,
																ref byte[] data_out)
			{
				int res = 0;
				using (var client = CreateHttpClient())
				{
					var body = new StringContent(JsonConvert.SerializeObject(i_request), Encoding.UTF8, "application/json");
					var responseMessage = new HttpResponseMessage();
					try
					{
						// Same flow as GetSeedAndKey, posting to the test-sk route instead.
						responseMessage = PerformPostReq(string.Format("{0}/SeedAndKey/test-sk", m_serverURL), client, body);
						if (responseMessage.IsSuccessStatusCode)
						{
							var base64File = responseMessage.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
							data_out = Convert.FromBase64String(base64File);
						}
						else
						{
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
