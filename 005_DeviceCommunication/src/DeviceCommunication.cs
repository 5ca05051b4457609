using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;

namespace DeviceCommunication
{
    /// <summary>
    /// Talks to the programming device through an ICommunication: one request frame per
    /// operation and one response, with the device's messages raised as ProcessChanged on the way
    /// (DeviceProtocol describes the frames). Calls are serialised, so a polling thread and the
    /// operation in progress can share one instance.
    /// </summary>
    public class DeviceCommunication
    {
        public enum Presents : byte { BOOT, AOS }

        /// <summary>0 is the ordinary state of a session.</summary>
        public enum PresentStates : byte { READY = 0, NEED_RESET, NEED_BACK_MAIN_MENU }

        public struct ReportLineData
        {
            public string Name;
            public uint CRC32;
        }

        public struct TD_MICRO_INFO
        {
            public ushort wNumberOfShadows;
            public uint dwSize;
        }

        public struct TD_EXTFLASH_INFO
        {
            public uint dwSize;
        }

        public struct ST_PLUGIN_INFO
        {
            public ushort wVersion;
        }

        /// <summary>The state of the device's command machine, as GetStatus reads it.</summary>
        public struct ST_STATUS
        {
            public uint Type;
            public int Param1;
        }

        /// <summary>Shared by every caller of GetStatus that passes it.</summary>
        public static ST_STATUS CurrentStatus;

        /// <summary>Host-side codes: no transport, a transport failure, no answer in time, a broken frame.</summary>
        public const int ERROR_NO_COMMUNICATION = 0x7F00, ERROR_COMMUNICATION = 0x7F01, ERROR_TIMEOUT = 0x7F02, ERROR_FRAME = 0x7F03;

        /// <summary>How long the device may stay silent while an answer is awaited.</summary>
        public TimeSpan ReplyTimeout { get; set; } = TimeSpan.FromSeconds(15);

        public event EventHandler<ProcessEventArgs> ProcessChanged;

        private ICommunication m_comm;
        private readonly object m_lock = new object();

        public ResultCode DeviceInitializeCommunication(ICommunication i_comm)
        {
            return Transport(() => { m_comm = i_comm; i_comm.InitCommunication(); });
        }

        public ResultCode DevicesList(List<uint> io_devicesLocId, bool i_getAllDevices)
        {
            return Transport(() => Comm.GetDevicesList(io_devicesLocId, i_getAllDevices));
        }

        /// <summary>Opens the device at the location and checks that it answers.</summary>
        public ResultCode DeviceConnect(uint i_locId)
        {
            ResultCode result = Transport(() => { Comm.ConnectByLocId(i_locId); Comm.Purge(); });
            return result.ResultCodeIsCorrect() ? Call(DeviceCommand.Hello) : result;
        }

        public ResultCode DeviceDisconnect()
        {
            return Transport(() => Comm.Disconnect());
        }

        #region Device operations

        public ResultCode GetPresentWithStatus(Dictionary<Presents, PresentStates> o_presents)
            => Call(DeviceCommand.GetPresents, null, r =>
            {
                o_presents.Clear();
                for (int n = r.ReadByte(); n > 0; n--) o_presents[(Presents)r.ReadByte()] = (PresentStates)r.ReadByte();
            });

        public ResultCode GetDeviceSerialNumberBoot(ref string o_serialNumber)
        {
            string serial = null;
            ResultCode result = Call(DeviceCommand.GetSerialNumberBoot, null, r => serial = DeviceProtocol.ReadString(r));
            if (result.ResultCodeIsCorrect()) o_serialNumber = serial;
            return result;
        }

        public ResultCode DeviceCheckMemory() => Call(DeviceCommand.CheckMemory);
        public ResultCode ChangeSession(OSType i_os) => Call(DeviceCommand.ChangeSession, w => w.Write((byte)i_os));
        public ResultCode DeviceReset() => Call(DeviceCommand.Reset);
        public ResultCode ExitBootMode() => Call(DeviceCommand.ExitBootMode);
        public ResultCode ReadyToReceive() => Call(DeviceCommand.ReadyToReceive);

        /// <summary>Serial number, firmware version as shown, and the firmware and boot versions used for updates.</summary>
        public ResultCode GetIdentity(ref string o_serialNumber, ref string o_fmwVersion, ref string o_fmwVersionForUpdates, ref string o_bootVersionForUpdates)
        {
            string[] values = null;
            ResultCode result = Call(DeviceCommand.GetIdentity, null, r => values = new[] { DeviceProtocol.ReadString(r), DeviceProtocol.ReadString(r), DeviceProtocol.ReadString(r), DeviceProtocol.ReadString(r) });
            if (result.ResultCodeIsCorrect())
            {
                (o_serialNumber, o_fmwVersion, o_fmwVersionForUpdates, o_bootVersionForUpdates) = (values[0], values[1], values[2], values[3]);
            }
            return result;
        }

