/*
 * Lists ECMType values; Full is zero, so it is the default value.
 */
namespace Obnovel.Libraries.Utility
{
    public enum ECMType        
    {                               
         Full,
         Credit,
         Promo,
         Hardware
    }
}
