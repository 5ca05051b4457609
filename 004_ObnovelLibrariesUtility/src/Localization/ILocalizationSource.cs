/*
 * Loads the localized strings for a single culture code.
 */
using System.Collections.Generic;

namespace Obnovel.Libraries.Utility.Localization
{
    public interface ILocalizationSource
    {
        IEnumerable<LocalizedString> LoadLocalization(string i_cultureCode);
    }
}
