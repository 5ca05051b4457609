/*
 * Wraps the UPD endpoints of an update server as blocking calls that return integer status codes
 * instead of throwing exceptions. There are two request styles. Query-string methods hand off to a
 * private async PerformRequest helper and block on its Result, then unwrap the AggregateException.
 * The JSON-body methods (the Data, Packages and boot calls) serialize a request object and post it
 * through PerformPostReq. Both styles strip double quotes from the response body before parsing it
 * as a number or decoding it from Base64, and on failure write the exception message to a new file
 * under a relative Logs folder. ParseInfoFile turns a downloaded semicolon-separated info file
 * into the public info_file field, whose entries are s_UPDFILEINFO values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Obnovel.Libraries.API.Exceptions;
using Obnovel.PWG4.WS.Client.Models;
using Newtonsoft.Json;

namespace Obnovel.PWG4.WS.Client.Clients
{
    /// <summary>
    /// Each request method disposes the HttpClient it gets from CreateHttpClient when it finishes,
    /// and the only instance state set in this class is info_file.
    /// </summary>
    public class UPDWSClient : FileUploadWSClient
    {
        /// <summary>
        /// The server URL goes to the base class; the methods here build endpoint URLs by appending
        /// /UPD/ paths to m_serverURL.
        /// </summary>
        public UPDWSClient(string serverURL) : base(serverURL) { }

        /// <summary>
        /// Gets the Update Server Encription Seed
        /// </summary>
        public int GetSeed(ref long seed)
        {
            // Stays 0 on success. seed is assigned only when the request completes, so a failed
            // call leaves the caller's value unchanged.
            int ret = 0;
            try
            {
                Task<long> retTask = this.GetSeedPerformRequest();
                // Blocking on Result rethrows any fault of the task wrapped in an
                // AggregateException, which the first catch handles.
                seed = retTask.Result;
            }
            catch (AggregateException e)
            {
                // Code mapping: an APIResultException inner exception yields the integer the
                // server put in its error response. A failure while reading that, or any other
                // inner exception such as a FormatException from parsing, gives -998. No inner
                // exception gives -999.
                if (e.InnerException != null)
                {
                    if (e.InnerException is APIResultException)
                    {
                        try { ret = (e.InnerException as APIResultException)?.GetHTTPResponseDataAsync<int>().Result ?? int.MinValue; }
                        catch (AggregateException) { ret = -998; }
                    }
                    else
                    {
                        ret = -998;
                    }
                }
                else { ret = -999; }

                // The message goes to Logs/<new GUID>_<local time as yyyyMMddHHmmss>, relative to
                // the current working directory, so two failures in the same second still get
                // separate files. If writing fails, -997 replaces the code chosen above.
                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { ret = -997; }

            }
            catch (Exception e)
            {
                // Exceptions reaching here did not come through the task Result. They get -997,
                // and a logging failure is ignored, so the code stays -997.
                ret = -997;

                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { }

            }
            return ret;
        }
        /// <summary>
        /// Posts to /UPD/GetSeed with no body and parses the reply as a 64-bit number. For a reply
        /// of "123456" the quotes are removed and 123456 is returned. A non-numeric body makes
        /// long.Parse throw, which GetSeed reports as -998.
        /// </summary>
        private async Task<long> GetSeedPerformRequest()
        {
            long result = 0;
            // instantiate the http client, mark it for disposal
            // once its done performing the task for which it was instantiated
            using (HttpClient client = this.CreateHttpClient())
            {
                //perform the async request
                HttpResponseMessage response = await this.PerformRequestAsync(HttpMethod.Post, $"{m_serverURL}/UPD/GetSeed", client).ConfigureAwait(false);

                result = long.Parse(response.Content.ReadAsStringAsync().Result.Replace("\"",string.Empty));
            }
            return result;
        }

        /// <summary>
        /// Posts authRequest as UTF-8 JSON to /UPD/AuthObj and returns the integer in the response
        /// body. Any exception, including a parse failure, gives -998, or -997 if logging it also
        /// fails.
        /// </summary>
        public int AuthData(AuthRequest authRequest)
        {
            int retCode = -999;
            using (HttpClient client = this.CreateHttpClient())
            {

                StringContent httpContent = new StringContent(JsonConvert.SerializeObject(authRequest), Encoding.UTF8, "application/json");

                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = this.PerformPostReq($"{m_serverURL}/UPD/AuthObj", client, httpContent);
                    // A success body may be a quoted JSON string, so its quotes are stripped
                    // before parsing.
                    if (response.IsSuccessStatusCode)
                    {
                        string result = response.Content.ReadAsStringAsync().Result;
                        retCode = int.Parse(result.Replace("\"",string.Empty));
                    }
                    else
                    {
                        // Error bodies are parsed without removing quotes, so an error body must
                        // be a bare integer; anything else throws and ends as -998.
                        retCode = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    retCode = -998;

                    try
                    {
                        if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                        File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                    }
                    catch { retCode = -997; }
                }
            }
            return retCode;

        }

        /// <summary>
        /// Query-string counterpart of AuthData. sn is inserted into the /UPD/Auth URL without URL
        /// encoding, the server's integer reply is returned as is, and failures follow the same
        /// code mapping as GetSeed.
        /// </summary>
        public int Auth(string sn)
        {
            int ret = 0;
            try
            {
                ret = this.AuthPerformRequest(sn).Result;
            }
            catch (AggregateException e)
            {
                if (e.InnerException != null)
                {
                    if (e.InnerException is APIResultException)
                    {
                        try { ret = (e.InnerException as APIResultException)?.GetHTTPResponseDataAsync<int>().Result ?? int.MinValue; }
                        catch (AggregateException) { ret = -998; }
                    }
                    else
                    {
                        ret = -998;
                    }
                }
                else { ret = -999; }

                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { ret = -997; }

            }
            catch (Exception e)
            {
                ret = -997;

                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { }

            }
            return ret;
        }

        /// <summary>
        /// Returns 0 and sets updateBoot from the server's JSON boolean when the status is a
        /// success. On an error status, updateBoot keeps the caller's value and the bare integer
        /// body is returned.
        /// </summary>
        public int GetUpdateBootFlag(AbilBOOTRequest abilBOOTRequest,ref bool updateBoot)
        {
            int retCode = 0;

            using (HttpClient client = this.CreateHttpClient())
            {

                StringContent abilRequestContent = new StringContent(JsonConvert.SerializeObject(abilBOOTRequest), Encoding.UTF8, "application/json");

                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = PerformPostReq($"{m_serverURL}/UPD/get-update-boot-flag", client, abilRequestContent);

                    if (response.IsSuccessStatusCode)
                    {
                        string result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // A reply of "true" becomes true after the quotes are stripped, which
                        // JsonConvert deserializes to the bool true.
                        result = result.Replace("\"", string.Empty);
                        updateBoot = JsonConvert.DeserializeObject<bool>(result);
                    }
                    else
                    {
                        retCode = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    retCode = -998;

                    try
                    {
                        if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                        File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                    }
                    catch { retCode = -997; }
                }

            }
            return retCode;
        }

        /// <summary>
        /// Same flow as GetUpdateBootFlag against /UPD/GetAbilBOOT, but the success body is a
        /// Base64 string decoded into data_out. data_out is untouched on an error status or an
        /// exception.
        /// </summary>
        public int GetAbilBOOT(AbilBOOTRequest abilBOOTRequest, ref byte[] data_out)
        {
            int retCode = 0;

            using (HttpClient client = this.CreateHttpClient())
            {

                StringContent abilRequestContent = new StringContent(JsonConvert.SerializeObject(abilBOOTRequest), Encoding.UTF8, "application/json");

                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = PerformPostReq($"{m_serverURL}/UPD/GetAbilBOOT", client, abilRequestContent);

                    if (response.IsSuccessStatusCode)
                    {
                        string result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        result = result.Replace("\"", string.Empty);
                        // Invalid Base64 makes Convert.FromBase64String throw, which the catch
                        // turns into -998.
                        data_out = Convert.FromBase64String(result);
                    }
                    else
                    {
                        retCode = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    retCode = -998;

                    try
                    {
                        if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                        File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                    }
                    catch { retCode = -997; }
                }

            }
            return retCode;
        }

        /// <summary>
        /// Posts with no body; the reply must be an integer, optionally quoted. A parse failure
        /// faults the task and reaches Auth as an AggregateException.
        /// </summary>
        private async Task<int> AuthPerformRequest(string sn)
        {
            int result = 0;
            // instantiate the http client, mark it for disposal
            // once its done performing the task for which it was instantiated
            using (HttpClient client = this.CreateHttpClient())
            {
                //perform the async request
                HttpResponseMessage response = await this.PerformRequestAsync(HttpMethod.Post, $"{m_serverURL}/UPD/Auth?sn={sn}", client).ConfigureAwait(false);

                result = int.Parse(response.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty));
            }
            return result;
        }

        /// <summary>
        /// JSON-body version of GetUPDLengthSN. It posts to /UPD/GetUPDLengthSNObj and returns the
        /// server's integer, with the same success, error-status and exception handling as
        /// AuthData.
        /// </summary>
        public int GetUPDLengthSNData(GetUPDLengthSNRequest getUPDLengthSNRequest)
        {
            int retCode = -999;
            using (HttpClient client = this.CreateHttpClient())
            {

                StringContent httpContent = new StringContent(JsonConvert.SerializeObject(getUPDLengthSNRequest), Encoding.UTF8, "application/json");

                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = this.PerformPostReq($"{m_serverURL}/UPD/GetUPDLengthSNObj", client, httpContent);
                    if (response.IsSuccessStatusCode)
                    {
                        string result = response.Content.ReadAsStringAsync().Result;
                        retCode = int.Parse(result.Replace("\"",string.Empty));
                    }
                    else
                    {
                        retCode = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    retCode = -998;

                    try
                    {
                        if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                        File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                    }
                    catch { retCode = -997; }
                }
            }
            return retCode;


        }

        /// <summary>
        /// Blocking wrapper over GetUPDLengthSNPerformRequest. On success it returns the server's
        /// integer; failures map to -998, -999 or -997 as in GetSeed.
        /// </summary>
        public int GetUPDLengthSN(string sn, string package)
        {
            int ret = 0;
            try
            {
                ret = this.GetUPDLengthSNPerformRequest(sn, package).Result;
            }
            catch (AggregateException e)
            {
                if (e.InnerException != null)
                {
                    if (e.InnerException is APIResultException)
                    {
                        try { ret = (e.InnerException as APIResultException)?.GetHTTPResponseDataAsync<int>().Result ?? 0; }
                        catch (AggregateException) { ret = -998; }
                    }
                    else
                    {
                        ret = -998;
                    }
                }
                else { ret = -999; }

                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { ret = -997; }

            }
            catch (Exception e)
            {
                ret = -997;

                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { }

            }
            return ret;
        }

        /// <summary>
        /// The query is built by plain interpolation: sn A1 and package P2 give
        /// .../UPD/GetUPDLengthSN?sn=A1&amp;package=P2, with neither value URL-encoded.
        /// </summary>
        private async Task<int> GetUPDLengthSNPerformRequest(string sn, string package)
        {
            int result = 0;
            // instantiate the http client, mark it for disposal
            // once its done performing the task for which it was instantiated
            using (HttpClient client = this.CreateHttpClient())
            {
                //perform the async request
                HttpResponseMessage response = await this.PerformRequestAsync(HttpMethod.Post, $"{m_serverURL}/UPD/GetUPDLengthSN?sn={sn}&package={package}", client).ConfigureAwait(false);

                result = int.Parse(response.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty));
            }
            return result;
        }

        /// <summary>
        /// Same as GetUPDLengthSNData, but the request type carries no serial number and goes to
        /// /UPD/GetUPDLengthNSNObj.
        /// </summary>
        public int GetUPDLengthNSNData(UpdaPackageRequest updaPackageRequest)
        {
            int retCode = -999;
            using (HttpClient client = this.CreateHttpClient())
            {

                StringContent httpContent = new StringContent(JsonConvert.SerializeObject(updaPackageRequest), Encoding.UTF8, "application/json");

                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = this.PerformPostReq($"{m_serverURL}/UPD/GetUPDLengthNSNObj", client, httpContent);
                    if (response.IsSuccessStatusCode)
                    {
                        string result = response.Content.ReadAsStringAsync().Result;
                        retCode = int.Parse(result.Replace("\"", string.Empty));
                    }
                    else
                    {
                        retCode = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    retCode = -998;

                    try
                    {
                        if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                        File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                    }
                    catch { retCode = -997; }
                }
            }
            return retCode;


        }

        /// <summary>
        /// Variant of GetUPDLengthSN without a serial number; only package is sent in the query.
        /// </summary>
        public int GetUPDLengthNSN(string package)
        {
            int ret = 0;
            try
            {
                ret = this.GetUPDLengthNSNPerformRequest(package).Result;
            }
            catch (AggregateException e)
            {
                if (e.InnerException != null)
                {
                    if (e.InnerException is APIResultException)
                    {
                        try { ret = (e.InnerException as APIResultException)?.GetHTTPResponseDataAsync<int>().Result ?? 0; }
                        catch (AggregateException) { ret = -998; }
                    }
                    else
                    {
                        ret = -998;
                    }
                }
                else { ret = -999; }

                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { ret = -997; }

            }
            catch (Exception e)
            {
                ret = -997;

                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { }

            }
            return ret;
        }

        /// <summary>
        /// Reply handling matches GetUPDLengthSNPerformRequest: quotes stripped, then parsed as
        /// int.
        /// </summary>
        private async Task<int> GetUPDLengthNSNPerformRequest(string package)
        {
            int result = 0;
            // instantiate the http client, mark it for disposal
            // once its done performing the task for which it was instantiated
            using (HttpClient client = this.CreateHttpClient())
            {
                //perform the async request
                HttpResponseMessage response = await this.PerformRequestAsync(HttpMethod.Post, $"{m_serverURL}/UPD/GetUPDLengthNSN?package={package}", client).ConfigureAwait(false);

                result = int.Parse(response.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty));
            }
            return result;
        }

        /// <summary>
        /// Downloads the UPDFileSN data from the UPD Server
        /// </summary>
        /// <param name="file">Is the generic buffer to store the file data into - preferably BEFORE calling this routine</param>
        /// <returns>
        /// Returns 0 if no error occours, one of the specifc error code if an error occours 
        /// </returns>
        public int GetUPDFileSNData(GetUPDFileSNRequest getUPDFileSNRequest, ref byte[] file)
        {
            // Overwritten on every path: 0 after a successful decode, the server's integer on an
            // error status, and -998 or -997 after an exception.
            int retCode = -999;
            using (HttpClient client = this.CreateHttpClient())
            {

                StringContent httpContent = new StringContent(JsonConvert.SerializeObject(getUPDFileSNRequest), Encoding.UTF8, "application/json");

                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = this.PerformPostReq($"{m_serverURL}/UPD/GetUPDFileSNObj", client, httpContent);
                    if (response.IsSuccessStatusCode)
                    {
                        string result = response.Content.ReadAsStringAsync().Result;
                        result = result.Replace("\"", string.Empty);
                        // A new array is assigned, so the buffer passed in is replaced rather than
                        // filled.
                        file = Convert.FromBase64String(result);
                        retCode = 0;
                    }
                    else
                    {
                        // On failure file is set to null, so the buffer the caller passed in is no
                        // longer referenced through it.
                        file = null;
                        retCode = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    file = null;
                    retCode = -998;

                    try
                    {
                        if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                        File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                    }
                    catch { retCode = -997;}
                }

            }
            return retCode;
        }

        /// <summary>
        /// Downloads one chunk. Both offsets go into the URL path, and the decoded bytes are copied
        /// into the caller's existing array starting at startOffset. The array must already be
        /// allocated and large enough; endOffset is only sent to the server and is not used to
        /// check the chunk length.
        /// </summary>
        public int GetUPDFileSNPackages(GetUPDFileSNRequest getUPDFileSNRequest, ref byte[] file, int startOffset, int endOffset)
        {
            int retCode = -999;
            using (HttpClient client = this.CreateHttpClient())
            {

                StringContent httpContent = new StringContent(JsonConvert.SerializeObject(getUPDFileSNRequest), Encoding.UTF8, "application/json");

                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = this.PerformPostReq($"{m_serverURL}/UPD/get-upd-packages/{startOffset}/{endOffset}", client, httpContent);
                    if (response.IsSuccessStatusCode)
                    {
                        string result = response.Content.ReadAsStringAsync().Result;
                        result = result.Replace("\"", string.Empty);
                        byte[] auxFile = Convert.FromBase64String(result);
                        // Example: startOffset 4096 and a decoded chunk of 1024 bytes fill
                        // file[4096] through file[5119]. A null or too-short file makes Array.Copy
                        // throw, which the catch turns into -998.
                        Array.Copy(auxFile, 0, file, startOffset, auxFile.Length);
                        retCode = 0;
                    }
                    else
                    {
                        // Any failure nulls the caller's reference, so a loop fetching chunks must
                        // allocate file again before retrying.
                        file = null;
                        retCode = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    file = null;
                    retCode = -998;

                    try
                    {
                        if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                        File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                    }
                    catch { retCode = -997; }
                }

            }
            return retCode;
        }

        /// <summary>
        /// Blocking download by serial number and package. On success file is replaced with the
        /// decoded bytes and 0 is returned; on failure file keeps its old value and the code
        /// follows GetSeed's mapping.
        /// </summary>
        public int GetUPDFileSN(string sn, string package, ref byte[] file, string packageType = null)
        {
            int ret = 0;
            try
            {
                Task<byte[]> retTask = this.GetUPDFileSNPerformRequest(sn, package, packageType);
                file = retTask.Result;
            }
            catch (AggregateException e)
            {
                if (e.InnerException != null)
                {
                    if (e.InnerException is APIResultException)
                    {
                        try { ret = (e.InnerException as APIResultException)?.GetHTTPResponseDataAsync<int>().Result ?? 0; }
                        catch (AggregateException) { ret = -998; }
                    }
                    else
                    {
                        ret = -998;
                    }
                }
                else { ret = -999; }

                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { ret = -997; }

            }
            catch (Exception e)
            {
                ret = -997;

                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { }

            }
            return ret;
        }

        /// <summary>
        /// packageType is appended only when it is neither null nor empty. For example, sn A1,
        /// package P2 and packageType full give ?sn=A1&amp;package=P2&amp;packageType=full.
        /// </summary>
        private async Task<byte[]> GetUPDFileSNPerformRequest(string sn, string package, string packageType = null)
        {
            byte[] result = null;
            // instantiate the http client, mark it for disposal
            // once its done performing the task for which it was instantiated
            using (HttpClient client = this.CreateHttpClient())
            {
                string urlReq = $"{m_serverURL}/UPD/GetUPDFileSN?sn={sn}&package={package}";
                if (!string.IsNullOrEmpty(packageType))
                {
                    urlReq = $"{urlReq}&packageType={packageType}";
                }
                //perform the async request
                HttpResponseMessage response = await this.PerformRequestAsync(HttpMethod.Post, urlReq , client).ConfigureAwait(false);

                // The reply is a Base64 string, possibly quoted; a decoding error faults the task
                // and reaches GetUPDFileSN as -998.
                result = Convert.FromBase64String((response.Content.ReadAsStringAsync().Result).Replace("\"", string.Empty));
            }
            return result;
        }

        /// <summary>
        /// Whole-file download without a serial number. Like GetUPDFileSNData, it replaces file on
        /// success and sets it to null on failure.
        /// </summary>
        public int GetUPDFileNSNData(UpdaPackageRequest updaPackageRequest, ref byte[] file)
        {
            int retCode = -999;
            using (HttpClient client = this.CreateHttpClient())
            {

                StringContent httpContent = new StringContent(JsonConvert.SerializeObject(updaPackageRequest), Encoding.UTF8, "application/json");

                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = this.PerformPostReq($"{m_serverURL}/UPD/GetUPDFileNSNObj", client, httpContent);
                    if (response.IsSuccessStatusCode)
                    {
                        string result = response.Content.ReadAsStringAsync().Result;
                        result = result.Replace("\"", string.Empty);
                        file = Convert.FromBase64String(result);
                        retCode = 0;
                    }
                    else
                    {
                        file = null;
                        retCode = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    file = null;
                    retCode = -998;

                    try
                    {
                        if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                        File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                    }
                    catch { retCode = -997; }
                }

            }
            return retCode;
        }

        /// <summary>
        /// Chunked counterpart of GetUPDFileNSNData, posting to get-upd-packages-nsn. The rules of
        /// GetUPDFileSNPackages apply: file must be preallocated, the chunk lands at startOffset,
        /// and failure sets file to null.
        /// </summary>
        public int GetUPDFileNSNPackages(UpdaPackageRequest updaPackageRequest, ref byte[] file, int startOffset, int endOffset)
        {
            int retCode = -999;
            using (HttpClient client = this.CreateHttpClient())
            {

                StringContent httpContent = new StringContent(JsonConvert.SerializeObject(updaPackageRequest), Encoding.UTF8, "application/json");

                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = this.PerformPostReq($"{m_serverURL}/UPD/get-upd-packages-nsn/{startOffset}/{endOffset}", client, httpContent);
                    if (response.IsSuccessStatusCode)
                    {
                        string result = response.Content.ReadAsStringAsync().Result;
                        result = result.Replace("\"", string.Empty);
                        byte[] aux_file = Convert.FromBase64String(result);
                        Array.Copy(aux_file, 0, file, startOffset, aux_file.Length);
                        retCode = 0;
                    }
                    else
                    {
                        file = null;
                        retCode = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception e)
                {
                    file = null;
                    retCode = -998;

                    try
                    {
                        if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                        File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                    }
                    catch { retCode = -997; }
                }

            }
            return retCode;
        }

        /// <summary>
        /// Blocking wrapper over GetUPDFileNSNPerformRequest; file changes only when the request
        /// succeeds.
        /// </summary>
        public int GetUPDFileNSN(string package, ref byte[] file)
        {
            int ret = 0;
            try
            {
                Task<byte[]> retTask = this.GetUPDFileNSNPerformRequest(package);

                file = retTask.Result;
            }
            catch (AggregateException e)
            {
                if (e.InnerException != null)
                {
                    if (e.InnerException is APIResultException)
                    {
                        try { ret = (e.InnerException as APIResultException)?.GetHTTPResponseDataAsync<int>().Result ?? 0; }
                        catch (AggregateException) { ret = -998; }
                    }
                    else
                    {
                        ret = -998;
                    }
                }
                else { ret = -999; }

                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { ret = -997; }

            }
            catch (Exception e)
            {
                ret = -997;

                try
                {
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { }

            }
            return ret;
        }
        /// <summary>
        /// Posts to /UPD/GetUPDFileNSN with only package in the query and decodes the quoted Base64
        /// reply.
        /// </summary>
        private async Task<byte[]> GetUPDFileNSNPerformRequest(string package)
        {
            byte[] result = null;
            // instantiate the http client, mark it for disposal
            // once its done performing the task for which it was instantiated
            using (HttpClient client = this.CreateHttpClient())
            {
                //perform the async request
                HttpResponseMessage response = await this.PerformRequestAsync(HttpMethod.Post, $"{m_serverURL}/UPD/GetUPDFileNSN?package={package}", client).ConfigureAwait(false);

                result = Convert.FromBase64String((response.Content.ReadAsStringAsync().Result).Replace("\"", string.Empty));
            }
            return result;
        }

        /// <summary>
        /// Parsed contents of an info file. Prod and Version come from a header line, and FilesList
        /// holds one entry per file line in file order. FilesList starts empty, so it is not null
        /// after construction.
        /// </summary>
        public class INFO_FILE
        {
            public string Prod;
            public string Version;

            public List<s_UPDFILEINFO> FilesList = new List<s_UPDFILEINFO>();
            public INFO_FILE() { }
        }

        /// <summary>
        /// Replaced with a new INFO_FILE at the start of each ParseInfoFile call and set to null if
        /// parsing throws, so after a failure none of the partial parse is kept.
        /// </summary>
        public INFO_FILE info_file;

        /// <summary>
        /// Decodes the bytes as ASCII text, one record per line, with fields split on ';'. Returns
        /// 0 on success. Any exception gives -999 with info_file null, or -997 if logging it also
        /// fails.
        /// </summary>
        public int ParseInfoFile(byte[] infoFile)
        {
            int retCode = 0;

            info_file = new INFO_FILE();

            try
            {
                // The whole array is read; the ASCII encoding decodes bytes above 127 as '?'.
                StreamReader sr = new StreamReader(new MemoryStream(infoFile, 0, infoFile.Length), System.Text.Encoding.ASCII);

                while (!sr.EndOfStream)
                {
                    var line = sr.ReadLine();
                    // Blank lines and lines starting with # are skipped.
                    if ((!string.IsNullOrEmpty(line)) && (!line.StartsWith("#")))
                    {
                        s_UPDFILEINFO file_info;
                        string[] fields = line.Split(';');

                        if (fields.Length >= 2)
                        {
                            // A header line starts with one of the five release tags and sets Prod
                            // and Version from the next two fields. It needs at least three
                            // fields, otherwise the indexing throws and the parse returns -999.
                            if (fields[0].Equals("PROD") || fields[0].Equals("DEV") || fields[0].Equals("RC") || fields[0].Equals("ALPHA") || fields[0].Equals("BETA"))
                            {
                                info_file.Prod = fields[1];
                                info_file.Version = fields[2];
                            }
                            else
                            {
                                // Every other line is a file entry with five fields: type, path,
                                // MD5, decimal size and hex CRC32. For example,
                                // BIN;fw.bin;abc;1024;0x1A2B3C4D gives Size 1024 and CRC32
                                // 0x1A2B3C4D.
                                file_info = new s_UPDFILEINFO
                                {
                                    Type = fields[0]
                                };
                                // Prod must already be set by an earlier header line, otherwise
                                // this throws and the parse fails. For SP_ products the path field
                                // is split at backslashes: en\app.bin gives Lang en and
                                // PathFileName app.bin, and only the first two parts are kept.
                                if (info_file.Prod.StartsWith("SP_"))
                                {
                                    file_info.Lang = fields[1].Split('\\')[0];
                                    file_info.PathFileName = fields[1].Split('\\')[1];
                                }
                                else
                                {
                                    file_info.PathFileName = fields[1];
                                }

                                file_info.MD5 = fields[2];
                                // Spaces are trimmed first; an invalid or out-of-range size throws
                                // and fails the whole parse.
                                file_info.Size = Convert.ToInt32(fields[3].Trim(), 10);
                                // Update starts false. Id, PackageID and Folder are not set by the
                                // parser and keep their defaults.
                                file_info.Update = false;
                                // Convert.ToUInt32 with base 16 also accepts the prefix "0x".
                                file_info.CRC32 = Convert.ToUInt32(fields[4].Trim(), 16);

                                info_file.FilesList.Add(file_info);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                info_file = null;
                retCode = -999;

                try
                {
                    // As in the network methods, the Logs directory is created first.
                    if (!Directory.Exists("Logs")) { Directory.CreateDirectory("Logs"); }
                    File.WriteAllText($"Logs/{Guid.NewGuid().ToString()}_{DateTime.Now.ToString("yyyyMMddHHmmss")}", e.Message);
                }
                catch { retCode = -997; }

            }
            return retCode;
        }

        /// <summary>
        /// Describes one file listed in an info file. As a struct it is copied on assignment, so
        /// changing an entry read from FilesList changes only the copy unless it is stored back.
        /// </summary>
        public struct s_UPDFILEINFO
        {
            public int Id;
            public string Type;
            public string PathFileName;
            public string Lang;
            public string MD5;
            public int Size;
            public bool Update;
            public UInt32 CRC32;
            public string PackageID;
            public string Folder;

            public override string ToString()
            {
                // Example output: app.bin - Update, P1, bin. A null PackageID or Folder appears as
                // empty text.
                return $"{PathFileName} - {(Update ? "Update" : "No update")}, {PackageID}, {Folder}";
            }
        }

    }
}
