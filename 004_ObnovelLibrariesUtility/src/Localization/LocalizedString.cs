/*
 * Holds one translated text for a key and culture, as produced by localization sources and matched
 * by LocalizationManager.
 */
using System.Globalization;

namespace Obnovel.Libraries.Utility.Localization {
    public class LocalizedString {
        public CultureInfo Culture { get; set; }
        public string Key { get; set; }
        public string Text { get; set; }

        public LocalizedString(CultureInfo i_culture, string i_key, string i_text) {
            Culture = i_culture;
            Key = i_key;
            Text = i_text;
        }
    }
}
