// Stand-in for the FTDI D2XX driver's .NET wrapper, which no registry serves: only the members
// USBCommunication calls. Its "attached" devices are the device stand-ins at the loopback
// addresses FTD2XX_STUB_DEVICES lists (host:port,...), each listed while it accepts a connection;
// a device's location id is its port. Bytes written and read go to and from that device.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS { FT_OK, FT_INVALID_HANDLE, FT_DEVICE_NOT_FOUND, FT_DEVICE_NOT_OPENED, FT_IO_ERROR, FT_INVALID_PARAMETER }

        public class FT_PURGE
        {
            public const uint FT_PURGE_RX = 1, FT_PURGE_TX = 2;
        }

        public class FT_DEVICE_INFO_NODE
        {
            public uint LocId;
            public string SerialNumber;
            public string Description;
        }

        public const string DevicesVariable = "FTD2XX_STUB_DEVICES";

        /// <summary>The EEPROM user areas, kept per location for as long as the process runs.</summary>
        private static readonly ConcurrentDictionary<uint, byte[]> s_userAreas = new ConcurrentDictionary<uint, byte[]>();

        private TcpClient m_client;
        private uint m_locId;
        private uint m_readTimeout = 1000;

        public bool IsOpen => m_client != null && m_client.Connected;

        private static List<IPEndPoint> Listed()
            => (Environment.GetEnvironmentVariable(DevicesVariable) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries)
                .Select(a => IPEndPoint.Parse(a.Trim())).Where(e => IPAddress.IsLoopback(e.Address)).ToList();

        private static List<IPEndPoint> Attached() => Listed().Where(e =>
        {
            using var probe = new TcpClient();
            try { probe.Connect(e); return true; } catch (SocketException) { return false; }
        }).ToList();

        private List<IPEndPoint> m_attached = new List<IPEndPoint>();

        public FT_STATUS GetNumberOfDevices(ref uint count)
        {
            m_attached = Attached();
            count = (uint)m_attached.Count;
            return FT_STATUS.FT_OK;
        }

        /// <summary>Fills the list as of the last GetNumberOfDevices.</summary>
        public FT_STATUS GetDeviceList(FT_DEVICE_INFO_NODE[] list)
        {
            if (list == null || list.Length < m_attached.Count) return FT_STATUS.FT_INVALID_PARAMETER;
            for (int i = 0; i < m_attached.Count; i++)
                list[i] = new FT_DEVICE_INFO_NODE { LocId = (uint)m_attached[i].Port, SerialNumber = "FT" + m_attached[i].Port, Description = "PWG4" };
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS OpenByLocation(uint locId)
        {
            IPEndPoint device = Listed().FirstOrDefault(e => e.Port == locId);
            if (device == null) return FT_STATUS.FT_DEVICE_NOT_FOUND;
            Close();
            var client = new TcpClient { NoDelay = true };
            try { client.Connect(device); } catch (SocketException) { client.Dispose(); return FT_STATUS.FT_DEVICE_NOT_FOUND; }
            (m_client, m_locId) = (client, locId);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Close()
        {
            m_client?.Dispose();
            m_client = null;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetTimeouts(uint readTimeout, uint writeTimeout)
        {
            m_readTimeout = readTimeout;
            if (m_client != null) m_client.SendTimeout = (int)writeTimeout;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] data, int length, ref uint written)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            try { m_client.GetStream().Write(data, 0, length); } catch (IOException) { return FT_STATUS.FT_IO_ERROR; }
            written = (uint)length;
            return FT_STATUS.FT_OK;
        }

        /// <summary>Reads up to count bytes, waiting at most the read timeout for them.</summary>
        public FT_STATUS Read(byte[] data, uint count, ref uint read)
        {
            read = 0;
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            Socket socket = m_client.Client;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(m_readTimeout);
            while (read < count)
            {
                int wait = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                if (socket.Available == 0 && !socket.Poll(wait * 1000, SelectMode.SelectRead)) break;
                int got;
                try { got = socket.Receive(data, (int)read, (int)(count - read), SocketFlags.None); } catch (SocketException) { return FT_STATUS.FT_IO_ERROR; }
                if (got == 0) return FT_STATUS.FT_IO_ERROR;
                read += (uint)got;
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS GetRxBytesAvailable(ref uint count)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            count = (uint)m_client.Available;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Purge(uint mask)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            if ((mask & FT_PURGE.FT_PURGE_RX) != 0)
            {
                byte[] drop = new byte[4096];
                while (m_client.Available > 0) m_client.Client.Receive(drop);
            }
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS EEUserAreaRead(byte[] data, ref uint read)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            byte[] area = s_userAreas.GetValueOrDefault(m_locId, Array.Empty<byte>());
            read = (uint)Math.Min(area.Length, data.Length);
            Array.Copy(area, data, read);
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS EEUserAreaWrite(byte[] data)
        {
            if (!IsOpen) return FT_STATUS.FT_DEVICE_NOT_OPENED;
            s_userAreas[m_locId] = (byte[])data.Clone();
            return FT_STATUS.FT_OK;
        }
    }
}
