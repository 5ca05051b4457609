/*
 * Queries device services on the server at m_serverURL: activation status, recode permission,
 * subscription info (plain and suite), customer code and a one-time password. Each method
 * serializes its request model to JSON, posts it through PerformPostReq on a new HttpClient and,
 * on a success status, decodes the body into its ref parameter and returns 0. On an error status,
 * the body is parsed as an integer code and returned. An exception inside the try gives -998, or
 * -997 when the Logs file cannot be written. Ref parameters are assigned only on the success path,
 * so in every other case they keep whatever value the caller passed.
 */
#nullable disable
using Obnovel.PWG4.WS.Client.Enumerators;
using Obnovel.PWG4.WS.Client.Models;
using Newtonsoft.Json;
using System;
using System.Net.Http;
using System.Text;
using WSPWG4CommonResources.Data;

namespace Obnovel.PWG4.WS.Client.Clients
{
    public class DeviceWSClient : FileUploadWSClient
    {
        public DeviceWSClient(string serverURL) : base(serverURL)
        {
        }

        /// <summary>
        /// Returns 0 with status set on success. A non-numeric error body, for example an HTML
        /// page, throws in int.Parse and yields -998 with status unchanged.
        /// </summary>
        public int GetDeviceActivationStatus(DeviceStatusRequest i_request, ref DeviceActivationStates status)
        {
            // Starts at 0, which is the success code, because the success branch never assigns a
            // code.
            int result = 0;
            using (HttpClient httpClient = CreateHttpClient())
            {
                string requestContent = JsonConvert.SerializeObject(i_request);
                StringContent content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = PerformPostReq($"{m_serverURL}/Device/get-activation-status", httpClient, content);
                    if (response.IsSuccessStatusCode)
                    {
                        // Every double quote in the body is removed, not only the enclosing pair,
                        // and the remaining text is deserialized as DeviceActivationStates.
                        string r = response.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
                        status = JsonConvert.DeserializeObject<DeviceActivationStates>(r);
                    }
                    else
                    {
                        // Error bodies must be a bare integer; a quoted one throws and ends as
                        // -998.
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
                        // Uses the same log naming as the checksum client: a relative Logs folder,
                        // and a GUID plus a yyyyMMddHHmmss timestamp per failure.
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
        /// With quotes removed, a body of "\"true\"" becomes true and parses as a JSON boolean. A
        /// body that is not a valid boolean throws, returns -998 and leaves canRecode as passed.
        /// </summary>
        public int GetCanRecodeValue(DeviceStatusRequest i_request, ref bool canRecode)
        {
            int result = 0;
            using (HttpClient httpClient = CreateHttpClient())
            {
                string requestContent = JsonConvert.SerializeObject(i_request);
                StringContent content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = PerformPostReq($"{m_serverURL}/Device/get-can-recode-value", httpClient, content);
                    if (response.IsSuccessStatusCode)
                    {
                        string r = response.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
                        canRecode = JsonConvert.DeserializeObject<bool>(r);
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
        /// The code lives in SWresult because the ref parameter already holds the name result. On
        /// success, the body is deserialized into a SubscriptionResult with its quotes kept.
        /// </summary>
        public int GetDeviceSubscription(SubscriptionRequest i_request, ref SubscriptionResult result)
        {
            int SWresult = 0;
            using (HttpClient httpClient = CreateHttpClient())
            {
                string requestContent = JsonConvert.SerializeObject(i_request);
                StringContent content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = PerformPostReq($"{m_serverURL}/Subscriptions/get-subscription-info", httpClient, content);
                    if (response.IsSuccessStatusCode)
                    {
                        string r = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        result = JsonConvert.DeserializeObject<SubscriptionResult>(r);
                    }
                    else
                    {
                        // An error status returns the parsed body in SWresult and leaves the
                        // caller's result object untouched.
                        SWresult = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    SWresult = -998;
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
                        SWresult = -997;
                    }
                }
            }
            return SWresult;
        }

        /// <summary>
        /// Same as GetDeviceSubscription, including quotes kept and the same codes, but posts to
        /// Subscriptions/get-subscription-info-suite.
        /// </summary>
        public int GetDeviceSubscriptionForSuite(SubscriptionRequest i_request, ref SubscriptionResult result)
        {
            int SWresult = 0;
            using (HttpClient httpClient = CreateHttpClient())
            {
                string requestContent = JsonConvert.SerializeObject(i_request);
                StringContent content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = PerformPostReq($"{m_serverURL}/Subscriptions/get-subscription-info-suite", httpClient, content);
                    if (response.IsSuccessStatusCode)
                    {
                        string r = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        result = JsonConvert.DeserializeObject<SubscriptionResult>(r);
                    }
                    else
                    {
                        SWresult = int.Parse(response.Content.ReadAsStringAsync().Result);
                    }
                }
                catch (Exception ex)
                {
                    SWresult = -998;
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
                        SWresult = -997;
                    }
                }
            }
            return SWresult;
        }

        /// <summary>
        /// On success, customerCode holds the JSON-decoded string, so escape sequences in the body
        /// are resolved, unlike the raw text GetDeviceOTP keeps.
        /// </summary>
        public int GetCustomerCode(CustomerCodeRequest i_request, ref string customerCode)
        {
            int result = 0;
            using (HttpClient httpClient = CreateHttpClient())
            {
                string requestContent = JsonConvert.SerializeObject(i_request);
                StringContent content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = PerformPostReq($"{m_serverURL}/Device/get-customer-code", httpClient, content);
                    if (response.IsSuccessStatusCode)
                    {
                        // The code arrives as a JSON string and is deserialized with its quotes.
                        string r = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        customerCode = JsonConvert.DeserializeObject<string>(r);
                    }
                    else
                    {
                        // As in the other methods, an error body that is not a bare integer throws
                        // here and is reported as -998.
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
        /// Posts the AuthRequest to Manuals/generate-otp. On success, otpString is the raw body
        /// with every double quote removed, so a body of "\"482913\"" gives 482913. JSON escapes
        /// are not decoded.
        /// </summary>
        public int GetDeviceOTP(AuthRequest i_request, ref string otpString)
        {
            int result = 0;
            using (HttpClient httpClient = CreateHttpClient())
            {
                string requestContent = JsonConvert.SerializeObject(i_request);
                StringContent content = new StringContent(requestContent, Encoding.UTF8, "application/json");
                HttpResponseMessage response = new HttpResponseMessage();
                try
                {
                    response = PerformPostReq($"{m_serverURL}/Manuals/generate-otp", httpClient, content);
                    if (response.IsSuccessStatusCode)
                    {
                        // Any quote characters inside the OTP text are removed along with the
                        // enclosing pair.
                        otpString = response.Content.ReadAsStringAsync().GetAwaiter().GetResult().Replace("\"", string.Empty);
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
                        // -997 replaces -998 when the log write fails; otpString stays as the
                        // caller passed it in either case.
                        result = -997;
                    }
                }
            }
            return result;
        }
    }
}
