/*
 * Gives each RDP level an explicit value instead of the default 0, 1 and 2.
 */
namespace DeviceCommunication
{
    public enum RDPType
    {
        LEVEL_0 = 0xAA00,
        LEVEL_1 = 0x5500,
        LEVEL_2 = 0xCC00
    }
}
