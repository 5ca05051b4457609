using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;

namespace DeviceCommunication
{
    /// <summary>
    /// The device over Wi-Fi: one TCP connection to its address (host[:port], port 7000 when none
    /// is given). PWG4_WIFI_ADDRESS, when set, replaces the address given. The one device it can
    /// reach has location id 0.
    /// </summary>
    public class WIFICommunication : ICommunication
    {
        public const string AddressVariable = "PWG4_WIFI_ADDRESS";
        public const int DefaultPort = 7000;

        private readonly string m_address;
        private IPEndPoint m_endPoint;
        private TcpClient m_client;
        private int m_writeTimeout = 1000;

        public WIFICommunication(string address)
        {
            m_address = Environment.GetEnvironmentVariable(AddressVariable) ?? address;
        }

        private TcpClient Client => m_client ?? throw new InvalidOperationException("not connected");

        public void InitCommunication()
        {
            string[] parts = m_address.Split(':');
            IPAddress host = IPAddress.TryParse(parts[0], out IPAddress ip) ? ip : Dns.GetHostAddresses(parts[0])[0];
            m_endPoint = new IPEndPoint(host, parts.Length > 1 ? int.Parse(parts[1]) : DefaultPort);
        }

        private IPEndPoint EndPoint => m_endPoint ?? throw new InvalidOperationException("InitCommunication was not called");

        public void GetDevicesList(List<uint> DevicesLocId, bool getAllDevices = false)
        {
            if (Reachable(EndPoint, 1000)) DevicesLocId.Add(0);
        }

        /// <summary>Whether a connection opens within the time, tried without blocking.</summary>
        private static bool Reachable(IPEndPoint i_endPoint, int i_milliseconds)
        {
            using var probe = new Socket(i_endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { Blocking = false };
            try
            {
                probe.Connect(i_endPoint);
                return true;
            }
            catch (SocketException e) when (e.SocketErrorCode == SocketError.WouldBlock || e.SocketErrorCode == SocketError.InProgress)
            {
                return probe.Poll(i_milliseconds * 1000, SelectMode.SelectWrite)
                    && (int)probe.GetSocketOption(SocketOptionLevel.Socket, SocketOptionName.Error) == 0;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public void GetDevicesListByDescription(List<uint> DevicesLocId)
        {
            GetDevicesList(DevicesLocId);
        }

        public void ConnectByLocId(uint LocId = 0)
        {
            Disconnect();
            var client = new TcpClient { NoDelay = true, SendTimeout = m_writeTimeout };
            try
            {
                client.Connect(EndPoint);
            }
            catch (SocketException e)
            {
                client.Dispose();
                throw new IOException("device not reachable at " + EndPoint, e);
            }
            m_client = client;
        }

        public void Connect()
        {
            ConnectByLocId(0);
        }

        public void GetFTDIChipID(ref byte[] ftdiSerialNumber) => throw new NotSupportedException("no FTDI chip over Wi-Fi");
        public void SetFTDIChipID(DEVICE_TYPE type) => throw new NotSupportedException("no FTDI chip over Wi-Fi");
        public void SetDefaultFTDIChipID() => throw new NotSupportedException("no FTDI chip over Wi-Fi");

        public void Disconnect()
        {
            m_client?.Dispose();
            m_client = null;
        }

        public void Purge()
        {
            byte[] drop = new byte[4096];
            while (Client.Available > 0) Client.Client.Receive(drop);
        }

        /// <summary>Only the write timeout is kept: each ReadBuffer names its own.</summary>
        public void SetTimeouts(uint ulReadTimeout, uint ulWriteTimeout)
        {
            m_writeTimeout = (int)ulWriteTimeout;
            if (m_client != null) m_client.SendTimeout = m_writeTimeout;
        }

        /// <summary>Waits up to timeout ms for InCount bytes; InCount becomes the number read.</summary>
        public void ReadBuffer(ulong timeout, ref ulong InCount, ref byte[] pBuffer)
        {
            Socket socket = Client.Client;
            DateTime deadline = DateTime.UtcNow.AddMilliseconds(timeout);
            ulong read = 0;
            while (read < InCount)
            {
                int wait = (int)Math.Max(0, (deadline - DateTime.UtcNow).TotalMilliseconds);
                if (socket.Available == 0 && !socket.Poll(wait * 1000, SelectMode.SelectRead)) break;
                int got = socket.Receive(pBuffer, (int)read, (int)(InCount - read), SocketFlags.None);
                if (got == 0) throw new IOException("the device closed the connection");
                read += (ulong)got;
            }
            InCount = read;
        }

        public void Send(byte[] buffer, uint size)
        {
            Client.GetStream().Write(buffer, 0, (int)size);
        }

        public uint QueueSize()
        {
            return (uint)Client.Available;
        }
    }
}
