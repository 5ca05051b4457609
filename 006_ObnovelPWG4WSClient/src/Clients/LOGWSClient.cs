/*
 * Asks the server's "LOG" endpoints to store log information for a device. SendLogData posts a
 * JSON request object synchronously. SendLog sends sn and id as query parameters through an async
 * helper and blocks on its Result. Both return integer status codes, and each writes the message
 * of any caught exception to a new file in the relative "Logs" folder.
 */
using Obnovel.Libraries.API.Exceptions;
using Obnovel.PWG4.WS.Client.Models;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Obnovel.PWG4.WS.Client.Clients
{
    /// <summary>
    /// This class extends the FileUploadWSClient base one with all the LOG files retrieval methods
    /// </summary>
    public class LOGWSClient : FileUploadWSClient
    {
        /// <summary>
        /// Only forwards serverURL to the base constructor, which supplies m_serverURL for the URLs
        /// below.
        /// </summary>
        public LOGWSClient(string serverURL) : base(serverURL) { }
         
         
        /// <summary>
        /// Ask the server to store the log information
        /// </summary>
        /// <returns>0 no error, !0 error</returns>
        public int SendLogData(LOGFileRequest logRequest)
        {
            // Every path below assigns ret, so this value is replaced before return.
            int ret = -999;

            //Compute the JSon of the request
            using (var client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(logRequest), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = new HttpResponseMessage();

                try
                {
                    httpResponse = PerformPostReq(string.Format("{0}/LOG/SendObj", m_serverURL), client, content);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        // Any success status yields 0 whatever the body says.
                        string result = httpResponse.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty);
                        ret = 0;
                    }
                    else
                    {
                        // The error body must be a bare integer; otherwise int.Parse throws and
                        // the result is -998.
                        ret = int.Parse(httpResponse.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    // -998 for any exception during the request or while parsing the error code.
                    ret = -998;
                    try
                    {
                        if (!Directory.Exists("Logs"))
                        {
                            Directory.CreateDirectory("Logs");
                        }
                        // Each failure gets its own file, named by a new GUID and a timestamp to
                        // the second, holding only the message.
                        File.WriteAllText(string.Format("Logs/{0}_{1}", Guid.NewGuid().ToString(), DateTime.Now.ToString("yyyyMMddHHmmss")), ex.Message);
                    }
                    catch
                    {
                        ret = -997;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Asks the server to store the log information
        /// </summary>
        /// <param name="sn">Serial number</param>
        /// <param name="id">Guid</param>
        public int SendLog(
            string sn,
            string id
            )
        {
            // Returns the server's integer on success. Failure codes match
            // FileWSClient.SendChecksumFile: -999, -998, -997, -996 and -995.
            int ret = 0;

            try
            {
                // Blocking on Result wraps exceptions in an AggregateException, handled by the
                // first catch.
                ret = SendLOGPerformRequest(sn, id).Result;
            }
            catch (AggregateException aex)
            {
                // An APIResultException supplies the error code by reading its HTTP response as an
                // int; a failure to read it, or any other inner exception, gives -998.
                if (aex.InnerException != null)
                {
                    if (aex.InnerException is APIResultException)
                        try { ret = (aex.InnerException as APIResultException)?.GetHTTPResponseDataAsync<int>().Result ?? -998; }
                        catch (AggregateException) { ret = -998; }
                    else ret = -998;
                }
                else ret = -999;
                try
                {
                    if (!Directory.Exists("Logs"))
                    {
                        Directory.CreateDirectory("Logs");
                    }
                    // The outer AggregateException's message is logged, not the inner one's.
                    File.WriteAllText(string.Format("Logs/{0}_{1}", Guid.NewGuid().ToString(), DateTime.Now.ToString("yyyyMMddHHmmss")), aex.Message);
                }
                catch
                {
                    ret = -997;
                }
            }
            catch (Exception ex)
            {
                // Only exceptions that escaped the task unwrapped reach this handler.
                ret = -996;
                try
                {
                    if (!Directory.Exists("Logs"))
                    {
                        Directory.CreateDirectory("Logs");
                    }
                    File.WriteAllText(string.Format("Logs/{0}_{1}", Guid.NewGuid().ToString(), DateTime.Now.ToString("yyyyMMddHHmmss")), ex.Message);
                }
                catch
                {
                    // Logging failure in this branch overwrites -996 with -995.
                    ret = -995;
                }
            }

            return ret;
        }

        /// <summary>
        /// Asynchronously received a request to store the Log file
        /// </summary>
        /// <param name="sn">Serial number</param>
        /// <param name="id">Guid</param>
        /// <returns></returns>
        async Task<int> SendLOGPerformRequest(string sn, string id)
        {
            // Sends sn and id as query parameters with no body and returns the body parsed as an
            // integer; exceptions travel through the task to SendLog.
            int ret = 0;

            using (var client = CreateHttpClient())
            {
                // ConfigureAwait(false) avoids resuming on the caller's context, which SendLog is
                // blocking.
                HttpResponseMessage httpResponse = await PerformRequestAsync(HttpMethod.Post, string.Format("{0}/LOG/Send?sn={1}&id={2}", m_serverURL, sn, id), client).ConfigureAwait(false);
                ret = int.Parse(httpResponse.Content.ReadAsStringAsync().Result);
            }

            return ret;
        }

    }
}
