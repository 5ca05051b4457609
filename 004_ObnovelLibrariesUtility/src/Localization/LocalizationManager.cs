using System.Collections.Generic;
using System.Linq;

namespace Obnovel.Libraries.Utility.Localization {
    public class LocalizationManager {
        private List<LocalizedString> m_localizedStrings = new List<LocalizedString>();
        private List<ILocalizationSource> m_localizationSources = new List<ILocalizationSource>();

        /// <summary>
        /// Keys match exactly, but culture codes match regardless of case. If nothing matches, this
        /// returns a visible marker string instead of null, so untranslated keys show up in the UI.
        /// A culture loaded again, or a key two sources share, answers the first match.
        /// </summary>
        public string GetText(string i_key, string i_cultureCode) {
            LocalizedString fetchedLocalizedString =
                m_localizedStrings.Where(ls => ls.Key == i_key && ls.Culture.Name.ToLower() == i_cultureCode.ToLower()).FirstOrDefault();
            if (fetchedLocalizedString != null) {
                // We found a localized string
                return fetchedLocalizedString.Text;
            }
            // We did not find a localized string
            return $"##[{i_cultureCode}] {i_key}##";
        }

        /// <summary>
        /// Registers i_localizationSource to be used to load localization from
        /// </summary>
        /// <param name="i_localizationSource"></param>
        public void RegisterLocalizationSource(ILocalizationSource i_localizationSource) {
            // Sources are queried in the order they were registered.
            m_localizationSources.Add(i_localizationSource);
        }

        /// <summary>
        /// Loads the localization for all the registered Localization Sources for culture i_cultureCode
        /// </summary>
        /// <param name="i_cultureCode"></param>
        public void Load(string i_cultureCode) {
            // Entries are appended and never replaced, so each call adds to what earlier calls
            // loaded.
            foreach (ILocalizationSource localizationSource in m_localizationSources){
                IEnumerable<LocalizedString> localStrings = localizationSource.LoadLocalization(i_cultureCode);
                m_localizedStrings.AddRange(localStrings);
            }
        }
    }
}