        public ResultCode GetMACs(ref string o_macs) => ReadText(DeviceCommand.GetMACs, null, ref o_macs);
        public ResultCode GetDeviceSignature(bool i_fromBoot, ref byte[] o_signature) => ReadData(DeviceCommand.GetSignature, w => w.Write(i_fromBoot), ref o_signature);
        public ResultCode WriteCFG(byte[] i_cfg) => Call(DeviceCommand.WriteCFG, w => DeviceProtocol.WriteBytes(w, i_cfg));

        /// <summary>Asks the device to check its CFG; o_crc32 is the CRC-32 of the CFG it holds.</summary>
        public ResultCode CheckCFG(ref uint o_crc32)
        {
            uint crc = 0;
            ResultCode result = Call(DeviceCommand.CheckCFG, null, r => crc = r.ReadUInt32());
            if (result.ResultCodeIsCorrect()) o_crc32 = crc;
            return result;
        }

        public ResultCode GetDeviceInfo(ref string o_info) => ReadText(DeviceCommand.GetInfo, null, ref o_info);
        public ResultCode GetABL(ref byte[] o_abl) => ReadData(DeviceCommand.GetABL, null, ref o_abl);
        public ResultCode SetSWVersion(int i_major, int i_minor, int i_build) => Call(DeviceCommand.SetSWVersion, w => { w.Write(i_major); w.Write(i_minor); w.Write(i_build); });

        public ResultCode GetLogs(List<string> o_names)
            => Call(DeviceCommand.GetLogs, null, r => { for (int n = r.ReadInt32(); n > 0; n--) o_names.Add(DeviceProtocol.ReadString(r)); });

        public ResultCode ReadDeviceFile(string i_name, ref byte[] o_data) => ReadData(DeviceCommand.ReadFile, w => DeviceProtocol.WriteString(w, i_name), ref o_data);

        public ResultCode CheckPowerSupply(ref bool o_powered)
        {
            bool powered = false;
            ResultCode result = Call(DeviceCommand.CheckPowerSupply, null, r => powered = r.ReadBoolean());
            if (result.ResultCodeIsCorrect()) o_powered = powered;
            return result;
        }

        public ResultCode GetTemperature(ref float o_temperature)
        {
            float temperature = 0;
            ResultCode result = Call(DeviceCommand.GetTemperature, null, r => temperature = r.ReadSingle());
            if (result.ResultCodeIsCorrect()) o_temperature = temperature;
            return result;
        }

        public ResultCode GetResistorConfig(ref int o_config)
        {
            int config = 0;
            ResultCode result = Call(DeviceCommand.GetResistorConfig, null, r => config = r.ReadInt32());
            if (result.ResultCodeIsCorrect()) o_config = config;
            return result;
        }

        public ResultCode SetOperationMode(OperationMode i_mode) => Call(DeviceCommand.SetOperationMode, w => w.Write((int)i_mode));
        public ResultCode ImportProtocol(byte[] i_protocol, string i_name) => Call(DeviceCommand.ImportProtocol, w => { DeviceProtocol.WriteString(w, i_name); DeviceProtocol.WriteBytes(w, i_protocol); });
        public ResultCode StartProtocol(int i_protocol, bool i_connectECU) => Call(DeviceCommand.StartProtocol, w => { w.Write(i_protocol); w.Write(i_connectECU); });
        public ResultCode SetCommand(uint i_command, int i_param1, int i_param2) => Call(DeviceCommand.SetCommand, w => { w.Write(i_command); w.Write(i_param1); w.Write(i_param2); });

        public ResultCode GetStatus(ref ST_STATUS o_status)
        {
            ST_STATUS status = default;
            ResultCode result = Call(DeviceCommand.GetStatus, null, r => status = new ST_STATUS { Type = r.ReadUInt32(), Param1 = r.ReadInt32() });
            if (result.ResultCodeIsCorrect()) o_status = status;
            return result;
        }

