/*
 * Selects a language by culture code, where null is the default argument, and returns language
 * strings.
 */
using Obnovel.Libraries.Utility;
using System.Collections.Generic;

namespace Obnovel.Libraries.Utility.Localization
{
    public interface ILanguageSelector
    {
        void SelectLanguage(string i_cultureCode = null);

        IEnumerable<string> GetLanguage();
    }
}
