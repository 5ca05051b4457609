/*
 * Lists notification modes; Unknown is zero and therefore the default value.
 */
namespace Obnovel.Libraries.Utility
{
    public enum PO_Notif_Mode
    {
        Unknown,
        NOPAY5d,
        NOACT4h,
        TOOLS2g,
        FCVPAID,
        FCVCLOSED        
    }
}
