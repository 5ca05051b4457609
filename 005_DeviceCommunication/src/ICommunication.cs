/*
 * Declares the operations a device transport exposes: listing devices by location ID into a
 * caller-supplied list, connecting, reading or setting the chip ID, purging, setting timeouts,
 * sending bytes and reading them back.
 */
using System.Collections.Generic;

namespace DeviceCommunication
{
    public interface ICommunication
    {
        void InitCommunication();

        void GetDevicesList(List<uint> DevicesLocId, bool getAllDevices = false);

        void GetDevicesListByDescription(List<uint> DevicesLocId);
        
        void ConnectByLocId(uint LocId = 0);
        
        void Connect();

        void GetFTDIChipID(ref byte[] ftdiSerialNumber);

        void SetFTDIChipID(DEVICE_TYPE type);

        void SetDefaultFTDIChipID();

        void Disconnect();

        void Purge();

        void SetTimeouts(uint ulReadTimeout, uint ulWriteTimeout);
        
        /// <summary>
        /// InCount and pBuffer are passed by ref, so an implementation can report the byte count
        /// and hand back a different buffer.
        /// </summary>
        void ReadBuffer(ulong timeout, ref ulong InCount, ref byte[] pBuffer);
        
        void Send(byte[] buffer, uint size);
        
        uint QueueSize();
    }
}
