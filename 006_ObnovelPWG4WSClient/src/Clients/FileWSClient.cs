/*
 * Calls the server's "Files" endpoints and turns each call into a synchronous method that returns
 * an integer status code, with any payload passed back through a ref parameter. The HTTP plumbing
 * comes from FileUploadWSClient: CreateHttpClient, PerformPostReq, PerformRequestAsync and
 * m_serverURL. Most methods serialize a request object to JSON, POST it, and read the body on a
 * success status. That body may be a base64 file, a JSON object or an integer; on any other status
 * the body is parsed as the integer error code. The sn/guid methods instead hand off to private
 * async helpers and block on their Result, turning the AggregateException into a code. Every
 * caught exception writes its message to a new file in a relative "Logs" folder, and the negative
 * codes from -999 to -995 show which stage failed.
 */
using Obnovel.Libraries.API.Exceptions;
using Obnovel.PWG4.WS.Client.Models;
using WSPWG4CommonResources.Data;
using Newtonsoft.Json;
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Obnovel.PWG4.WS.Client.Clients
{
    /// <summary>
    /// This class extends the FileUploadWSClient base one with all the file retrieval methods
    /// </summary>
    public class FileWSClient : FileUploadWSClient
    {
        /// <summary>
        /// Only forwards serverURL to the base constructor; every endpoint below is built by
        /// appending a path to the inherited m_serverURL.
        /// </summary>
        public FileWSClient(string serverURL) : base(serverURL)
        {
            
        }

        /// <summary>
        /// Asks the server to store the checksum file
        /// </summary>
        /// <param name="sendChecksumFileRequest">Contains the info about the checksum file to store</param>
        /// <returns></returns>
        public int SendChecksumFileData(SendChecksumFileRequest sendChecksumFileRequest)
        {
            // Every path below assigns ret, so this starting value is replaced before the method
            // returns.
            int ret = -999;

            //Compute the JSon of the request
            using (var client = CreateHttpClient())
            {
                // The whole request object goes as a UTF-8 JSON body, so the property names of
                // SendChecksumFileRequest define what the server receives.
                StringContent content = new StringContent(JsonConvert.SerializeObject(sendChecksumFileRequest), Encoding.UTF8, "application/json");
                // Placeholder only; it is replaced by the response from PerformPostReq before
                // anything reads it.
                HttpResponseMessage httpResponse = new HttpResponseMessage();

                try
                {
                    // With m_serverURL "X" the POST goes to "X/Files/SendChecksumFileObj";
                    // PerformPostReq returns the response synchronously.
                    httpResponse = PerformPostReq(string.Format("{0}/Files/SendChecksumFileObj", m_serverURL), client, content);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        // The success body is a JSON-quoted number, so quotes are removed first: a
                        // body of "\"12\"" becomes "12" and the method returns 12. Success
                        // therefore returns the server's integer, not a fixed 0.
                        ret = int.Parse(httpResponse.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty));
                    }
                    else
                    {
                        // An error body is parsed as a bare integer; if it is not a number,
                        // int.Parse throws and the catch below turns that into -998.
                        ret = int.Parse(httpResponse.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    // -998 covers any exception in the try, including transport failures and
                    // int.Parse on a non-numeric body.
                    ret = -998;
                    try
                    {
                        // "Logs" is relative, so it resolves against the process's current working
                        // directory.
                        if (!Directory.Exists("Logs"))
                        {
                            Directory.CreateDirectory("Logs");
                        }
                        // The file name is a fresh GUID plus a timestamp to the second, so two
                        // failures in the same second still get separate files. Only ex.Message is
                        // written, not the stack trace.
                        File.WriteAllText(string.Format("Logs/{0}_{1}", Guid.NewGuid().ToString(), DateTime.Now.ToString("yyyyMMddHHmmss")), ex.Message);
                    }
                    catch
                    {
                        // A failure while logging overwrites the -998, so the caller sees -997 and
                        // loses the original distinction.
                        ret = -997;
                    }
                }
            }

            return ret;
        }

        /// <summary>
        /// Returns 0 with the decoded file in fileFixed on success. On a non-success status or any
        /// exception it returns the server's code or -998/-997, and fileFixed is null.
        /// </summary>
        public int GetChecksumFileData(GetChecksumFileRequest getChecksumFileRequest, ref byte[] fileFixed)
        {
            int ret = -999;

            //Compute the JSon of the request
            using (var client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(getChecksumFileRequest), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = new HttpResponseMessage();

                try
                {
                    httpResponse = PerformPostReq(string.Format("{0}/Files/GetChecksumFileObj", m_serverURL), client, content);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        // The base64 text arrives as a JSON string, so its surrounding quotes must
                        // be stripped before decoding.
                        string base64File = httpResponse.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty);
                        // Invalid base64 makes FromBase64String throw; the catch then nulls
                        // fileFixed and returns -998.
                        fileFixed = Convert.FromBase64String(base64File);
                        ret = 0; //All successful
                    }
                    else
                    {
                        // fileFixed is cleared here, so on a non-success status the caller cannot
                        // be left holding data from an earlier call.
                        fileFixed = null;
                        ret = int.Parse(httpResponse.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    fileFixed = null;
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
        /// Same flow as GetChecksumFileData, except the success body is a JSON object deserialized
        /// directly into vrFile, without removing quotes.
        /// </summary>
        public int GetVRFileData(GetVRFileRequest getVRFileRequest, ref VRFileObject vrFile)
        {
            int ret = -999;

            //Compute the JSon of the request
            using (var client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(getVRFileRequest), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = new HttpResponseMessage();
                                
                try
                {
                    httpResponse = PerformPostReq(string.Format("{0}/Files/GetVRFileObj", m_serverURL), client, content);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        string result = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // A body of "null" deserializes to null, and ret is still 0, so callers
                        // should check vrFile as well as the code.
                        vrFile = JsonConvert.DeserializeObject<VRFileObject>(result);
                        ret = 0; //All successful
                    }
                    else
                    {
                        vrFile = null;
                        ret = int.Parse(httpResponse.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    vrFile = null;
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
        /// Blocks on SendChecksumFilePerformRequest and returns the integer it parses from the
        /// server. Failures map to codes: -999 for an aggregate with no inner exception, -998 for
        /// other inner failures, -997 if logging then fails, -996 for an exception that was not
        /// wrapped, and -995 if logging that one fails.
        /// </summary>
        public int SendChecksumFile(
            string sn,
            string guid
            )
        {
            int ret = 0;

            try
            {
                // Reading .Result wraps any exception from the async helper in an
                // AggregateException, which is why that type is caught first.
                ret = SendChecksumFilePerformRequest(sn, guid).Result;
            }
            catch (AggregateException aex)
            {
                // An APIResultException carries the server's response, whose body is read as the
                // integer code; a body that is not a number and other inner exceptions give -998,
                // and no inner exception gives -999.
                if (aex.InnerException != null)
                {
                    if (aex.InnerException is APIResultException)
                        try { ret = (aex.InnerException as APIResultException)?.GetHTTPResponseDataAsync<int>().Result ?? -998; }
                        catch (AggregateException) { ret = -998; }
                    else ret = -998;
                }
                else ret = -999;
                // The AggregateException's own message is logged here, not the inner exception's.
                try
                {
                    if (!Directory.Exists("Logs"))
                    {
                        Directory.CreateDirectory("Logs");
                    }
                    File.WriteAllText(string.Format("Logs/{0}_{1}", Guid.NewGuid().ToString(), DateTime.Now.ToString("yyyyMMddHHmmss")), aex.Message);
                }
                catch
                {
                    ret = -997;
                }
            }
            catch (Exception ex)
            {
                // Reached only by exceptions not wrapped in an AggregateException, such as one
                // thrown synchronously before the task is returned.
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
                    ret = -995;
                }
            }

            return ret;
        }

        public int GetChecksumFile(
            string sn,
            string guid,
            ref byte[] fileFixed
            )
        {
            // ret stays 0 unless a catch block runs, so 0 alone signals success.
            int ret = 0;

            try
            {
                Task<byte[]> getRetValue = GetChecksumFilePerformRequest(sn, guid);
                // fileFixed is assigned only after Result completes, so on any failure it keeps
                // the caller's original value rather than being set to null.
                fileFixed = getRetValue.Result;
            }
            catch (AggregateException aex)
            {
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
                catch
                {
                    ret = -997;
                }
            }
            catch (Exception ex)
            {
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
                    ret = -995;
                }
            }

            return ret;
        }

        /// <summary>
        /// Gets the VR file for a specific SN
        /// </summary>
        /// <param name="sn">Serial number</param>
        /// <param name="vrFile">Output VR file</param>
        /// <returns>0 no error, !0 error</returns>
        public int GetVRFile(
            string sn,
            ref VRFileObject vrFile
            )
        {
            // As in GetChecksumFile, vrFile is written only when the task completes, so a failure
            // leaves the caller's value untouched.
            int ret = 0;

            try
            {
                Task<VRFileObject> getRetValue = GetVRFilePerformRequest(sn);
                vrFile = getRetValue.Result;
            }
            catch (AggregateException aex)
            {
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
                catch
                {
                    ret = -997;
                }
            }
            catch (Exception ex)
            {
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
                    ret = -995;
                }
            }

            return ret;
        }

        /// <summary>
        /// Ask for a buffer in byte[], that contains the indicated file compressed in a ZIP format 
        /// </summary>
        /// <param name="vag">Contains the info about the file to compress</param>
        /// <param name="file">In case of success, on output it contains the compressed data</param>
        /// <returns>0 no error, !0 error</returns>
        public int GetCompressedFile(VagFileRequest vag,ref byte[] file)
        {
            // Starts at 0, so success returns 0 while failures return the server's code, -998 or
            // -997.
            int ret = 0;
            //Compute the JSon of the request
            using (var client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(vag), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = new HttpResponseMessage();

                try
                {
                    httpResponse = PerformPostReq(string.Format("{0}/Files/CompressFile", m_serverURL), client, content);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        // The base64 ZIP data comes as a JSON string; removing quotes turns
                        // "\"UEsD...\"" into plain base64 for decoding.
                        string result = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
                        // file is assigned only on success; on an error code or exception it
                        // keeps the caller's value.
                        file = System.Convert.FromBase64String(result);
                    }
                    else
                    {
                        // A non-numeric error body throws inside the try and ends as -998.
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
                        File.WriteAllText(string.Format("Logs/{0}_{1}", System.Guid.NewGuid().ToString(), System.DateTime.Now.ToString("yyyyMMddHHmmss")), ex.Message);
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
        /// Posts the clone request and, on success, places the integer the server returns in
        /// data_out; on a failure data_out keeps the caller's value.
        /// </summary>
        public int SendOnlineCloneRequest(
            OnlineCloneRequest i_request,
            ref int data_out
            )
        {
            int ret = 0;

            using (var client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(i_request), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = new HttpResponseMessage();

                try
                {
                    httpResponse = PerformPostReq(string.Format("{0}/Files/SendOnlineCloneRequest", m_serverURL), client, content);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        string result = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
                        // Quotes are removed before parsing, so either 42 or "42" in the body
                        // yields data_out = 42.
                        data_out = JsonConvert.DeserializeObject<int>(result);
                    }
                    else
                    {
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
                        File.WriteAllText(string.Format("Logs/{0}_{1}", System.Guid.NewGuid().ToString(), System.DateTime.Now.ToString("yyyyMMddHHmmss")), ex.Message);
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
        /// Posts the polling request and, on success, fills data_out with the deserialized
        /// CloneOnlineResponse; ret stays 0 on that path.
        /// </summary>
        public int GetOnlineCloneRequestState(
            OnlineClonePollingRequest i_request,
            ref CloneOnlineResponse data_out
            )
        {
            int ret = 0;

            using (var client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(i_request), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = new HttpResponseMessage();

                try
                {
                    httpResponse = PerformPostReq(string.Format("{0}/Files/GetOnlineCloneRequestState", m_serverURL), client, content);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        string result = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        // The body is deserialized as-is, with quotes intact, because it is a JSON
                        // object rather than a quoted scalar.
                        data_out = JsonConvert.DeserializeObject<CloneOnlineResponse>(result);
                    }
                    else
                    {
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
        /// Posts the polling request to Files/DeleteClonedBackup. Any success status returns 0, and
        /// other statuses return the integer from the body.
        /// </summary>
        public int DeleteOnlineCloneRequest(OnlineClonePollingRequest i_request)
        {
            int ret = 0;

            using (var client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(i_request), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = new HttpResponseMessage();

                try
                {
                    httpResponse = PerformPostReq(string.Format("{0}/Files/DeleteClonedBackup", m_serverURL), client, content);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        string result = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
                    }
                    else
                    {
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
        /// Ask the server to store the checksum information inside AWS
        /// </summary>
        /// <returns>0 no error, !0 error</returns>
        public int SendChecksumFileToAWS(SendChecksumFileRequest sendChecksumFileRequest)
        {
            // Same flow as SendChecksumFileData, but against the send-file-to-aws endpoint;
            // success returns the server's integer with quotes removed.
            int ret = -999;

            //Compute the JSon of the request
            using (var client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(sendChecksumFileRequest), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = new HttpResponseMessage();

                try
                {
                    // Only the path differs from SendChecksumFileData, so both methods depend on
                    // the same request shape.
                    httpResponse = PerformPostReq(string.Format("{0}/Files/send-file-to-aws", m_serverURL), client, content);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        ret = int.Parse(httpResponse.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty));
                    }
                    else
                    {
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
        /// Gets the checksum file created for a specific sn and guid
        /// </summary>
        /// <param name="getChecksumFileRequest">Contains the serial number and the guid</param>
        /// <param name="fileFixed">File fixed</param>
        /// <returns>0 no error, !0 error</returns>   
        public int GetChecksumFileFromAWS(GetChecksumFileRequest getChecksumFileRequest, ref byte[] fileFixed)
        {
            // Same flow as GetChecksumFileData against get-file-from-aws: 0 with decoded bytes on
            // success, and fileFixed set to null on every failure path.
            int ret = -999;

            //Compute the JSon of the request
            using (var client = CreateHttpClient())
            {
                StringContent content = new StringContent(JsonConvert.SerializeObject(getChecksumFileRequest), Encoding.UTF8, "application/json");
                HttpResponseMessage httpResponse = new HttpResponseMessage();

                try
                {
                    httpResponse = PerformPostReq(string.Format("{0}/Files/get-file-from-aws", m_serverURL), client, content);
                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        string base64File = httpResponse.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty);
                        // An invalid base64 body throws here and ends as -998 with fileFixed null.
                        fileFixed = Convert.FromBase64String(base64File);
                        ret = 0;
                    }
                    else
                    {
                        fileFixed = null;
                        ret = int.Parse(httpResponse.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    fileFixed = null;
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
        /// Asks whether the device with this serial number may use the new checksum. The answer
        /// goes in useNewChecksum on success, and the flag is left untouched on failure.
        /// </summary>
        public int CanDeviceUseNewChecksum(
            string sn,
            ref bool useNewChecksum
            )
        {
            int ret = 0;

            using (var client = CreateHttpClient())
            {
                HttpResponseMessage httpResponse = new HttpResponseMessage();
                try
                {
                    // No body is sent (content is null), and sn is placed into the query string as
                    // given.
                    httpResponse = PerformPostReq(string.Format("{0}/Files/can-device-use-new-checksum?i_serialNumber={1}", m_serverURL, sn), client, null);

                    if (httpResponse.IsSuccessStatusCode == true)
                    {
                        string result = httpResponse.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
                        // After quote removal the body must read "true" or "false"; anything else
                        // throws and becomes -998.
                        useNewChecksum = JsonConvert.DeserializeObject<bool>(result);
                    }
                    else
                    {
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
        /// Asynchronously received a request to store the Checksum file
        /// </summary>
        /// <param name="sn">Serial number</param>
        /// <param name="guid">Guid</param>
        /// <returns></returns>
        async Task<int> SendChecksumFilePerformRequest(string sn, string guid)
        {
            // Sends sn and guid as query parameters with no body and parses the response as an
            // integer. Any exception, including an APIResultException if PerformRequestAsync
            // raises one, is captured in the task and surfaces in SendChecksumFile.
            int ret = 0;

            using (var client = CreateHttpClient())
            {
                // ConfigureAwait(false) lets the continuation run without the caller's
                // synchronization context, which matters because SendChecksumFile blocks on
                // .Result.
                HttpResponseMessage httpResponse = await PerformRequestAsync(HttpMethod.Post, string.Format("{0}/Files/SendChecksumFile?sn={1}&guid={2}", m_serverURL, sn, guid), client).ConfigureAwait(false);
                // The status code is not checked here; a non-numeric body makes int.Parse throw,
                // which the caller sees as an aggregate with an inner FormatException, giving
                // -998.
                ret = int.Parse(httpResponse.Content.ReadAsStringAsync().Result);
            }

            return ret;
        }

        /// <summary>
        /// Asynchronously received a request to  get the Checksum file
        /// </summary>

        /// <returns></returns>

        async Task<byte[]> GetChecksumFilePerformRequest(string sn, string guid)
        {
            // Returns the decoded bytes; failures propagate through the task to GetChecksumFile
            // rather than being turned into codes here.
            byte[] ret = null;

            using (var client = CreateHttpClient())
            {
                HttpResponseMessage httpResponse = await PerformRequestAsync(HttpMethod.Post, string.Format("{0}/Files/GetChecksumFile?sn={1}&guid={2}", m_serverURL, sn, guid), client).ConfigureAwait(false);
                // Quotes are removed because the base64 content arrives as a JSON string.
                string result = httpResponse.Content.ReadAsStringAsync().Result.Replace("\"", string.Empty);
                ret = Convert.FromBase64String(result);
            }

            return ret;
        }

        async Task<VRFileObject> GetVRFilePerformRequest(string sn)
        {
            // Deserializes the response body straight into a VRFileObject; any exception travels
            // through the task to GetVRFile.
            VRFileObject ret = null;

            using (var client = CreateHttpClient())
            {
                HttpResponseMessage httpResponse = await PerformRequestAsync(HttpMethod.Post, string.Format("{0}/Files/GetVRFile?sn={1}", m_serverURL, sn), client).ConfigureAwait(false);
                string result = httpResponse.Content.ReadAsStringAsync().Result;
                ret = JsonConvert.DeserializeObject<VRFileObject>(result);
            }

            return ret;
        }
    }
}
