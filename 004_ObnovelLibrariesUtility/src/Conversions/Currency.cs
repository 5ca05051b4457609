/*
 * Lists the currencies, with Unknown as zero and therefore the default.
 */
namespace Obnovel.Libraries.Utility.Conversions
{
    public enum Currency
    {
        Unknown,
        Euro,
        USDollar,
        PoundSterling
    }
}