        /// <summary>The device's own code for the last run of a command, with its value and description.</summary>
        public ResultCode GetCommandResult(uint i_command, int i_param, int i_protocol, ref ushort o_code, ref string o_dpValue, ref string o_description)
        {
            (ushort code, string value, string description) answer = default;
            ResultCode result = Call(DeviceCommand.GetCommandResult, w => { w.Write(i_command); w.Write(i_param); w.Write(i_protocol); },
                r => answer = (r.ReadUInt16(), DeviceProtocol.ReadString(r), DeviceProtocol.ReadString(r)));
            if (result.ResultCodeIsCorrect()) (o_code, o_dpValue, o_description) = answer;
            return result;
        }

        public ResultCode GetOperationID(ref string o_id) => ReadText(DeviceCommand.GetOperationID, null, ref o_id);

        /// <summary>The files installed on the device, with their CRC-32.</summary>
        public ResultCode GetReport(List<ReportLineData> o_report)
            => Call(DeviceCommand.GetReport, null, r => { for (int n = r.ReadInt32(); n > 0; n--) o_report.Add(new ReportLineData { Name = DeviceProtocol.ReadString(r), CRC32 = r.ReadUInt32() }); });

        public ResultCode UpdateAOS(byte[] i_image, string i_name, bool i_alreadyInBoot)
            => Call(DeviceCommand.UpdateAOS, w => { DeviceProtocol.WriteString(w, i_name); w.Write(i_alreadyInBoot); DeviceProtocol.WriteBytes(w, i_image); });

        public ResultCode UpdateBOOT(byte[] i_image, string i_name)
            => Call(DeviceCommand.UpdateBOOT, w => { DeviceProtocol.WriteString(w, i_name); DeviceProtocol.WriteBytes(w, i_image); });

        public ResultCode ImportFile(byte[] i_data, string i_name)
            => Call(DeviceCommand.ImportFile, w => { DeviceProtocol.WriteString(w, i_name); DeviceProtocol.WriteBytes(w, i_data); });

        public ResultCode SetLanguage(string i_language) => Call(DeviceCommand.SetLanguage, w => DeviceProtocol.WriteString(w, i_language));

        public ResultCode ReadECU(ref TD_MICRO_INFO o_micro, ref TD_EXTFLASH_INFO o_flash, ref ST_PLUGIN_INFO o_plugin)
        {
            (TD_MICRO_INFO micro, TD_EXTFLASH_INFO flash, ST_PLUGIN_INFO plugin) info = default;
            ResultCode result = Call(DeviceCommand.ReadECU, null, r => info = (
                new TD_MICRO_INFO { wNumberOfShadows = r.ReadUInt16(), dwSize = r.ReadUInt32() },
                new TD_EXTFLASH_INFO { dwSize = r.ReadUInt32() },
                new ST_PLUGIN_INFO { wVersion = r.ReadUInt16() }));
            if (result.ResultCodeIsCorrect()) (o_micro, o_flash, o_plugin) = info;
            return result;
        }

        /// <summary>The reads send progress messages first when i_withProgress is set.</summary>
        public ResultCode ReadMicro(ref byte[] o_data, bool i_withProgress, bool i_shadows) => ReadData(DeviceCommand.ReadMicro, w => { w.Write(i_withProgress); w.Write(i_shadows); }, ref o_data);
        public ResultCode ReadFlash(ref byte[] o_data, bool i_withProgress) => ReadData(DeviceCommand.ReadFlash, w => w.Write(i_withProgress), ref o_data);
        public ResultCode ReadEeprom(ref byte[] o_data, bool i_withProgress) => ReadData(DeviceCommand.ReadEeprom, w => w.Write(i_withProgress), ref o_data);
        public ResultCode DisconnectECU() => Call(DeviceCommand.DisconnectECU);

        /// <summary>The oldest message the device holds for the software, or null when there is none.</summary>
        public ResultCode GetMessageToSW(ref ProcessEventArgs o_message)
        {
            ProcessEventArgs message = null;
            ResultCode result = Call(DeviceCommand.GetMessageToSW, null, r => { if (r.ReadBoolean()) message = new ProcessEventArgs(r.ReadUInt32(), r.ReadInt32(), r.ReadInt32()); });
            if (result.ResultCodeIsCorrect()) o_message = message;
            return result;
        }

        /// <summary>The seed-and-key exchange the device waits for: its random number and message, or a null message when none waits.</summary>
        public ResultCode GetSeedKeyRequest(ref int o_randomNumber, ref byte[] o_inMessage)
        {
            (int random, byte[] message) request = default;
            ResultCode result = Call(DeviceCommand.GetSeedKeyRequest, null, r => { if (r.ReadBoolean()) request = (r.ReadInt32(), DeviceProtocol.ReadBytes(r)); });
            if (result.ResultCodeIsCorrect()) (o_randomNumber, o_inMessage) = request;
            return result;
        }

