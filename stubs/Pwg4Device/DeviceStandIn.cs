// Stand-in for the USB/Wi-Fi programming device, which cannot be had here. It listens on
// 127.0.0.1 and answers DeviceCommunication's frames (DeviceProtocol) from a state of its own,
// which its commands change and read back. Firmware and boot images carry their version as their
// first eight ASCII bytes ("01.51.00"). ECU reads return the file PWG4_ECU_IMAGE names, after the
// progress messages 32770 and 32771.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using DeviceCommunication;
using static DeviceCommunication.DeviceCommunication;

namespace Pwg4Device
{
    public class DeviceState
    {
        public string SerialNumber = "PWG4-0001", SerialNumberBoot = "PWG4-B0001", Info = "PWG4 stand-in", Language = "en-US";
        public byte[] Signature = Encoding.ASCII.GetBytes("signature-0001");
        public string FmwVersion = "01.50.00", BootVersion = "01.10.00", Macs = "02:00:00:00:00:01;02:00:00:00:00:02";
        public bool InBoot, AosValid = true, Powered = true, EcuConnected;
        public PresentStates AosState = PresentStates.READY;
        public byte[] Cfg = Encoding.ASCII.GetBytes("CFG"), Abl = Encoding.ASCII.GetBytes("ABL");
        public float Temperature = 36.5f;
        public int ResistorConfig = 2;
        public int[] SwVersion;
        public OperationMode Mode;
        public string ProtocolName, OperationId;
        public byte[] Protocol;
        public int? StartedProtocol;
        public ST_STATUS Status;
        public Dictionary<uint, ushort> CommandCodes = new Dictionary<uint, ushort>();
        public Dictionary<string, byte[]> Logs = new Dictionary<string, byte[]>(), Files = new Dictionary<string, byte[]>();
        public Queue<ProcessEventArgs> Messages = new Queue<ProcessEventArgs>();
        public (int Random, byte[] Message)? SeedKeyRequest;
        public byte[] SeedKeyAnswer;
    }

    public class DeviceStandIn
    {
        public const int UNKNOWN_COMMAND = 0x7001, WRONG_SESSION = 0x7002, NOT_READY = 0x7003, NO_PROTOCOL = 0x7004, NO_ECU = 0x7005,
            INVALID_IMAGE = 0x7006, NO_CFG = 0x7007, NOT_FOUND = 0x7008, NO_IMAGE = 0x700A, MEMORY_ERROR = 0x700B, APP_MISSING = 28731;
        public const uint MSG_PROGRESS_RESET = 32770, MSG_PROGRESS = 32771, MSG_SEED_KEY = 32784;
        public const ushort DONE_UPDATED = 0x8000, DONE_SAME_VERSION = 0x8007, FAILED = 0x8001;
        public const string EcuImageVariable = "PWG4_ECU_IMAGE";

        public DeviceState State { get; } = new DeviceState();
        /// <summary>When above 0, answers go out in pieces of this many bytes.</summary>
        public int WriteChunk { get; set; }
        public int Port { get; private set; }

        private TcpListener m_listener;

