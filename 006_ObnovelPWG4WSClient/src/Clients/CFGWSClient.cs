/*
 * Synchronous wrappers over HTTP POST calls to the configuration and device endpoints of a server,
 * reporting outcomes as integer status codes. The *Data, Save* and SendSuiteMessage methods
 * serialize a request object to JSON and post it through the inherited PerformPostReq. On a
 * non-success status they return the integer parsed from the response body; on an exception during
 * the request they return -998, or -997 if the error log cannot be written. GetCFG and RemoveCFG
 * instead put the serial number in the query string, go through PerformRequestAsync, block on the
 * resulting task and map the wrapped failure onto PWG4PreFailCodes values. Each call builds and
 * disposes its own HttpClient, and every method except GetCFG writes exception messages to one
 * file per failure under a relative Logs folder.
 */
using Obnovel.Libraries.API.Exceptions;
using Obnovel.PWG4.WS.Client.Models;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json;
using System.Text;

namespace Obnovel.PWG4.WS.Client.Clients
{
    /// <summary>
    /// WebService client for WSPWG4
    /// </summary>
    public class CFGWSClient : FileUploadWSClient
    {
        public CFGWSClient(string serverURL)
            : base(serverURL)
        {

        }
		/// <summary>
		/// Get the Cfg file of a specific device
		/// </summary>
		/// <param name="cfgRequest">request identifying the device from which to read config</param>
		/// <param name="cfg">the config read</param>
		/// <returns>0 if all is OK</returns>
		public int GetCFGData(CFGFileRequest cfgRequest, ref byte[] cfg)
		{
			// -999 is only a starting value, and each path below overwrites it: 0 on success, the
			// server's integer on a non-success status, -998 when the request or decoding throws
			// and the message is logged, and -997 when logging itself fails.
			int ret = -999;
			using (HttpClient client = CreateHttpClient())
			{
				// Serialization runs outside the try, so an exception from JsonConvert here
				// reaches the caller instead of becoming a status code.
				StringContent content = new StringContent(JsonConvert.SerializeObject(cfgRequest), Encoding.UTF8, "application/json");
				HttpResponseMessage resp = new HttpResponseMessage();

				try
				{
					// PerformPostReq blocks until the response arrives, with a five-minute
					// timeout. It does not call InjectInto, so files, post parameters or content
					// set on this instance are not sent here.
					resp = PerformPostReq($"{m_serverURL}/CFG/GetObj", client, content);

					if (resp.IsSuccessStatusCode)
					{
						// A JSON string body arrives wrapped in double quotes, and removing them
						// leaves the raw base64. For example, a body of "AQID" becomes AQID and
						// decodes to the bytes 1, 2, 3.
						string encodedcfg = resp.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty);

						// Invalid base64 throws FormatException, which lands in the catch below.
						// In that case cfg keeps whatever the caller passed in and -998 is
						// returned.
						cfg = Convert.FromBase64String(encodedcfg);
						ret = 0;
					} else {
						cfg = null;
						// Quotes are not stripped on this branch, so the error body must be a bare
						// integer such as -5. Anything else throws FormatException and the result
						// becomes -998.
						ret = int.Parse(resp.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception ee)
				{
					ret = -998;
					try
					{
						// The log goes to a Logs folder relative to the current working directory.
						// The file name joins a new GUID with a 14-digit local timestamp down to
						// the second, so two failures in the same second still get separate files.
						if (!Directory.Exists("Logs"))
						{
							Directory.CreateDirectory("Logs");
						}

						File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ee.Message);
					}
					catch (Exception e)
					{
						// If the folder or file cannot be written, -997 replaces -998 and cfg is
						// cleared.
						cfg = null;
						ret = -997;
					}

				}


			}

			return ret;
		}

