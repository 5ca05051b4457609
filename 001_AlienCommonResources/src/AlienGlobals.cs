using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;
using AlienCommonResources.Devices;
using AlienCommonResources.Events;
using AlienCommonResources.Model;
using DeviceCommunication;
using Newtonsoft.Json;
using Obnovel.PWG4.WS.Client.Clients;
using Obnovel.PWG4.WS.Client.Models;

namespace AlienCommonResources
{
    /// <summary>
    /// The suite's shared state and helpers: the device manager, the events through which the UI
    /// hears from the device code, folders, settings and the services' address.
    /// </summary>
    public static class AlienGlobals
    {
        #region Device and UI

        public static DeviceManager DeviceManager { get; set; }
        public static ConnectDeviceEvent connectDeviceEvent { get; } = new ConnectDeviceEvent();
        public static LongOperationHelper longOperationHelper { get; } = new LongOperationHelper();

        public const string DESTINATION_DEVICE_PANEL = "DEVICE_PANEL";
        public const string DESTINATION_LONG_OPERATION_HELPER = "LONG_OPERATION_HELPER";

        public static string LastFunction { get; set; }
        public static int ConnectDevicesNum { get; set; }
        public static uint DeviceLocID { get; set; }
        public static int CurrentOpenManuals { get; set; }

        public static event EventHandler<TemperatureChanged> TemperatureUpdated;

        public static void FireTemperatureChanged(object sender, TemperatureChanged e) => TemperatureUpdated?.Invoke(sender, e);

        /// <summary>Same values, in the same order, as the service's states, plus NO_INTERNET.</summary>
        public enum DeviceActivationStates { SERVICE_UNAVAILABLE, NOT_REG_NOT_ACT, REG_NOT_ACT, NOT_REG_ACT, REG_ACT, NO_INTERNET }

        public class SSORegistration
        {
            public bool IsRegistered { get; set; }
            public string Token { get; set; }
        }

        public static SSORegistration SSODeviceRegistration { get; set; }

        #endregion

        #region Folders and settings

        public static string RootDir { get; set; } = AppDomain.CurrentDomain.BaseDirectory;
        public static string BinDir { get; set; } = Path.Combine(RootDir, "bin");
        public static string DllDir { get; set; } = Path.Combine(RootDir, "dll");
        public static string UpdateDir { get; set; } = Path.Combine(RootDir, "update");
        public static string TempDir { get; set; } = Path.Combine(RootDir, "temp");
        public static string DatabaseDir { get; set; } = Path.Combine(RootDir, "db");

        /// <summary>The culture of the texts, e.g. "en-US".</summary>
        public static string Language { get; set; } = "en-US";

        public static string MAINWINDOW_LAST_SIZE { get; set; }
        public static double MAINWINDOW_LAST_WIDTH { get; set; }
        public static double MAINWINDOW_LAST_HEIGHT { get; set; }

        public static bool VehiclesList_Brand_IsChecked, VehiclesList_Model_IsChecked, VehiclesList_Version_IsChecked,
            VehiclesList_EngineManufacturer_IsChecked, VehiclesList_EngineModel_IsChecked, VehiclesList_EngineCode_IsChecked,
            VehiclesList_CM3_IsChecked, VehiclesList_Fuel_IsChecked, VehiclesList_Emissions_IsChecked, VehiclesList_ECUType_IsChecked,
            VehiclesList_ECU_IsChecked, VehiclesList_KW_IsChecked, VehiclesList_PS_IsChecked, VehiclesList_HP_IsChecked, VehiclesList_NM_IsChecked;

        public static List<AlienVersions> Versions { get; } = new List<AlienVersions>();

        #endregion

        #region Services and connection

        /// <summary>The web service's base URL: ALIEN_WS_URL, else the stand-in's default address.</summary>
        public static string WS_URL { get; set; } = Environment.GetEnvironmentVariable("ALIEN_WS_URL") ?? "http://127.0.0.1:5080";

        public const string CONN_STATUS_OK = "CONN_STATUS_OK";
        public const string CONN_STATUS_ERROR = "CONN_STATUS_ERROR";
        /// <summary>The service endpoint the connection test posts to.</summary>
        public const string CONN_STATUS_ENTRY_POINT = "UPD/GetSeed";

        public static BackgroundWorker ConnectionWorker { get; set; }

        /// <summary>Pings the host (ALIEN_PING_HOST replaces it).</summary>
        public static bool CheckConnectionStatus(string host)
        {
            try
            {
                using var ping = new Ping();
                return ping.Send(Environment.GetEnvironmentVariable("ALIEN_PING_HOST") ?? host, 3000).Status == IPStatus.Success;
            }
            catch (PingException)
            {
                return false;
            }
        }

        /// <summary>Asks an NTP server (host[:port]; ALIEN_NTP_SERVER replaces it) for the time; true when it answers.</summary>
        public static async Task<bool> GetNetworkTime(string server)
        {
            string[] address = (Environment.GetEnvironmentVariable("ALIEN_NTP_SERVER") ?? server).Split(':');
            byte[] request = new byte[48];
            request[0] = 0x1B; // version 3, client
            try
            {
                using var udp = new UdpClient();
                udp.Connect(address[0], address.Length > 1 ? int.Parse(address[1]) : 123);
                await udp.SendAsync(request, request.Length);
                Task<UdpReceiveResult> receive = udp.ReceiveAsync();
                if (await Task.WhenAny(receive, Task.Delay(5000)) != receive) return false;
                byte[] reply = (await receive).Buffer;
                // A server's answer (mode 4) with a transmit time.
                return reply.Length >= 48 && (reply[0] & 0x07) == 4 && BitConverter.ToUInt32(reply, 40) != 0;
            }
            catch (Exception e) when (e is SocketException || e is FormatException)
            {
                return false;
            }
        }

