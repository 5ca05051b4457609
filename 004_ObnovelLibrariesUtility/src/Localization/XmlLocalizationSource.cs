using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;

namespace Obnovel.Libraries.Utility.Localization {
    public class XmlLocalizationSource : ILocalizationSource {
        private string m_baseLocalizationFolder = null;
        /// <summary>
        /// By default each file is named after a code plus ".xml", for example "en-US.xml".
        /// </summary>
        private Func<string, string> m_funcLanguageFileNameDelegate = i_languageCode => $"{i_languageCode}.xml";

        public XmlLocalizationSource(string i_baseLocalizationFolder, Func<string, string> i_funcLanguageFileNameDelegate = null) {
            m_baseLocalizationFolder = i_baseLocalizationFolder;

            if (i_funcLanguageFileNameDelegate != null) {
                m_funcLanguageFileNameDelegate = i_funcLanguageFileNameDelegate;
            }
        }

        /// <summary>
        /// For "en-US" this reads default.xml, en.xml and en-US.xml in that order. A key found in a
        /// later file overwrites the earlier text, so the most specific culture wins.
        /// </summary>
        public IEnumerable<LocalizedString> LoadLocalization(string i_cultureCode) {
            // An unknown culture code throws here, before any file is read.
            CultureInfo culture = new CultureInfo(i_cultureCode);

            List<string> filePaths = new List<string> {
                // Add default language file
                Path.Combine(m_baseLocalizationFolder, m_funcLanguageFileNameDelegate.Invoke("default")),
                // Add two letter code language file
                Path.Combine(m_baseLocalizationFolder, m_funcLanguageFileNameDelegate.Invoke(culture.TwoLetterISOLanguageName))
            };

            // A neutral culture such as "en" has no region, so it has no third file.
            if (!culture.IsNeutralCulture) {
                // Add specific culture language file
                filePaths.Add(Path.Combine(m_baseLocalizationFolder, m_funcLanguageFileNameDelegate.Invoke(culture.Name)));
            }

            Dictionary<string, string> localizedStrings = new Dictionary<string, string>();

            // Get all 'string' nodes, grab the key and value and store them
            foreach (string filePath in filePaths) {
                try {
                    XmlDocument xmlLocalizationDocument = new XmlDocument();
                    // With no resolver, external DTDs and entities are not fetched while the file
                    // loads.
                    xmlLocalizationDocument.XmlResolver = null;
                    xmlLocalizationDocument.Load(filePath);

                    // A file with the wrong root element aborts the whole load, not just that
                    // file.
                    if (xmlLocalizationDocument.DocumentElement.Name != "LanguageFile") {
                        throw new FormatException("The root element is not LanguageFile.");
                    }

                    XmlNodeList stringNodes = xmlLocalizationDocument.SelectNodes("//LanguageFile/String");

                    foreach (XmlNode stringNode in stringNodes) {
                        // A String node without a "key" attribute aborts the load like a wrong
                        // root element.
                        string key = stringNode.Attributes["key"]?.Value ?? throw new FormatException("A String node has no key attribute.");
                        string textValue = stringNode.InnerText;

                        if (localizedStrings.ContainsKey(key)) {
                            localizedStrings[key] = textValue;
                        } else {
                            localizedStrings.Add(key, textValue);
                        }
                    }
                } catch (FileNotFoundException) {
                    // Just skip it if there's no language file
                } catch (Exception e) when (e is FormatException || e is XmlException) {
                    // Propagate the exception if the xml file is not structured properly
                    throw;
                } catch (Exception) {
                    // Just swallow it since missing files are ignored
                }
            }

            // Every string is stamped with the requested culture, including text that came from
            // the default or language file.
            return localizedStrings.Select(kvp => new LocalizedString(culture, kvp.Key, kvp.Value)).ToList();
        }
    }
}
