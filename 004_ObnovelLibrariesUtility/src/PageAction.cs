/*
 * Lists page actions; Register is zero, so a default value means Register, not None.
 */
namespace Obnovel.Libraries.Utility
{
    public enum PageAction
    {
        Register,
        Update,
        UpdateStatus,
        Search,
        Add,
        Edit,
        Excel,
        Choose,
        Back,
		None
    }
}
