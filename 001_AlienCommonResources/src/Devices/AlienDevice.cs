using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using DeviceCommunication;
using Obnovel.PWG4.WS.Client.Clients;
using Obnovel.PWG4.WS.Client.Models;
using WSPWG4CommonResources.Data;
using static DeviceCommunication.DeviceCommunication;
using ServiceActivationStates = Obnovel.PWG4.WS.Client.Enumerators.DeviceActivationStates;

namespace AlienCommonResources.Devices
{
    /// <summary>
    /// One programming device: its operations go to the device through DeviceCommunication, its
    /// questions go to the web service (AlienGlobals.WS_URL) with its serial number and signature.
    /// </summary>
    public class AlienDevice
    {
        /// <summary>GetDeviceSubscription's answer when the service cannot be reached.</summary>
        public const int SERVICE_UNREACHABLE = -887;
        /// <summary>The device's message that a seed-and-key exchange waits for the server.</summary>
        public const uint MESSAGE_SEED_KEY = 32784;
        /// <summary>The service's code for a request that never reached it.</summary>
        private const int REQUEST_FAILED = -998;

        private readonly ICommunication m_comm;
        private readonly uint m_locId;
        private readonly DeviceCommunication.DeviceCommunication m_device = new DeviceCommunication.DeviceCommunication();
        private WakeUpThread m_wakeUpThread;
        private string m_info, m_otp;
        private byte[] m_abl;
        private bool m_canRecode;

        public string SerialNumber { get; private set; }
        public string SerialNumberBoot { get; private set; }
        public string FMWVersion { get; private set; }
        public string FMWVersionForUpdates { get; private set; }
        public string BOOTVersionForUpdates { get; private set; }
        public byte[] Signature { get; private set; }
        public SubscriptionResult Subscription { get; set; }

        /// <summary>The device's progress and messages while it works.</summary>
        public event EventHandler<ProcessEventArgs> ECUProcessChanged;

        public AlienDevice(ICommunication i_comm, uint i_locId)
        {
            m_comm = i_comm;
            m_locId = i_locId;
            m_device.ProcessChanged += (sender, e) => ECUProcessChanged?.Invoke(this, e);
        }

        private FileWS SignFile => new FileWS { Name = "signFile", Data = Signature };

        #region Session

        /// <summary>Opens this device's own session at its location.</summary>
        public ResultCode ConnectDevice()
        {
            ResultCode result = m_device.DeviceInitializeCommunication(m_comm);
            return result.ResultCodeIsCorrect() ? m_device.DeviceConnect(m_locId) : result;
        }

        /// <summary>Stops the polling thread and, when asked, closes the session.</summary>
        public void Terminate(bool i_disconnect)
        {
            m_wakeUpThread?.RequestStop();
            m_wakeUpThread = null;
            if (i_disconnect) m_device.DeviceDisconnect();
        }

        public ResultCode GetPresentWithStatus(ref Dictionary<Presents, PresentStates> io_presents)
        {
            io_presents ??= new Dictionary<Presents, PresentStates>();
            return m_device.GetPresentWithStatus(io_presents);
        }

        public ResultCode GetDeviceSerialNumberBoot()
        {
            string serial = SerialNumberBoot;
            ResultCode result = m_device.GetDeviceSerialNumberBoot(ref serial);
            SerialNumberBoot = serial;
            return result;
        }

        public ResultCode DeviceCheckMemory() => m_device.DeviceCheckMemory();
        public ResultCode ChangeSession(OSType i_os) => m_device.ChangeSession(i_os);
        public ResultCode DeviceReset() => m_device.DeviceReset();
        public ResultCode ExitBootMode() => m_device.ExitBootMode();
        public ResultCode ReadyToReceive() => m_device.ReadyToReceive();
        public ResultCode SetLanguage(string i_language) => m_device.SetLanguage(i_language);