        /// <summary>Posts to the entry point of the service at url; Up when it answers with success.</summary>
        public static PeerConnectionStatus GetPeerConnectionStatus(string url, string entryPoint)
        {
            var status = new PeerConnectionStatus();
            try
            {
                using var client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                using HttpResponseMessage response = client.PostAsync($"{url.TrimEnd('/')}/{entryPoint}", null).GetAwaiter().GetResult();
                status.Status = response.IsSuccessStatusCode ? PeerStatus.Up : PeerStatus.Down;
            }
            catch (Exception e) when (e is HttpRequestException || e is TaskCanceledException || e is UriFormatException || e is InvalidOperationException)
            {
                status.Status = PeerStatus.Down;
            }
            return status;
        }

        /// <summary>Sends a message to the suite as the current device.</summary>
        public static int SendSuiteMessage(string message)
            => SendSuiteMessageWithObject("WS_LOG", message, GetCleanSerialNumber(DeviceManager?.device?.SerialNumber));

        /// <summary>Sends a message to the suite, serialized as its Object.</summary>
        public static int SendSuiteMessageWithObject(string type, string message, string serialNumber)
            => new CFGWSClient(WS_URL).SendSuiteMessage(new SendMessageRequest { TypeDescription = type, Object = JsonConvert.SerializeObject(message), SerialNumber = serialNumber });

        #endregion

        #region Texts and log

        private static readonly ConcurrentDictionary<string, Dictionary<string, string>> s_stringTables = new ConcurrentDictionary<string, Dictionary<string, string>>();
        private static readonly object s_logLock = new object();

        /// <summary>The text of key in the current language's string table (Lang/&lt;culture&gt;.xaml), or the key itself.</summary>
        public static string GetTranslation(string key)
        {
            Dictionary<string, string> table = s_stringTables.GetOrAdd(Language, culture =>
            {
                var texts = new Dictionary<string, string>();
                string path = new LangUtils().GetLocXAMLFilePath(culture);
                if (!File.Exists(path)) return texts;
                var xaml = new XmlDocument();
                xaml.Load(path);
                foreach (XmlElement entry in xaml.DocumentElement.ChildNodes.OfType<XmlElement>())
                {
                    string name = entry.GetAttribute("Key", "http://schemas.microsoft.com/winfx/2006/xaml");
                    if (name != "") texts[name] = entry.InnerText;
                }
                return texts;
            });
            return table.TryGetValue(key, out string text) ? text : key;
        }

        /// <summary>The device's message for a result code, from the language's N_xxx.bin in BinDir.</summary>
        public static string GetMessageFromResultCode(ResultCode resultCode)
        {
            var messages = new Language();
            try
            {
                messages.SetLanguage(Language);
            }
            catch (Exception e) when (e is IOException || e is KeyNotFoundException || e is ArgumentException)
            {
                // Without a file, Language answers with its own "UMxx:xxxx" text.
            }
            return messages.Language_GetMessageLng((ushort)resultCode.m_number, (ushort)(resultCode.m_number >> 16));
        }

        /// <summary>Appends a line to RootDir/Log/Alien_yyyyMMdd.log.</summary>
        public static void WriteLog(string message)
        {
            lock (s_logLock)
            {
                string folder = Path.Combine(RootDir, "Log");
                Directory.CreateDirectory(folder);
                File.AppendAllText(Path.Combine(folder, $"Alien_{DateTime.Now:yyyyMMdd}.log"), $"{DateTime.Now:HH:mm:ss:fff} - {message}{Environment.NewLine}");
            }
        }

        #endregion

        #region Conversions

        /// <summary>The serial number without padding, spaces or control characters.</summary>
        public static string GetCleanSerialNumber(string serialNumber)
            => new string((serialNumber ?? "").Where(c => char.IsLetterOrDigit(c) || c == '-' || c == '_').ToArray());

        /// <summary>"01.51.00" gives 15100, comparable with an info.upd version; 0 when it is not a version.</summary>
        public static int ConvertVersionToCheckDownload(string version)
        {
            string[] parts = (version ?? "").Split('.');
            int result = 0;
            for (int i = 0; i < 3; i++)
            {
                int part = 0;
                if (i < parts.Length && !int.TryParse(parts[i], out part)) return 0;
                result = result * 100 + part;
            }
            return result;
        }

        /// <summary>The file name under which a protocol is imported, e.g. 3500 gives "3500.prt".</summary>
        public static string ComposePrtName(int protocol) => $"{protocol:D4}.prt";

        public static ushort GetWordLH(byte[] data, int offset) => (ushort)(data[offset] | data[offset + 1] << 8);

        public static uint GetDWordLH(byte[] data, int offset) => (uint)(GetWordLH(data, offset) | GetWordLH(data, offset + 2) << 16);

        #endregion
    }
}
