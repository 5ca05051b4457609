/*
 * Lists KTAG file types; Unknown is zero, so it is the default.
 */
namespace Obnovel.Libraries.Utility
{
    public enum KTAGFileType
    {
        Unknown,         		
        FLS,
        EPR,
        MPC,
        TUN
    }
}