		/// <summary>
		/// Get the Cfg file of a specific device
		/// </summary>
		/// <param name="sn">serial number of the device from which to read config</param>
		/// <returns></returns>
		public int GetCFG(string sn, ref byte[] cfg)
        {
            // ret stays 0 on success. cfg is assigned only when the task completes, so on any
            // failure it keeps the caller's value.
            int ret = 0;
            try
            {

                // GetCFGPerformRequest is async, so anything it throws is stored in the task,
                // including the APIResultException raised for a non-success status. It surfaces at
                // .Result wrapped in an AggregateException.
                Task<byte[]> byteCFG = GetCFGPerformRequest(sn);

                cfg = byteCFG.Result;
            }
            catch (AggregateException ae)
            {

                // The wrapped exception decides the code. An APIResultException returns the int
                // from its GetHTTPResponseDataAsync<int>, falling back to GenericError if that
                // task fails. Any other inner exception, such as a base64 FormatException, gives
                // GenericError, and no inner exception gives ServerGenericError.
                if (ae.InnerException != null)
                {
                    if (ae.InnerException is APIResultException)
                    {
                        try { ret = ((ae.InnerException as APIResultException)?.GetHTTPResponseDataAsync<int>()).Result; }
                        catch (AggregateException) { ret = PWG4PreFailCodes.GenericError; }
                    }
                    else
                    {
                        ret = PWG4PreFailCodes.GenericError;
                    }
                }
                else
                {
                    ret = PWG4PreFailCodes.ServerGenericError;
                }
            }
            catch
            {
                // Exceptions not wrapped in an AggregateException end up here as
                // RemotePCCommandError, and nothing is logged.
                ret = PWG4PreFailCodes.RemotePCCommandError;
            }

            return ret;
        }

        private async Task<byte[]> GetCFGPerformRequest(string sn)
        {
            byte[] file = null;
            using (HttpClient client = CreateHttpClient())
            {
                // POST with sn in the query string, whose body is built by InjectInto from the
                // files, post parameters or content already set on this instance. A non-success
                // status throws inside PerformRequestAsync, so the lines below only see successful
                // responses.
                HttpResponseMessage httpResponseMessage = await PerformRequestAsync(HttpMethod.Post, $"{m_serverURL}/CFG/Get?sn={sn}", client).ConfigureAwait(false);

                // Uses the same quote stripping and base64 decoding as GetCFGData. A
                // FormatException here reaches GetCFG as the inner exception and maps to
                // GenericError.
                string encodedcfg = httpResponseMessage.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty);

                file = Convert.FromBase64String(encodedcfg);
            }

            return file;
        }

		/// <summary>
		/// Remove the Cfg file of a specific device
		/// </summary>
		/// <param name="cfgRequest">request identifying the device whose config is removed</param>
		/// <returns>0 if all is OK</returns>
		public int RemoveCFGData(CFGFileRequest cfgRequest)
		{
			// Codes follow GetCFGData: -999 as a start value, -998 on a logged exception, and -997
			// when logging fails.
			int ret = -999;
			using (HttpClient client = CreateHttpClient())
			{
				StringContent content = new StringContent(JsonConvert.SerializeObject(cfgRequest), Encoding.UTF8, "application/json");
				HttpResponseMessage resp = new HttpResponseMessage();

				try
				{
					resp = PerformPostReq($"{m_serverURL}/CFG/RemoveObj", client, content);

					if (resp.IsSuccessStatusCode)
					{
						// Once quotes are removed, the success body must still parse as an
						// integer, otherwise the FormatException turns the result into -998. When
						// it parses, the next line replaces the value with 0.
						ret = int.Parse(resp.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty));
						ret = 0;
					}
					else
					{
						// Unlike the success branch, quotes are not stripped here, so the error
						// body must be a bare integer.
						ret = int.Parse(resp.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception ee)
				{
					ret = -998;
					try
					{
						if (!Directory.Exists("Logs"))
						{
							Directory.CreateDirectory("Logs");
						}

						File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ee.Message);
					}
					catch (Exception e)
					{
						ret = -997;
					}
				}

			}

			return ret;
		}