        /// <summary>Reads the serial number, the versions and the signature of the running application.</summary>
        public ResultCode InitializeDevice()
        {
            string serial = null, fmw = null, fmwForUpdates = null, bootForUpdates = null;
            ResultCode result = m_device.GetIdentity(ref serial, ref fmw, ref fmwForUpdates, ref bootForUpdates);
            if (!result.ResultCodeIsCorrect()) return result;
            (SerialNumber, FMWVersion, FMWVersionForUpdates, BOOTVersionForUpdates) = (serial, fmw, fmwForUpdates, bootForUpdates);
            return GetDeviceSignature(false);
        }

        /// <summary>Whether the boot version is at least the one given, or exactly it.</summary>
        public bool CheckBOOTVersionBeforeSendingCommand(int i_version, bool i_exactVersion)
        {
            int version = VersionNumber(BOOTVersionForUpdates);
            return i_exactVersion ? version == i_version : version >= i_version;
        }

        /// <summary>Whether the firmware version is at least the one given (146 means 1.46).</summary>
        public bool CheckFMWVersionBeforeSendingCommand(int i_version) => VersionNumber(FMWVersionForUpdates) >= i_version;

        /// <summary>Major and minor: "01.46.00" gives 146.</summary>
        private static int VersionNumber(string i_version) => AlienGlobals.ConvertVersionToCheckDownload(i_version) / 100;

        #endregion

        #region Device data

        public int GetMACs(ref string o_macs) => m_device.GetMACs(ref o_macs).m_number;

        public ResultCode GetDeviceSignature(bool i_fromBoot)
        {
            byte[] signature = Signature;
            ResultCode result = m_device.GetDeviceSignature(i_fromBoot, ref signature);
            Signature = signature;
            return result;
        }

        public ResultCode WriteCFG(byte[] i_cfg) => m_device.WriteCFG(i_cfg);

        public ResultCode CheckCFG()
        {
            uint crc = 0;
            return m_device.CheckCFG(ref crc);
        }

        public ResultCode GetDeviceInfo() => m_device.GetDeviceInfo(ref m_info);
        public ResultCode GetABL() => m_device.GetABL(ref m_abl);
        public ResultCode SetSWVersion(int i_major, int i_minor, int i_build) => m_device.SetSWVersion(i_major, i_minor, i_build);
        public ResultCode GetLogs(List<string> o_logs) => m_device.GetLogs(o_logs);
        public ResultCode CheckPowerSupply(ref bool o_powered) => m_device.CheckPowerSupply(ref o_powered);
        public ResultCode GetTemperature(ref float o_temperature) => m_device.GetTemperature(ref o_temperature);
        public ResultCode GetOperationID(ref string o_id) => m_device.GetOperationID(ref o_id);

        /// <summary>The files installed on the device with their CRC-32; left null when it cannot be read.</summary>
        public ResultCode CheckAndExportReportFile(ref List<ReportLineData> o_report)
        {
            var report = new List<ReportLineData>();
            ResultCode result = m_device.GetReport(report);
            if (result.ResultCodeIsCorrect()) o_report = report;
            return result;
        }

        #endregion

        #region Updates

        public ResultCode UpdateAOS(byte[] i_image, string i_name) => m_device.UpdateAOS(i_image, i_name, false);
        public ResultCode UpdateAOSAlreadyInBoot(byte[] i_image, string i_name) => m_device.UpdateAOS(i_image, i_name, true);
        public ResultCode UpdateBOOT(byte[] i_image, string i_name) => m_device.UpdateBOOT(i_image, i_name);

