/*
 * Names the device kinds; NOT_DEFINED comes first, so it is the default value.
 */
namespace DeviceCommunication
{
    public enum DEVICE_TYPE
    {
        NOT_DEFINED,
        KESS3,
        PWG4
    }
}
