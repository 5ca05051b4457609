/*
 * Lists message types; LongTerm is zero, so a default value means LongTerm, not None.
 */
namespace Obnovel.Libraries.Utility
{
    public enum MessageType
    {
        LongTerm,
        ShortTerm,
        None,
    }
}
