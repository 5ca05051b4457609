/*
 * Picks the active language and loads the matching per-application XAML resource dictionary from
 * the Lang folder beside the assembly. The language comes from the SystemData.json entry marked
 * Current, falling back to the UI culture. Loading swaps out the dictionary merged last, tracked
 * in a static field shared by all instances. SwitchLanguage also changes the thread's UI culture
 * and records the choice through LangRTEEvents.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;

namespace AlienCommonResources
{
    public class LangUtils
    {
        
        public string JsonConfPath { get;} = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json");

        /// <summary>The language dictionary this class merged last, replaced by the next one.</summary>
        private static ResourceDictionary s_languageDictionary;

        public string GetCurrentCultureNameJSon()
        {

            string LangString = CultureInfo.CurrentUICulture.Name;
            // The filter selects the Languages entry with Current true. For
            // {"Languages":[{"Id":"en-US","Current":true}]} this returns "en-US". With no match,
            // the UI culture name is kept. SelectToken throws if more than one entry matches, and
            // a missing file throws from ReadAllText.
            var Lang = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json"))).SelectToken("$.Languages[?(@.Current == true)]")  as JObject;
            
            if(Lang != null)
            {
                // An entry without an Id gives null from GetValue, and the ToString call then
                // throws.
                LangString = Lang.GetValue("Id").ToString();
            }

            return LangString;
        }
        
        //Set Default Language
        private void SetLanguageResourceDictionary(string inFile)
        {

            // The check and the loaded path both use the Lang folder next to the assembly.
            string baseDir = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (File.Exists(Path.Combine(baseDir, "Lang", inFile)))
            {
                ResourceDictionary dict = new ResourceDictionary();
                // A rooted file path converts to an absolute file Uri, so the dictionary loads
                // from disk rather than from a pack resource.
                dict.Source = new Uri(Path.Combine(baseDir, "Lang", inFile));
                // The previous language's dictionary is removed, so its keys do not show through
                // where the new language lacks them.
                Application.Current.Resources.MergedDictionaries.Remove(s_languageDictionary);
                Application.Current.Resources.MergedDictionaries.Add(dict);
                s_languageDictionary = dict;
            }
            else
            {
                // When the file is missing, the current dictionary stays merged, so the previous
                // language remains in effect.
                MessageBox.Show("'" + inFile + "' not found.");
            }
            
        }

      
        public void SetDefaultLanguage(string targetApplication)
        {
            // The name becomes e.g. "App_en-US.xaml".
            SetLanguageResourceDictionary(string.Format("{0}_{1}.xaml", targetApplication, GetCurrentCultureNameJSon()));
        }

        public void SetDefaultLanguage(string Lang, string targetApplication)
        {
            // Uses the given language directly, without reading SystemData.json.
            SetLanguageResourceDictionary(string.Format("{0}_{1}.xaml", targetApplication, Lang));
        }

        public void SwitchLanguage(string inFiveCharLang, string targetApplication)
        {
            // This runs first, so an unknown culture name throws before any dictionary or saved
            // setting changes. A missing XAML file does not throw, and the LangRTEEvents step
            // still runs.
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(inFiveCharLang);
            SetLanguageResourceDictionary(String.Format("{0}_{1}.xaml", targetApplication, inFiveCharLang));
            // The object is discarded and is created only for its constructor's side effect.
            new LangRTEEvents(inFiveCharLang);
        }
        public string GetLocXAMLFilePath(string inFiveCharLang)
        {
            string fileName = inFiveCharLang + ".xaml";
            // Unlike the files loaded above, this name has no application prefix. "en-US" gives
            // ...\Lang\en-US.xaml.
            return Path.Combine( System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "Lang", fileName);

        }
        public string GetUnitMeasureNameJSon()
        {

            string strReturn = string.Empty;
            // Same lookup as the language one, but on UnitMeasure entries. An empty string is
            // returned when no entry is Current.
            var UnitMeasure = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json"))).SelectToken("$.UnitMeasure[?(@.Current == true)]") as JObject;

            if (UnitMeasure != null)
            {
                strReturn = UnitMeasure.GetValue("Id").ToString();
            }

            return strReturn;
        }
    }
}
