namespace DeviceCommunication
{
    /// <summary>
    /// LAUNCH_BOOT is zero, so default(OSType) selects boot code.
    /// </summary>
    public enum OSType
    {
        //	OSType where BootCode is used
        LAUNCH_BOOT = 0x00,

        //	OSType where App is used
        LAUNCH_APP = 0x10
    }
}
