/*
 * Lists the two transports a device connection can use: USB or WIFI.
 */
namespace DeviceCommunication
{
    public enum CommunicationType
    {
        USB,
        WIFI
    }
}