        /// <summary>Installs on the device every file the update left in UpdateDir, named by its path there.</summary>
        public ResultCode ImportFMWFiles()
        {
            ResultCode result = new ResultCode(0);
            if (!Directory.Exists(AlienGlobals.UpdateDir)) return result;
            foreach (string file in Directory.EnumerateFiles(AlienGlobals.UpdateDir, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                string name = Path.GetRelativePath(AlienGlobals.UpdateDir, file).Replace('\\', '/');
                result = m_device.ImportFile(File.ReadAllBytes(file), name);
                if (!result.ResultCodeIsCorrect()) break;
            }
            return result;
        }

        #endregion

        #region Protocols and ECU

        public ResultCode SetOperationMode(OperationMode i_mode) => m_device.SetOperationMode(i_mode);
        public ResultCode ImportProtocol(byte[] i_protocol, string i_name) => m_device.ImportProtocol(i_protocol, i_name);
        public ResultCode StartProtocol(int i_protocol, bool i_connectECU = true) => m_device.StartProtocol(i_protocol, i_connectECU);
        public ResultCode SetCommand(uint i_command, int i_param1, int i_param2) => m_device.SetCommand(i_command, i_param1, i_param2);
        public ResultCode GetStatus(ref ST_STATUS o_status) => m_device.GetStatus(ref o_status);

        /// <summary>
        /// The device's result of a command: errorCode is the command (four hex digits and ':')
        /// followed by the device's code, e.g. "0500:8000".
        /// </summary>
        public ResultCode BuildDeviceMessage(uint i_command, int i_param, int i_protocol, ref string o_errorCode, ref string o_dpValue, ref string o_description)
        {
            ushort code = 0;
            ResultCode result = m_device.GetCommandResult(i_command, i_param, i_protocol, ref code, ref o_dpValue, ref o_description);
            if (result.ResultCodeIsCorrect()) o_errorCode = $"{i_command:X4}:{code:X4}";
            return result;
        }

        public ResultCode ReadECU(ref TD_MICRO_INFO o_micro, ref TD_EXTFLASH_INFO o_flash, ref ST_PLUGIN_INFO o_plugin) => m_device.ReadECU(ref o_micro, ref o_flash, ref o_plugin);
        public ResultCode ReadMicro(ref byte[] o_data, bool i_withProgress, bool i_shadows) => m_device.ReadMicro(ref o_data, i_withProgress, i_shadows);
        public ResultCode ReadFlash(ref byte[] o_data, bool i_withProgress) => m_device.ReadFlash(ref o_data, i_withProgress);
        public ResultCode ReadEeprom(ref byte[] o_data, bool i_withProgress) => m_device.ReadEeprom(ref o_data, i_withProgress);

        /// <summary>Ends the ECU session and sends the operation's log to the service.</summary>
        public ResultCode DisconnectECUAndSendLog()
        {
            ResultCode result = m_device.DisconnectECU();
            string operation = null;
            if (result.ResultCodeIsCorrect() && m_device.GetOperationID(ref operation).ResultCodeIsCorrect())
            {
                ExportCompressAndSendLogFile(operation, true);
            }
            return result;
        }

        #endregion

        #region Polling

        /// <summary>Starts the thread that polls the device once it is registered.</summary>
        public void OnRegistration()
        {
            m_wakeUpThread ??= new WakeUpThread { WaitMessageToSW = true };
        }

        public void HasToGetTemperature(bool i_getTemperature) => m_wakeUpThread?.SetTemperaturePresent(i_getTemperature);

        /// <summary>Hands the device's messages to ECUProcessChanged; a seed-and-key request starts the exchange.</summary>
        public ResultCode WaitMessageToSW()
        {
            ResultCode result;
            ProcessEventArgs message = null;
            while ((result = m_device.GetMessageToSW(ref message)).ResultCodeIsCorrect() && message != null)
            {
                if (message.messageType == MESSAGE_SEED_KEY) m_wakeUpThread?.SetSeedKeyPresent(true);
                ECUProcessChanged?.Invoke(this, message);
                message = null;
            }
            return result;
        }

        /// <summary>One seed-and-key exchange: the device's request goes to the service, its answer back to the device.</summary>
        public ResultCode ServerExchangeWait()
        {
            int random = 0;
            byte[] inMessage = null, answer = null;
            ResultCode result = m_device.GetSeedKeyRequest(ref random, ref inMessage);
            if (!result.ResultCodeIsCorrect() || inMessage == null) return result;
            var request = new SeedAndKeyRequest { SerialNumber = SerialNumber, RandomNumber = random, Signature = SignFile, InMessage = new FileWS { Name = "inMessage", Data = inMessage } };
            int service = new SeedAndKeyClient(AlienGlobals.WS_URL).GetSeedAndKey(request, ref answer);
            return service == 0 ? m_device.SendSeedKeyAnswer(answer) : new ResultCode(service);
        }

        #endregion

        #region Service

        public int GetDeviceActivationStatus(ref ServiceActivationStates o_state)
            => new DeviceWSClient(AlienGlobals.WS_URL).GetDeviceActivationStatus(new DeviceStatusRequest { SerialNumber = SerialNumber, Signature = SignFile }, ref o_state);

        public int GetDeviceCanRecod()
            => new DeviceWSClient(AlienGlobals.WS_URL).GetCanRecodeValue(new DeviceStatusRequest { SerialNumber = SerialNumber, Signature = SignFile }, ref m_canRecode);

        public int GetSSORegistrationToken(ref SSORegistrationResponse o_response)
            => new SSOClient(AlienGlobals.WS_URL).GetSSORegistrationToken(new SSORegistrationRequest { SerialNumber = SerialNumber, Signature = SignFile }, ref o_response);

        public int GetDeviceOTP()
            => new DeviceWSClient(AlienGlobals.WS_URL).GetDeviceOTP(new AuthRequest { sn = SerialNumber, signFile = SignFile, fmwVersion = AlienGlobals.ConvertVersionToCheckDownload(FMWVersionForUpdates) }, ref m_otp);

        public int DownloadCFG(ref byte[] o_cfg)
            => new CFGWSClient(AlienGlobals.WS_URL).GetCFGData(new CFGFileRequest { sn = SerialNumber, signFile = SignFile }, ref o_cfg);

        public int RemoveCFG() => new CFGWSClient(AlienGlobals.WS_URL).RemoveCFGData(new CFGFileRequest { sn = SerialNumber, signFile = SignFile });

        public int SaveVersion()
            => new CFGWSClient(AlienGlobals.WS_URL).SaveVersion(new SaveVersionRequest { SerialNumber = SerialNumber, Version = FMWVersionForUpdates, OS = RuntimeInformation.OSDescription, Signature = SignFile });

        /// <summary>Sends the resistor configuration read from the device.</summary>
        public int SaveResistorConfig()
        {
            int config = 0;
            ResultCode result = m_device.GetResistorConfig(ref config);
            if (!result.ResultCodeIsCorrect()) return result.m_number;
            return new CFGWSClient(AlienGlobals.WS_URL).SaveResistorConfig(new SaveResistorConfigRequest { SerialNumber = SerialNumber, Config = config, Signature = SignFile });
        }

        public int GetDeviceSubscription(ref SubscriptionResult o_subscription)
        {
            int result = new DeviceWSClient(AlienGlobals.WS_URL).GetDeviceSubscription(new SubscriptionRequest { SerialNumber = SerialNumber, Signature = SignFile }, ref o_subscription);
            return result == REQUEST_FAILED ? SERVICE_UNREACHABLE : result;
        }

        public int GetAbilUpdateBOOT(string i_serialNumber, string i_version, ref bool o_ability)
            => new UPDWSClient(AlienGlobals.WS_URL).GetUpdateBootFlag(new AbilBOOTRequest { sn = i_serialNumber, version = i_version, signFile = SignFile }, ref o_ability);

        public int DownloadPRT(string i_name, ref byte[] o_prt)
            => new PRTWSClient(AlienGlobals.WS_URL).GetPRTData(new PRTRequest { sn = SerialNumber, namePrt = i_name, signFile = SignFile }, ref o_prt);

        /// <summary>
        /// Reads a log from the device (an operation's log when i_isOperationLog, named by its id),
        /// zips it and sends it to the log service.
        /// </summary>
        public bool ExportCompressAndSendLogFile(string i_name, bool i_isOperationLog)
        {
            string file = i_isOperationLog ? i_name + ".log" : i_name;
            byte[] log = null;
            if (!m_device.ReadDeviceFile(file, ref log).ResultCodeIsCorrect()) return false;
            byte[] zip = new ZippedFile().ZippaFile(new[] { new FileToCompress(file, log) });
            var request = new LOGFileRequest { sn = SerialNumber, id = Path.GetFileNameWithoutExtension(file), signFile = SignFile, logFile = new FileWS { Name = file + ".zip", Data = zip } };
            return new LOGWSClient(AlienGlobals.WS_URL).SendLogData(request) == 0;
        }

        #endregion
    }
}
