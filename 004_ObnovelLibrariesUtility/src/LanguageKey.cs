/*
 * Lists language keys; Unknown is zero, so it is the default value.
 */
namespace Obnovel.Libraries.Utility
{

    public enum LanguageKey
    {
        Unknown,
        ITA,
        ENU,
        PTB,
        FRA,
        DEU,
        ESN
    }
}
