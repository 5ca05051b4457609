using System;
using System.IO;
using System.Text;

namespace DeviceCommunication
{
    /// <summary>
    /// The request frames' command ids, one per device operation.
    /// </summary>
    public enum DeviceCommand : ushort
    {
        Hello = 1, GetPresents, GetSerialNumberBoot, CheckMemory, ChangeSession, Reset, ExitBootMode, ReadyToReceive,
        GetIdentity, GetMACs, GetSignature, WriteCFG, CheckCFG, GetInfo, GetABL, SetSWVersion, GetLogs, ReadFile,
        CheckPowerSupply, GetTemperature, GetResistorConfig, SetOperationMode, ImportProtocol, StartProtocol,
        SetCommand, GetStatus, GetCommandResult, GetOperationID, GetReport, UpdateAOS, UpdateBOOT, ImportFile,
        SetLanguage, ReadECU, ReadMicro, ReadFlash, ReadEeprom, DisconnectECU, GetMessageToSW, GetSeedKeyRequest,
        SendSeedKeyAnswer
    }

    /// <summary>
    /// The device's frames, all little-endian. A request is the command (u16), the payload length
    /// (u32) and the payload. The device answers with frames of a kind (u16), a code (i32), a
    /// length (u32) and a payload: kind 0 is the one response, whose code is the result; kind 1 is
    /// a message that may come before it, whose code is the message type and whose payload is
    /// wParam and lParam (i32 each). Strings and byte arrays in a payload carry their length
    /// (i32) first; strings are UTF-8.
    /// </summary>
    public static class DeviceProtocol
    {
        public const int RequestHeaderSize = 6, ReplyHeaderSize = 10;
        public const ushort KindResponse = 0, KindMessage = 1;

        public static byte[] Build(Action<BinaryWriter> write)
        {
            var buffer = new MemoryStream();
            using (var writer = new BinaryWriter(buffer))
            {
                write?.Invoke(writer);
            }
            return buffer.ToArray();
        }

        public static byte[] Request(DeviceCommand command, byte[] payload)
            => Build(w => { w.Write((ushort)command); w.Write(payload.Length); w.Write(payload); });

        public static byte[] Reply(ushort kind, int code, byte[] payload)
            => Build(w => { w.Write(kind); w.Write(code); w.Write(payload.Length); w.Write(payload); });

        public static void WriteString(BinaryWriter writer, string value) => WriteBytes(writer, Encoding.UTF8.GetBytes(value ?? string.Empty));

        public static string ReadString(BinaryReader reader) => Encoding.UTF8.GetString(ReadBytes(reader));

        public static void WriteBytes(BinaryWriter writer, byte[] value)
        {
            writer.Write(value?.Length ?? 0);
            if (value != null) writer.Write(value);
        }

        public static byte[] ReadBytes(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            byte[] value = reader.ReadBytes(length);
            if (value.Length != length) throw new EndOfStreamException();
            return value;
        }
    }
}
