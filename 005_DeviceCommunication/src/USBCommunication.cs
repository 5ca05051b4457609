using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using FTD2XX_NET;

namespace DeviceCommunication
{
    /// <summary>
    /// The device over USB, through the FTDI D2XX driver. The device's FTDI chip carries the
    /// description "PWG4"; its EEPROM user area holds the chip id that names the device type.
    /// </summary>
    public class USBCommunication : ICommunication
    {
        public const string DeviceDescription = "PWG4";

        private FTDI m_ftdi;
        private uint m_writeTimeout = 1000;

        private static void Check(FTDI.FT_STATUS i_status)
        {
            if (i_status != FTDI.FT_STATUS.FT_OK) throw new IOException("FTDI: " + i_status);
        }

        private FTDI Ftdi => m_ftdi ?? throw new InvalidOperationException("InitCommunication was not called");

        public void InitCommunication()
        {
            m_ftdi = new FTDI();
        }

        private FTDI.FT_DEVICE_INFO_NODE[] Devices()
        {
            uint count = 0;
            Check(Ftdi.GetNumberOfDevices(ref count));
            var nodes = new FTDI.FT_DEVICE_INFO_NODE[count];
            if (count > 0) Check(Ftdi.GetDeviceList(nodes));
            return nodes;
        }

        /// <summary>Without getAllDevices, only the chips that describe themselves as the device.</summary>
        public void GetDevicesList(List<uint> DevicesLocId, bool getAllDevices = false)
        {
            DevicesLocId.AddRange(Devices().Where(d => getAllDevices || d.Description == DeviceDescription).Select(d => d.LocId));
        }

        public void GetDevicesListByDescription(List<uint> DevicesLocId)
        {
            GetDevicesList(DevicesLocId, false);
        }

        public void ConnectByLocId(uint LocId = 0)
        {
            Check(Ftdi.OpenByLocation(LocId));
            Check(Ftdi.SetTimeouts(1000, m_writeTimeout));
        }

        public void Connect()
        {
            var devices = new List<uint>();
            GetDevicesListByDescription(devices);
            if (devices.Count == 0) throw new IOException("no device attached");
            ConnectByLocId(devices[0]);
        }

        public void GetFTDIChipID(ref byte[] ftdiSerialNumber)
        {
            byte[] area = new byte[64];
            uint read = 0;
            Check(Ftdi.EEUserAreaRead(area, ref read));
            ftdiSerialNumber = area.Take((int)read).ToArray();
        }

        public void SetFTDIChipID(DEVICE_TYPE type)
        {
            Check(Ftdi.EEUserAreaWrite(Encoding.ASCII.GetBytes(type.ToString())));
        }

        public void SetDefaultFTDIChipID()
        {
            SetFTDIChipID(DEVICE_TYPE.NOT_DEFINED);
        }

        public void Disconnect()
        {
            Check(Ftdi.Close());
        }

        public void Purge()
        {
            Check(Ftdi.Purge(FTDI.FT_PURGE.FT_PURGE_RX | FTDI.FT_PURGE.FT_PURGE_TX));
        }

        public void SetTimeouts(uint ulReadTimeout, uint ulWriteTimeout)
        {
            m_writeTimeout = ulWriteTimeout;
            Check(Ftdi.SetTimeouts(ulReadTimeout, ulWriteTimeout));
        }

        /// <summary>Waits up to timeout ms for InCount bytes; InCount becomes the number read.</summary>
        public void ReadBuffer(ulong timeout, ref ulong InCount, ref byte[] pBuffer)
        {
            uint read = 0;
            Check(Ftdi.SetTimeouts((uint)timeout, m_writeTimeout));
            Check(Ftdi.Read(pBuffer, (uint)InCount, ref read));
            InCount = read;
        }

        public void Send(byte[] buffer, uint size)
        {
            uint written = 0;
            Check(Ftdi.Write(buffer, (int)size, ref written));
            if (written != size) throw new IOException("FTDI: short write");
        }

        public uint QueueSize()
        {
            uint count = 0;
            Check(Ftdi.GetRxBytesAvailable(ref count));
            return count;
        }
    }
}
