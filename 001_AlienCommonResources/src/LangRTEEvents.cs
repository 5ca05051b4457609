/*
 * Event arguments that carry a language id. Constructing one also passes that id to
 * JsonHelper.UpdateDefaultLang, so creating the object has a side effect beyond holding the value.
 */
using System;

namespace AlienCommonResources
{
    public class LangRTEEvents : EventArgs
    {
        public LangRTEEvents(string LanguageChange)
        {
            //Event Contructor
            //Set Last Language used
            Lang = LanguageChange;
            //Update SystemData.json
            IJsonHelper JsonMan = new JsonHelper();
            JsonMan.UpdateDefaultLang(LanguageChange);
        }
        public string Lang { get; set; }
    }
}