		/// <summary>
		/// Remove the Cfg file of a specific device
		/// </summary>
		/// <param name="sn">serial number of the device whose config is removed</param>
		/// <returns></returns>
		public int RemoveCFG(string sn)
        {
            int ret = 0;
            try
            {
                // Blocking on Result wraps any failure of the async request in an
                // AggregateException, handled below. On success the server's own integer is
                // returned, not a fixed 0.
                ret = RemoveCFGPerformRequest(sn).Result;
            }
            catch (AggregateException ae)
            {

                // Uses the same mapping as GetCFG: an APIResultException yields the int from its
                // response data or GenericError, another inner exception gives GenericError, and
                // no inner exception gives ServerGenericError.
                if (ae.InnerException != null)
                {
                    if (ae.InnerException is APIResultException)
                    {
                        try { ret = ((ae.InnerException as APIResultException)?.GetHTTPResponseDataAsync<int>()).Result; }
                        catch (AggregateException) { ret = PWG4PreFailCodes.GenericError; }
                    }
                    else
                    {
                        ret = PWG4PreFailCodes.GenericError;
                    }
                }
                else
                {
                    ret = PWG4PreFailCodes.ServerGenericError;
                }

                // After the code is chosen, the AggregateException message is logged. If logging
                // fails, RemotePCCommandError overwrites the chosen code.
                try
                {
                    if (!Directory.Exists("Logs"))
                    {
                        Directory.CreateDirectory("Logs");
                    }

                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ae.Message);
                }
                catch (Exception e)
                {
                    ret = PWG4PreFailCodes.RemotePCCommandError;
                }

            }
            catch (Exception ee)
            {
                // Any other exception gives RemotePCCommandError and is logged the same way. A
                // logging failure leaves that same code.
                ret = PWG4PreFailCodes.RemotePCCommandError;
                try
                {
                    if (!Directory.Exists("Logs"))
                    {
                        Directory.CreateDirectory("Logs");
                    }

                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ee.Message);
                }
                catch (Exception e)
                {
                    ret = PWG4PreFailCodes.RemotePCCommandError;
                }

            }

            return ret;
        }

        private async Task<int> RemoveCFGPerformRequest(string sn)
        {
            int ret = 0;
            using (HttpClient client = CreateHttpClient())
            {
                HttpResponseMessage httpResponseMessage = await PerformRequestAsync(HttpMethod.Post, $"{m_serverURL}/CFG/Remove?sn={sn}", client).ConfigureAwait(false);

                // Quotes are removed before Int32.Parse, so a body of "1" parses as 1. A
                // non-integer body throws FormatException, which RemoveCFG maps to GenericError.
                ret = Int32.Parse(httpResponseMessage.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty));
            }

            return ret;
        }

        /// <summary>
        /// Save the resistor configuration of a device
        /// </summary>
        /// <param name="i_request"></param>
        /// <returns>0 if all is OK</returns>
        public int SaveResistorConfig(SaveResistorConfigRequest i_request)
        {
            // ret starts at 0 and changes only on failure, so a successful status returns 0
            // whatever the body contains.
            int ret = 0;
            using (HttpClient client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(i_request), Encoding.UTF8, "application/json");
                HttpResponseMessage resp = new HttpResponseMessage();

                try
                {
                    // Posts through PerformPostReq, so only the serialized request is sent,
                    // regardless of any content or files set on the instance.
                    resp = PerformPostReq($"{m_serverURL}/device/save-resistor-config", client, content);

                    if (resp.IsSuccessStatusCode)
                    {
                        string encodedcfg = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
                    }
                    else
                    {
                        // A non-success body must be a bare integer. Otherwise FormatException
                        // turns the result into -998, or -997 if the log cannot be written.
                        ret = Int32.Parse(resp.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ee)
                {
                    ret = -998;
                    try
                    {
                        if (!Directory.Exists("Logs"))
                        {
                            Directory.CreateDirectory("Logs");
                        }

                        File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ee.Message);
                    }
                    catch (Exception e)
                    {
                        ret = -997;
                    }
                }
            }

            return ret;
        }
		/// <summary>
		/// Save a version of a device
		/// </summary>
		/// <param name="i_request"></param>
		/// <returns>0 if all is OK</returns>
		public int SaveVersion(SaveVersionRequest i_request)
		{
			// Same flow as SaveResistorConfig: 0 on success, the body's integer on a non-success
			// status, and -998 or -997 on an exception.
			int ret = 0;
			using (HttpClient client = CreateHttpClient())
			{
				StringContent content = new StringContent(JsonConvert.SerializeObject(i_request), Encoding.UTF8, "application/json");
				HttpResponseMessage resp = new HttpResponseMessage();

				try
				{
					resp = PerformPostReq($"{m_serverURL}/device/save-version", client, content);

					if (resp.IsSuccessStatusCode)
					{
						string encodedcfg = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
					}
					else
					{
						ret = Int32.Parse(resp.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception ee)
				{
					ret = -998;
					try
					{
						if (!Directory.Exists("Logs"))
						{
							Directory.CreateDirectory("Logs");
						}

						File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ee.Message);
					}
					catch (Exception e)
					{
						ret = -997;
					}
				}
			}

			return ret;
		}
		/// <summary>
		/// Save a temperature of a device
		/// </summary>
		/// <param name="i_request"></param>
		/// <returns>0 if all is OK</returns>
		public int SaveTemperature(SaveTemperatureRequest i_request)
		{
			// Same flow as SaveResistorConfig, posted to the save-temperature route.
			int ret = 0;
			using (HttpClient client = CreateHttpClient())
			{
				StringContent content = new StringContent(JsonConvert.SerializeObject(i_request), Encoding.UTF8, "application/json");
				HttpResponseMessage resp = new HttpResponseMessage();

				try
				{
					resp = PerformPostReq($"{m_serverURL}/device/save-temperature", client, content);

					if (resp.IsSuccessStatusCode)
					{
						string encodedcfg = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
					}
					else
					{
						ret = Int32.Parse(resp.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception ee)
				{
					ret = -998;
					try
					{
						if (!Directory.Exists("Logs"))
						{
							Directory.CreateDirectory("Logs");
						}

						File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ee.Message);
					}
					catch (Exception e)
					{
						ret = -997;
					}
				}
			}

			return ret;
		}

		/// <summary>
		/// Send a message to Suite
		/// The object is sent serialized,
		/// create it with: JsonConvert.SerializeObject(OBJECT)
		/// </summary>
		/// <param name="i_request"></param>
		/// <returns>0 if all is OK</returns>
		public int SendSuiteMessage(SendMessageRequest i_request)
		{
			// Returns 0 on success, the body's integer on a non-success status, and -998 or -997
			// on an exception.
			int ret = 0;
			using (HttpClient client = CreateHttpClient())
			{
				// i_request.Object already holds JSON text, so serializing the request embeds it
				// as an escaped string inside the outer JSON rather than as a nested object.
				StringContent content = new StringContent(JsonConvert.SerializeObject(i_request), Encoding.UTF8, "application/json");
				HttpResponseMessage resp = new HttpResponseMessage();

				try
				{
					resp = PerformPostReq($"{m_serverURL}/device/send-suite-message", client, content);

					if (resp.IsSuccessStatusCode)
					{
						string encodedcfg = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
					}
					else
					{
						ret = Int32.Parse(resp.Content.ReadAsStringAsync().Result);
					}
				}
				catch (Exception ee)
				{
					ret = -998;
					try
					{
						if (!Directory.Exists("Logs"))
						{
							Directory.CreateDirectory("Logs");
						}

						File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ee.Message);
					}
					catch (Exception e)
					{
						ret = -997;
					}
				}
			}

			return ret;
		}

		
	}
}