        public ResultCode SendSeedKeyAnswer(byte[] i_answer) => Call(DeviceCommand.SendSeedKeyAnswer, w => DeviceProtocol.WriteBytes(w, i_answer));

        #endregion

        private ICommunication Comm => m_comm ?? throw new InvalidOperationException("no communication initialised");

        private ResultCode ReadText(DeviceCommand i_command, Action<BinaryWriter> i_request, ref string o_text)
        {
            string text = null;
            ResultCode result = Call(i_command, i_request, r => text = DeviceProtocol.ReadString(r));
            if (result.ResultCodeIsCorrect()) o_text = text;
            return result;
        }

        private ResultCode ReadData(DeviceCommand i_command, Action<BinaryWriter> i_request, ref byte[] o_data)
        {
            byte[] data = null;
            ResultCode result = Call(i_command, i_request, r => data = DeviceProtocol.ReadBytes(r));
            if (result.ResultCodeIsCorrect()) o_data = data;
            return result;
        }

        /// <summary>Runs a transport step, turning its failure into a host-side code.</summary>
        private ResultCode Transport(Action i_step)
        {
            lock (m_lock)
            {
                try
                {
                    i_step();
                    return new ResultCode(0);
                }
                catch (InvalidOperationException)
                {
                    return new ResultCode(ERROR_NO_COMMUNICATION);
                }
                catch (Exception e) when (e is IOException || e is SocketException)
                {
                    return new ResultCode(ERROR_COMMUNICATION);
                }
            }
        }

        private ResultCode Call(DeviceCommand i_command, Action<BinaryWriter> i_request = null, Action<BinaryReader> i_reply = null)
        {
            lock (m_lock)
            {
                if (m_comm == null) return new ResultCode(ERROR_NO_COMMUNICATION);
                try
                {
                    byte[] frame = DeviceProtocol.Request(i_command, DeviceProtocol.Build(i_request));
                    m_comm.Send(frame, (uint)frame.Length);
                    while (true)
                    {
                        byte[] header = Receive(DeviceProtocol.ReplyHeaderSize);
                        ushort kind = BitConverter.ToUInt16(header, 0);
                        int code = BitConverter.ToInt32(header, 2);
                        if (kind != DeviceProtocol.KindResponse && kind != DeviceProtocol.KindMessage) return Broken(ERROR_FRAME);
                        byte[] payload = Receive(checked((int)BitConverter.ToUInt32(header, 6)));
                        if (kind == DeviceProtocol.KindMessage)
                        {
                            if (payload.Length != 8) return Broken(ERROR_FRAME);
                            ProcessChanged?.Invoke(this, new ProcessEventArgs((uint)code, BitConverter.ToInt32(payload, 0), BitConverter.ToInt32(payload, 4)));
                            continue;
                        }
                        if (code == 0 && i_reply != null)
                        {
                            using (var reader = new BinaryReader(new MemoryStream(payload)))
                            {
                                i_reply(reader);
                            }
                        }
                        return new ResultCode(code);
                    }
                }
                catch (TimeoutException)
                {
                    return Broken(ERROR_TIMEOUT);
                }
                catch (EndOfStreamException)
                {
                    return Broken(ERROR_FRAME);
                }
                catch (Exception e) when (e is IOException || e is SocketException || e is InvalidOperationException || e is OverflowException)
                {
                    return Broken(ERROR_COMMUNICATION);
                }
            }
        }

        /// <summary>Drops what is left of a broken exchange, so the next call starts clean.</summary>
        private ResultCode Broken(int i_code)
        {
            try { m_comm.Purge(); } catch (Exception e) when (e is IOException || e is InvalidOperationException) { }
            return new ResultCode(i_code);
        }

        /// <summary>Reads exactly i_count bytes, however the transport splits them.</summary>
        private byte[] Receive(int i_count)
        {
            byte[] data = new byte[i_count];
            int received = 0;
            DateTime deadline = DateTime.UtcNow + ReplyTimeout;
            while (received < i_count)
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException();
                ulong count = (ulong)(i_count - received);
                byte[] chunk = new byte[count];
                m_comm.ReadBuffer(200, ref count, ref chunk);
                Array.Copy(chunk, 0, data, received, (int)count);
                received += (int)count;
                // The timeout counts silence: each byte that arrives restarts it.
                if (count > 0) deadline = DateTime.UtcNow + ReplyTimeout;
            }
            return data;
        }
    }
}
