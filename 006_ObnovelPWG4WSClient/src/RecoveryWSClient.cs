/*
 * Posts a recovery request as JSON and returns the server's base64 payload as bytes through the
 * ref argument. The integer result is the status: 0 means success, and a failing status's body is
 * parsed as the code. -998 marks a caught exception whose message is written to a file under Logs,
 * and -997 means that log write also threw.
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
		public class RecoveryWSClient : FileUploadWSClient
		{
			public RecoveryWSClient(string serverURL) : base(serverURL)
			{

			}

			public int GetRecoveryUpdate(RecoveryRequest request,
																ref byte[] file)
			{
				int res = -999;
				using (var client = CreateHttpClient())
				{
					var body = new StringContent(JsonConvert.SerializeObject(request), Encoding.UTF8, "application/json");
					var responseMessage = new HttpResponseMessage();
					try
					{
						responseMessage = PerformPostReq(string.Format("{0}/recovery/get-recovery-update", m_serverURL), client, body);
						if (responseMessage.IsSuccessStatusCode)
						{
							// The body arrives as a JSON string literal, so its quotes are
							// stripped before decoding; four base64 characters then decode to
							// three bytes.
							var base64File = responseMessage.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty);
							file = Convert.FromBase64String(base64File);
							res = 0;
						}
						else
						{
							file = null;
							res = int.Parse(responseMessage.Content.ReadAsStringAsync().Result);
						}
					}
					catch (Exception ex)
					{
						file = null;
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
