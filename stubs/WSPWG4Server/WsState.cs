// Stand-in for the suite's web service (WSPWG4): the state it keeps in its data folder.
//
//   devices.json          [{ "SerialNumber", "SerialNumberBoot", "Signature" (base64), "CustomerCode" }]
//   updates/SN/...        packages for a known device: <package>/info.upd and <Prod>/<Type>/<file>
//   updates/NSN/...       packages anyone may fetch, laid out the same way
//   boot/boot.bin         the boot image that GetAbilBOOT hands out
//   cfg/<serial>.cfg      a CFG waiting for its device
//   prt/<name>            protocol files; prt/groups.json { "<group id>": [protocol ids] }
//   vr/<serial>.bin       a device's VR file
//   checksum/<serial>/<guid>[.fixed], aws/<serial>/<guid>, logs/<serial>/..., clones/<id>.json,
//   sso/<serial>.token    what the service received or made
//   received/<kind>.jsonl versions, temperatures, resistor configs and suite messages it was sent
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace WSPWG4Server
{
    public record DeviceRecord(string SerialNumber, string SerialNumberBoot, byte[] Signature, string CustomerCode);

    /// <summary>What only a test's own call may grant; never read from the data folder.</summary>
    public enum Grant { BootUpdate, CanRecode, NewChecksum, Subscription, SuiteSubscription }

    public class WsState
    {
        private static readonly JsonSerializerOptions s_json = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        private readonly ConcurrentDictionary<(Grant, string), bool> m_grants = new ConcurrentDictionary<(Grant, string), bool>();
        private readonly object m_lock = new object();

        public string DataDir { get; }

        public WsState(string dataDir)
        {
            DataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(DataDir);
        }

        public void SetGrant(Grant grant, string serial, bool value) => m_grants[(grant, serial)] = value;
        public bool Has(Grant grant, string serial) => m_grants.TryGetValue((grant, serial), out bool v) && v;

        public List<DeviceRecord> Devices()
        {
            byte[] json = Read("devices.json");
            return json == null ? new List<DeviceRecord>() : JsonSerializer.Deserialize<List<DeviceRecord>>(json, s_json);
        }

        public void AddDevice(DeviceRecord device)
        {
            lock (m_lock)
            {
                var devices = Devices().Where(d => d.SerialNumber != device.SerialNumber).Append(device).ToList();
                Write(JsonSerializer.SerializeToUtf8Bytes(devices, s_json), "devices.json");
            }
        }

        public DeviceRecord FindDevice(string serial)
            => string.IsNullOrEmpty(serial) ? null : Devices().FirstOrDefault(d => d.SerialNumber == serial || d.SerialNumberBoot == serial);

        /// <summary>The full path of a file under the data folder, or null when it would leave it.</summary>
        public string PathOf(params string[] parts)
        {
            string path = Path.GetFullPath(Path.Combine(DataDir, Path.Combine(parts).Replace('\\', '/')));
            return path.StartsWith(DataDir + Path.DirectorySeparatorChar) ? path : null;
        }

        public byte[] Read(params string[] parts)
        {
            string path = PathOf(parts);
            return path != null && File.Exists(path) ? File.ReadAllBytes(path) : null;
        }

        public void Write(byte[] data, params string[] parts)
        {
            string path = PathOf(parts) ?? throw new ArgumentException("outside the data folder");
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, data);
        }

        public bool Delete(params string[] parts)
        {
            string path = PathOf(parts);
            if (path == null || !File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }

        /// <summary>Appends one JSON line to received/&lt;kind&gt;.jsonl.</summary>
        public void Record(string kind, object entry)
        {
            lock (m_lock)
            {
                string path = PathOf("received", kind + ".jsonl");
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.AppendAllText(path, JsonSerializer.Serialize(entry, s_json) + "\n");
            }
        }

        public List<JsonElement> Received(string kind)
        {
            string path = PathOf("received", kind + ".jsonl");
            return !File.Exists(path) ? new List<JsonElement>()
                : File.ReadAllLines(path).Select(l => JsonSerializer.Deserialize<JsonElement>(l)).ToList();
        }

        public int NextCloneId()
        {
            lock (m_lock)
            {
                string dir = PathOf("clones");
                Directory.CreateDirectory(dir);
                return Directory.GetFiles(dir).Select(f => int.Parse(Path.GetFileNameWithoutExtension(f))).DefaultIfEmpty(0).Max() + 1;
            }
        }
    }
}
