/*
 * Fetches PRT files and protocol-group membership from the server's "PRT" endpoints. GetPRTData
 * and IsProtocolInGroup post a JSON request object synchronously and read the success body. GetPRT
 * sends sn and namePrt as query parameters through an async helper and blocks on its Result. Every
 * method returns an integer status and writes the message of any caught exception to a file in the
 * relative "Logs" folder.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Obnovel.Libraries.API.Exceptions;
using Obnovel.PWG4.WS.Client.Models;
using WSPWG4CommonResources.Data;
using Newtonsoft.Json;
using System.IO;

namespace Obnovel.PWG4.WS.Client.Clients
{
    /// <summary>
    /// This class extends the FileUploadWSClient base one with the PRT files retrieval methods
    /// </summary>
    public class PRTWSClient : FileUploadWSClient
    {
        /// <summary>
        /// Only forwards serverURL to the base constructor, which supplies m_serverURL.
        /// </summary>
        public PRTWSClient(string serverURL) : base(serverURL) { }


        public int GetPRTData(PRTRequest prtRequest, ref byte[] prt)
        {
            // prt is set to null on a non-success status and after an exception.
            int ret = -999;

            //Compute the JSon of the request
            using (var client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(prtRequest), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = new HttpResponseMessage();

                try
                {
                    // The request object is POSTed as JSON to "{m_serverURL}/PRT/GetObj".
                    httpResponse = PerformPostReq(string.Format("{0}/PRT/GetObj", m_serverURL), client, content);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        string base64File = httpResponse.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty);
                        // The body is a quoted base64 string; quote removal must come first, and
                        // invalid base64 throws into the catch, giving -998.
                        prt = Convert.FromBase64String(base64File);
                        ret = 0; //Success
                    }
                    else
                    {
                        prt = null;
                        // A non-numeric error body makes int.Parse throw, and the catch then sets
                        // -998.
                        ret = int.Parse(httpResponse.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    prt = null;
                    ret = -998;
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
                        prt = null;
                        ret = -997;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns 0 and sets prt when the async request completes; on failure prt keeps its caller
        /// value. Unlike the other clients, an unwrapped exception here also yields -997, so -997
        /// can mean either that case or a logging failure.
        /// </summary>
        public int GetPRT(
            string sn,
            string namePrt,
            ref byte[] prt
            )
        {
            int ret = 0;

            try
            {
                Task<byte[]> getRetValue = GetPRTPerformRequest(sn, namePrt);
                // prt is assigned only after Result succeeds.
                prt = getRetValue.Result;
            }
            catch (AggregateException aex)
            {
                // An APIResultException's HTTP response is read as the integer code; an unreadable
                // one or any other inner exception gives -998, and a missing inner exception gives
                // -999.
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
                    File.WriteAllText(string.Format("Logs/{0}_{1}", Guid.NewGuid().ToString(), DateTime.Now.ToString("yyyyMMddHHmmss")), aex.Message);
                }
                catch(Exception)
                {
                    ret = -997;
                }
            }
            catch (Exception ex)
            {
                // -997 is used here as well, so this branch and a logging failure return the same
                // code.
                ret = -997;
                try
                {
                    if (!Directory.Exists("Logs"))
                    {
                        Directory.CreateDirectory("Logs");
                    }
                    File.WriteAllText(string.Format("Logs/{0}_{1}", Guid.NewGuid().ToString(), DateTime.Now.ToString("yyyyMMddHHmmss")), ex.Message);
                }
                catch (Exception)
                {
                    ret = -997;
                }
            }

            return ret;
        }

        /// <summary>
        /// Synchronously calls the API to check if a protocol belongs to a particular group 
        /// </summary>
        /// <returns>0 no error, !0 error</returns>
        public int IsProtocolInGroup(
            ProtocolGroupRequest i_request, 
            ref IsInGroupResponse data_out
            )
        {
            // Posts the request to PRT/is-in-group; on success it fills data_out and returns 0,
            // and on failure data_out is left unchanged.
            int ret = 0;

            //Compute the JSon of the request
            using (var client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(i_request), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = new HttpResponseMessage();

                try
                {
                    httpResponse = PerformPostReq(string.Format("{0}/PRT/is-in-group", m_serverURL), client, content);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        // Every quote character is removed from the body before it is deserialized
                        // into IsInGroupResponse.
                        string result = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
                        data_out =JsonConvert.DeserializeObject<IsInGroupResponse>(result);
                    }
                    else
                    {
                        // The error body is read as an integer code; a non-numeric body ends as
                        // -998.
                        ret = int.Parse(httpResponse.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    ret = -998;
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
                        ret = -997;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Asynchronously received a request to get the PRT file
        /// </summary>

        /// <returns></returns>

        async Task<byte[]> GetPRTPerformRequest(string sn, string namePrt)
        {
            // Sends sn and namePrt as query parameters with no body and decodes the quoted base64
            // body into bytes; exceptions reach GetPRT through the task.
            byte[] ret = null;

            using (var client = CreateHttpClient())
            {
                // ConfigureAwait(false) keeps the continuation off the caller's context, which
                // GetPRT blocks with .Result.
                HttpResponseMessage httpResponse = await PerformRequestAsync(HttpMethod.Post, string.Format("{0}/PRT/Get?sn={1}&namePrt={2}", m_serverURL, sn, namePrt), client).ConfigureAwait(false);
                string result = httpResponse.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty);
                ret = Convert.FromBase64String(result);
            }

            return ret;
        }
    }
}