        public void Start(int port = 0)
        {
            m_listener = new TcpListener(IPAddress.Loopback, port);
            m_listener.Start();
            Port = ((IPEndPoint)m_listener.LocalEndpoint).Port;
            // Each connection gets a thread of its own, as a device answers whatever the host is doing.
            Background(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = m_listener.AcceptTcpClient(); } catch (Exception e) when (e is SocketException || e is ObjectDisposedException || e is InvalidOperationException) { return; }
                    Background(() => Serve(client));
                }
            });
        }

        public void Stop() => m_listener?.Stop();

        private static void Background(ThreadStart work) => new Thread(work) { IsBackground = true }.Start();

        /// <summary>Queues a seed-and-key exchange and tells the software through a message.</summary>
        public void RequestSeedKey(int random, byte[] message)
        {
            lock (State)
            {
                State.SeedKeyRequest = (random, message);
                State.Messages.Enqueue(new ProcessEventArgs(MSG_SEED_KEY, random, message.Length));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var reader = new BinaryReader(client.GetStream());
                try
                {
                    while (true)
                    {
                        var command = (DeviceCommand)reader.ReadUInt16();
                        byte[] payload = reader.ReadBytes(reader.ReadInt32());
                        var messages = new List<ProcessEventArgs>();
                        int code;
                        byte[] answer;
                        lock (State)
                        {
                            var output = new MemoryStream();
                            using (var w = new BinaryWriter(output))
                            {
                                try { code = Execute(command, new BinaryReader(new MemoryStream(payload)), w, messages); }
                                catch (EndOfStreamException) { code = UNKNOWN_COMMAND; }
                            }
                            answer = code == 0 ? output.ToArray() : Array.Empty<byte>();
                        }
                        foreach (var m in messages)
                            Send(client, DeviceProtocol.Reply(DeviceProtocol.KindMessage, (int)m.messageType, DeviceProtocol.Build(w => { w.Write(m.wParam); w.Write(m.lParam); })));
                        Send(client, DeviceProtocol.Reply(DeviceProtocol.KindResponse, code, answer));
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException) { }
            }
        }

        private void Send(TcpClient client, byte[] frame)
        {
            int chunk = WriteChunk > 0 ? WriteChunk : frame.Length;
            for (int i = 0; i < frame.Length; i += chunk)
            {
                client.GetStream().Write(frame, i, Math.Min(chunk, frame.Length - i));
                if (WriteChunk > 0) Thread.Sleep(1);
            }
        }

        private static string VersionOf(byte[] image)
        {
            string version = image.Length >= 8 ? Encoding.ASCII.GetString(image, 0, 8) : "";
            return Regex.IsMatch(version, @"^\d\d\.\d\d\.\d\d$") ? version : null;
        }

        private static byte[] EcuImage()
        {
            string path = Environment.GetEnvironmentVariable(EcuImageVariable);
            return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        private int Execute(DeviceCommand command, BinaryReader r, BinaryWriter w, List<ProcessEventArgs> messages)
        {
            DeviceState s = State;
            bool InAos() => !s.InBoot && s.AosValid;
            int Read(bool withProgress)
            {
                if (!s.EcuConnected) return NO_ECU;
                byte[] image = EcuImage();
                if (image == null) return NO_IMAGE;
                if (withProgress)
                {
                    messages.Add(new ProcessEventArgs(MSG_PROGRESS_RESET, 0, 0));
                    for (int p = 25; p <= 100; p += 25) messages.Add(new ProcessEventArgs(MSG_PROGRESS, 0, p));
                    messages.Add(new ProcessEventArgs(MSG_PROGRESS, 1, 100));
                }
                DeviceProtocol.WriteBytes(w, image);
                return 0;
            }
            switch (command)
            {
                case DeviceCommand.Hello: return 0;
                case DeviceCommand.GetPresents:
                    w.Write((byte)1);
                    w.Write((byte)(s.InBoot ? Presents.BOOT : Presents.AOS));
                    w.Write((byte)(s.InBoot ? PresentStates.READY : s.AosState));
                    return 0;
                case DeviceCommand.GetSerialNumberBoot: DeviceProtocol.WriteString(w, s.SerialNumberBoot); return 0;
                case DeviceCommand.CheckMemory: return s.AosValid ? 0 : MEMORY_ERROR;
                case DeviceCommand.ChangeSession:
                    if ((OSType)r.ReadByte() == OSType.LAUNCH_BOOT) { s.InBoot = true; return 0; }
                    if (!s.AosValid) return APP_MISSING;
                    (s.InBoot, s.AosState) = (false, PresentStates.READY);
                    return 0;
                case DeviceCommand.Reset: s.AosState = PresentStates.READY; return 0;
                case DeviceCommand.ExitBootMode:
                    (s.AosState, s.EcuConnected, s.StartedProtocol) = (PresentStates.READY, false, null);
                    return 0;
                case DeviceCommand.ReadyToReceive: return InAos() && s.AosState == PresentStates.READY ? 0 : NOT_READY;
                case DeviceCommand.GetIdentity:
                    if (!InAos()) return WRONG_SESSION;
                    foreach (string text in new[] { s.SerialNumber, $"{int.Parse(s.FmwVersion[..2])}.{s.FmwVersion[3..5]}", s.FmwVersion, s.BootVersion })
                        DeviceProtocol.WriteString(w, text);
                    return 0;
                case DeviceCommand.GetMACs: DeviceProtocol.WriteString(w, s.Macs); return 0;
                case DeviceCommand.GetSignature:
                    if (r.ReadBoolean() != s.InBoot) return WRONG_SESSION;
                    DeviceProtocol.WriteBytes(w, s.Signature);
                    return 0;
                case DeviceCommand.WriteCFG:
                    byte[] cfg = DeviceProtocol.ReadBytes(r);
                    if (cfg.Length == 0) return NO_CFG;
                    s.Cfg = cfg;
                    return 0;
                case DeviceCommand.CheckCFG:
                    if (s.Cfg == null) return NO_CFG;
                    w.Write(Crc32.HashToUInt32(s.Cfg));
                    return 0;
                case DeviceCommand.GetInfo: DeviceProtocol.WriteString(w, s.Info); return 0;
                case DeviceCommand.GetABL: DeviceProtocol.WriteBytes(w, s.Abl); return 0;
                case DeviceCommand.SetSWVersion: s.SwVersion = new[] { r.ReadInt32(), r.ReadInt32(), r.ReadInt32() }; return 0;
                case DeviceCommand.GetLogs:
                    w.Write(s.Logs.Count);
                    foreach (string name in s.Logs.Keys) DeviceProtocol.WriteString(w, name);
                    return 0;
                case DeviceCommand.ReadFile:
                    if (!s.Logs.TryGetValue(DeviceProtocol.ReadString(r), out byte[] log)) return NOT_FOUND;
                    DeviceProtocol.WriteBytes(w, log);
                    return 0;
                case DeviceCommand.CheckPowerSupply: w.Write(s.Powered); return 0;
                case DeviceCommand.GetTemperature: w.Write(s.Temperature); return 0;
                case DeviceCommand.GetResistorConfig: w.Write(s.ResistorConfig); return 0;
                case DeviceCommand.SetOperationMode: s.Mode = (OperationMode)r.ReadInt32(); return 0;
                case DeviceCommand.ImportProtocol:
                    (s.ProtocolName, s.Protocol, s.StartedProtocol) = (DeviceProtocol.ReadString(r), DeviceProtocol.ReadBytes(r), null);
                    return 0;
                case DeviceCommand.StartProtocol:
                    if (s.Protocol == null) return NO_PROTOCOL;
                    (s.StartedProtocol, s.EcuConnected) = (r.ReadInt32(), r.ReadBoolean());
                    s.OperationId = Guid.NewGuid().ToString("N");
                    s.Logs[s.OperationId + ".log"] = Encoding.UTF8.GetBytes($"protocol {s.StartedProtocol} ({s.ProtocolName}) started\n");
                    // With the ECU connected, the device asks the software for a seed-and-key exchange.
                    if (s.EcuConnected) RequestSeedKey(Random.Shared.Next(), Encoding.UTF8.GetBytes($"protocol {s.StartedProtocol} ({s.ProtocolName}) on the ECU"));
                    return 0;
                case DeviceCommand.SetCommand: return SetCommand(r.ReadUInt32(), r.ReadInt32());
                case DeviceCommand.GetStatus: w.Write(s.Status.Type); w.Write(s.Status.Param1); return 0;
                case DeviceCommand.GetCommandResult:
                    if (!s.CommandCodes.TryGetValue(r.ReadUInt32(), out ushort result)) return NOT_FOUND;
                    w.Write(result);
                    DeviceProtocol.WriteString(w, s.BootVersion);
                    DeviceProtocol.WriteString(w, result == FAILED ? "update failed" : "update done");
                    return 0;
                case DeviceCommand.GetOperationID:
                    if (s.OperationId == null) return NOT_FOUND;
                    DeviceProtocol.WriteString(w, s.OperationId);
                    return 0;
                case DeviceCommand.GetReport:
                    w.Write(s.Files.Count);
                    foreach (var file in s.Files) { DeviceProtocol.WriteString(w, file.Key); w.Write(Crc32.HashToUInt32(file.Value)); }
                    return 0;
                case DeviceCommand.UpdateAOS:
                    string aosName = DeviceProtocol.ReadString(r);
                    if (r.ReadBoolean() != s.InBoot) return WRONG_SESSION;
                    byte[] aos = DeviceProtocol.ReadBytes(r);
                    if (VersionOf(aos) == null) return INVALID_IMAGE;
                    (s.FmwVersion, s.AosValid, s.InBoot, s.AosState) = (VersionOf(aos), true, false, PresentStates.READY);
                    s.Files[aosName] = aos;
                    return 0;
                case DeviceCommand.UpdateBOOT:
                    DeviceProtocol.ReadString(r);
                    byte[] boot = DeviceProtocol.ReadBytes(r);
                    if (!InAos()) return WRONG_SESSION;
                    if (VersionOf(boot) == null) return INVALID_IMAGE;
                    s.BootVersion = VersionOf(boot);
                    return 0;
                case DeviceCommand.ImportFile: s.Files[DeviceProtocol.ReadString(r)] = DeviceProtocol.ReadBytes(r); return 0;
                case DeviceCommand.SetLanguage: s.Language = DeviceProtocol.ReadString(r); return 0;
                case DeviceCommand.ReadECU:
                    if (!s.EcuConnected) return NO_ECU;
                    byte[] ecu = EcuImage();
                    if (ecu == null) return NO_IMAGE;
                    w.Write((ushort)0); w.Write((uint)ecu.Length); w.Write((uint)ecu.Length); w.Write((ushort)1);
                    return 0;
                case DeviceCommand.ReadMicro:
                    bool microProgress = r.ReadBoolean();
                    r.ReadBoolean();
                    return Read(microProgress);
                case DeviceCommand.ReadFlash:
                case DeviceCommand.ReadEeprom: return Read(r.ReadBoolean());
                case DeviceCommand.DisconnectECU:
                    if (!s.EcuConnected) return NO_ECU;
                    s.EcuConnected = false;
                    s.Logs[s.OperationId + ".log"] = s.Logs[s.OperationId + ".log"].Concat(Encoding.UTF8.GetBytes("ECU disconnected\n")).ToArray();
                    return 0;
                case DeviceCommand.GetMessageToSW:
                    w.Write(s.Messages.Count > 0);
                    if (s.Messages.TryDequeue(out ProcessEventArgs message)) { w.Write(message.messageType); w.Write(message.wParam); w.Write(message.lParam); }
                    return 0;
                case DeviceCommand.GetSeedKeyRequest:
                    w.Write(s.SeedKeyRequest.HasValue);
                    if (s.SeedKeyRequest is (int random, byte[] inMessage)) { w.Write(random); DeviceProtocol.WriteBytes(w, inMessage); }
                    return 0;
                case DeviceCommand.SendSeedKeyAnswer:
                    if (s.SeedKeyRequest == null) return NOT_READY;
                    (s.SeedKeyAnswer, s.SeedKeyRequest) = (DeviceProtocol.ReadBytes(r), null);
                    return 0;
                default: return UNKNOWN_COMMAND;
            }
        }

        /// <summary>
        /// The command machine of a protocol run: 1280/32 starts the boot update from the imported
        /// protocol's image and asks for its log (status 2304/8199); 2304/1 hands the log over and
        /// ends the update (status 1024); 1024/1 and 1280/1024 leave the machine and the protocol.
        /// </summary>
        private int SetCommand(uint command, int param)
        {
            DeviceState s = State;
            if (s.StartedProtocol == null) return NO_PROTOCOL;
            switch ((command, param))
            {
                case (1280, 32):
                    s.Status = new ST_STATUS { Type = 2304, Param1 = 8199 };
                    return 0;
                case (2304, 1):
                    if (s.Status.Type != 2304) return NOT_READY;
                    string version = VersionOf(s.Protocol);
                    s.CommandCodes[1280] = version == null ? FAILED : version == s.BootVersion ? DONE_SAME_VERSION : DONE_UPDATED;
                    s.BootVersion = version ?? s.BootVersion;
                    s.Status = new ST_STATUS { Type = 1024 };
                    return 0;
                case (1024, 1):
                    s.Status = default;
                    return 0;
                case (1280, 1024):
                    s.StartedProtocol = null;
                    return 0;
                default: return UNKNOWN_COMMAND;
            }
        }
    }
}
