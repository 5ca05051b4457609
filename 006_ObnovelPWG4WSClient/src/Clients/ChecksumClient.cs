/*
 * Sends checksum requests (NeedOri, Calculate and Patch) to the server at m_serverURL and reduces
 * each outcome to a single int. The three data methods serialize a request model to JSON, post it
 * through PerformPostReq on a new HttpClient and parse the response body as an integer, whether or
 * not the status is a success. The Obsolete-marked methods put their string arguments in a query
 * string instead, run a private async helper through PerformRequestAsync and block on its Result.
 * Exceptions raised inside the request blocks become negative codes, and the exception message
 * goes to a new file in a Logs folder relative to the working directory. The class keeps no state
 * beyond what its base classes hold.
 */
#nullable disable
using Obnovel.PWG4.WS.Client.Enumerators;
using Obnovel.PWG4.WS.Client.Models;
using Newtonsoft.Json;
using System;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Obnovel.PWG4.WS.Client.Clients
{
    /// <summary>
    /// Relies on CreateHttpClient, PerformPostReq, PerformRequestAsync and m_serverURL from its
    /// base classes; it adds no fields of its own.
    /// </summary>
    public class ChecksumClient : FileUploadWSClient
    {
        public ChecksumClient(string serverURL) : base(serverURL)
        {
        }

        /// <summary>
        /// Returns the integer in the response body for both success and error statuses. Only local
        /// failures map to -998, or to -997 when the log cannot be written either.
        /// </summary>
        public int NeedOriData(NeedOriRequest needOriRequest)
        {
            int result = -999;
            // A fresh client for each call; it is disposed when the using block ends, after the
            // body has already been read.
            using (HttpClient httpClient = CreateHttpClient())
            {
                // Serialization and content creation sit outside the try, so an exception thrown
                // here reaches the caller instead of becoming -998.
                string requestContent = JsonConvert.SerializeObject(needOriRequest);
                StringContent content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = PerformPostReq($"{m_serverURL}/Checksum/NeedOriObj", httpClient, content);
                    // Success bodies may come back as a JSON string, so every double quote is
                    // removed first: a body of "\"3\"" becomes "3", which parses to 3.
                    if (response.IsSuccessStatusCode)
                    {
                        result = int.Parse(response.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty));
                    }
                    else
                    {
                        // Error bodies are parsed exactly as received. A quoted or non-numeric
                        // body makes int.Parse throw FormatException, which the catch below turns
                        // into -998.
                        result = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    // -998 covers any exception from sending the request, reading the body or
                    // parsing it.
                    result = -998;
                    try
                    {
                        if (!System.IO.Directory.Exists("Logs"))
                        {
                            System.IO.Directory.CreateDirectory("Logs");
                        }
                        // Writes one file per failure, named by a new GUID, an underscore and a
                        // 14-digit local timestamp in yyyyMMddHHmmss form, with no extension. Only
                        // ex.Message is stored, not the stack trace.
                        System.IO.File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ex.Message);
                    }
                    catch (Exception exi)
                    {
                        // When the log write itself throws, -997 replaces -998, so the returned
                        // code no longer says whether the request failed or only the logging did.
                        result = -997;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Follows the same flow and result codes as NeedOriData, but posts the serialized
        /// CalculateChecksumRequest to Checksum/CalculateObj.
        /// </summary>
        public int CalculateChecksumData(CalculateChecksumRequest checksumRequest)
        {
            int result = -999;
            using (HttpClient httpClient = CreateHttpClient())
            {
                string requestContent = JsonConvert.SerializeObject(checksumRequest);
                StringContent content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = PerformPostReq($"{m_serverURL}/Checksum/CalculateObj", httpClient, content);
                    if (response.IsSuccessStatusCode)
                    {
                        // Quotes are stripped the same way as in NeedOriData, so a body of "\"0\""
                        // gives 0.
                        result = int.Parse(response.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty));
                    }
                    else
                    {
                        result = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    result = -998;
                    try
                    {
                        if (!System.IO.Directory.Exists("Logs"))
                        {
                            System.IO.Directory.CreateDirectory("Logs");
                        }
                        System.IO.File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ex.Message);
                    }
                    catch (Exception exi)
                    {
                        result = -997;
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Follows the same flow and result codes as NeedOriData, but posts the serialized
        /// PatchRequest to Checksum/PatchObj.
        /// </summary>
        public int PatchData(PatchRequest patchRequest)
        {
            int result = -999;
            using (HttpClient httpClient = CreateHttpClient())
            {
                string requestContent = JsonConvert.SerializeObject(patchRequest);
                StringContent content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = PerformPostReq($"{m_serverURL}/Checksum/PatchObj", httpClient, content);
                    if (response.IsSuccessStatusCode)
                    {
                        result = int.Parse(response.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty));
                    }
                    else
                    {
                        // An error body such as "-5" parses to -5, which is returned unchanged to
                        // the caller.
                        result = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    result = -998;
                    try
                    {
                        if (!System.IO.Directory.Exists("Logs"))
                        {
                            System.IO.Directory.CreateDirectory("Logs");
                        }
                        System.IO.File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ex.Message);
                    }
                    catch (Exception exi)
                    {
                        result = -997;
                    }
                }
            }
            return result;
        }

        #region OBSOLETE METHODS
        /// <summary>
        /// Result codes: the parsed body on success; the integer read from an APIResultException
        /// response; -998 for any other inner exception or an unreadable API response; -999 for an
        /// AggregateException with no inner exception; -996 for any other exception type; -997 or
        /// -995 when the log write fails on the aggregate or the other path.
        /// </summary>
        [Obsolete("Method is obsolete, please use NeedOriData()")]
        public int NeedOri(string sn, string namePrt, string guid)
        {
            int result = 0;
            try
            {
                // .Result blocks until the helper finishes and rethrows whatever the helper threw,
                // wrapped in an AggregateException. That includes a FormatException from
                // int.Parse.
                result = NeedOriPerformRequest(sn, namePrt, guid).Result;
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException != null)
                {
                    if (ex.InnerException is Libraries.API.Exceptions.APIResultException)
                    {
                        // Reads the error code from the response carried by the API exception.
                        // This blocks a second time; a body that is not a number gives -998.
                        try { result = (ex.InnerException as Libraries.API.Exceptions.APIResultException)?.GetHTTPResponseDataAsync<int>().Result ?? -998; }
                        catch (AggregateException) { result = -998; }
                    }
                    else
                    {
                        // Non-API inner exceptions, such as a FormatException from a non-numeric
                        // body, end here as -998.
                        result = -998;
                    }
                }
                else
                {
                    result = -999;
                }
                // The log is written even when an error code was read from the API response, and a
                // failed write overwrites that code with -997.
                try
                {
                    if (!System.IO.Directory.Exists("Logs"))
                    {
                        System.IO.Directory.CreateDirectory("Logs");
                    }
                    System.IO.File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ex.Message);
                }
                catch (Exception exi)
                {
                    result = -997;
                }
            }
            catch (Exception ex)
            {
                // Exceptions that are not AggregateException get their own pair of codes, -996 and
                // -995, so callers can tell them apart from failures on the aggregate path.
                result = -996;
                try
                {
                    if (!System.IO.Directory.Exists("Logs"))
                    {
                        System.IO.Directory.CreateDirectory("Logs");
                    }
                    System.IO.File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ex.Message);
                }
                catch (Exception exi)
                {
                    result = -995;
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same result mapping as NeedOri; all six strings are sent as query parameters to
        /// Checksum/Calculate.
        /// </summary>
        [Obsolete("Method is obsolete, please use CalculateChecksumData()")]
        public int CalculateChecksum(string sn, string namePrt, string guid, string needOri, string fixCks, string CVN)
        {
            int result = 0;
            try
            {
                // Blocks on the helper exactly as NeedOri does; helper exceptions arrive wrapped
                // in AggregateException.
                result = CalculateChecksumPerformRequest(sn, namePrt, guid, needOri, fixCks, CVN).Result;
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException != null)
                {
                    if (ex.InnerException is Libraries.API.Exceptions.APIResultException)
                    {
                        // Reads the error code carried by the API exception's response. If that
                        // read fails, the result is -998.
                        try { result = (ex.InnerException as Libraries.API.Exceptions.APIResultException)?.GetHTTPResponseDataAsync<int>().Result ?? -998; }
                        catch (AggregateException) { result = -998; }
                    }
                    else
                    {
                        result = -998;
                    }
                }
                else
                {
                    result = -999;
                }
                try
                {
                    if (!System.IO.Directory.Exists("Logs"))
                    {
                        System.IO.Directory.CreateDirectory("Logs");
                    }
                    System.IO.File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ex.Message);
                }
                catch (Exception exi)
                {
                    result = -997;
                }
            }
            catch (Exception ex)
            {
                result = -996;
                try
                {
                    if (!System.IO.Directory.Exists("Logs"))
                    {
                        System.IO.Directory.CreateDirectory("Logs");
                    }
                    System.IO.File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ex.Message);
                }
                catch (Exception exi)
                {
                    result = -995;
                }
            }
            return result;
        }

        /// <summary>
        /// Uses the same result mapping as NeedOri, sending sn, namePrt and guid as query
        /// parameters to Checksum/Patch.
        /// </summary>
        [Obsolete("Method is obsolete, please use PatchData()")]
        public int Patch(string sn, string namePrt, string guid)
        {
            int result = 0;
            try
            {
                result = PatchPerformRequest(sn, namePrt, guid).Result;
            }
            catch (AggregateException ex)
            {
                if (ex.InnerException != null)
                {
                    if (ex.InnerException is Libraries.API.Exceptions.APIResultException)
                    {
                        try { result = (ex.InnerException as Libraries.API.Exceptions.APIResultException)?.GetHTTPResponseDataAsync<int>().Result ?? -998; }
                        catch (AggregateException) { result = -998; }
                    }
                    else
                    {
                        result = -998;
                    }
                }
                else
                {
                    result = -999;
                }
                try
                {
                    if (!System.IO.Directory.Exists("Logs"))
                    {
                        System.IO.Directory.CreateDirectory("Logs");
                    }
                    System.IO.File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ex.Message);
                }
                catch (Exception exi)
                {
                    result = -997;
                }
            }
            catch (Exception ex)
            {
                result = -996;
                try
                {
                    if (!System.IO.Directory.Exists("Logs"))
                    {
                        System.IO.Directory.CreateDirectory("Logs");
                    }
                    System.IO.File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", ex.Message);
                }
                catch (Exception exi)
                {
                    result = -995;
                }
            }
            return result;
        }

        /// <summary>
        /// Parameters go into the URL escaped, so '&amp;', '=' or '#' in a value stays in that
        /// value. The body is parsed without stripping quotes, so a quoted number throws.
        /// </summary>
        private async Task<int> NeedOriPerformRequest(string sn, string namePrt, string guid)
        {
            int result = 0;
            using (var client = CreateHttpClient())
            {
                // ConfigureAwait(false) lets the rest of this method run without the caller's
                // synchronization context, which the caller is blocking with .Result. Reading the
                // body then blocks a second time, inside this method.
                result = int.Parse(
                    (await PerformRequestAsync(
                            HttpMethod.Post,
                            $"{m_serverURL}/Checksum/NeedOri?sn={WebUtility.UrlEncode(sn)}&namePrt={WebUtility.UrlEncode(namePrt)}&guid={WebUtility.UrlEncode(guid)}",
                            client).ConfigureAwait(false)
                    ).Content.ReadAsStringAsync().Result);
            }
            return result;
        }

        /// <summary>
        /// Builds the Calculate query from six encoded values. WebUtility.UrlEncode returns null
        /// for null, so a null or empty needOri both produce "needOri=" in the URL.
        /// </summary>
        private async Task<int> CalculateChecksumPerformRequest(string sn, string namePrt, string guid, string needOri, string fixCks, string CVN)
        {
            int result = 0;
            using (var client = CreateHttpClient())
            {
                // A body that is not a plain integer makes int.Parse throw, which fails the
                // returned task; CalculateChecksum then sees it as an AggregateException and
                // returns -998.
                result = int.Parse(
                    (await PerformRequestAsync(
                            HttpMethod.Post,
                            $"{m_serverURL}/Checksum/Calculate?sn={WebUtility.UrlEncode(sn)}&namePrt={WebUtility.UrlEncode(namePrt)}&guid={WebUtility.UrlEncode(guid)}" +
                            $"&needOri={WebUtility.UrlEncode(needOri)}&fixCks={WebUtility.UrlEncode(fixCks)}&CVN={WebUtility.UrlEncode(CVN)}",
                            client).ConfigureAwait(false)
                    ).Content.ReadAsStringAsync().Result);
            }
            return result;
        }

        /// <summary>
        /// Has the same shape as NeedOriPerformRequest, but targets the Checksum/Patch route with
        /// the three encoded parameters.
        /// </summary>
        private async Task<int> PatchPerformRequest(string sn, string namePrt, string guid)
        {
            int result = 0;
            using (var client = CreateHttpClient())
            {
                // The integer parsed here is what Patch returns on success; a parse failure
                // surfaces there as -998.
                result = int.Parse(
                    (await PerformRequestAsync(
                            HttpMethod.Post,
                            $"{m_serverURL}/Checksum/Patch?sn={WebUtility.UrlEncode(sn)}&namePrt={WebUtility.UrlEncode(namePrt)}&guid={WebUtility.UrlEncode(guid)}",
                            client).ConfigureAwait(false)
                    ).Content.ReadAsStringAsync().Result);
            }
            return result;
        }
        #endregion
    }
}
