/*
 * Stores the application's settings in JSON files under the application's base directory and reads
 * them back. SystemData.json holds languages, unit measures and peers.
 * UserSettings/UserSettings.json holds column visibility and order, the chosen language and the
 * window size. VersionsInfo.json is only read. Most methods parse the whole file afresh, edit the
 * resulting JObject and write the whole file back, so nothing is cached between calls. The shared
 * state is the files themselves and the AlienGlobals fields that several methods fill. Every
 * method catches its own exceptions. Four of the SystemData methods respond by rewriting
 * SystemData.json with defaults, while the rest return a fallback value or leave things as they
 * were.
 */
using AlienCommonResources.Model;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AlienCommonResources
{
    /// <summary>
    /// Holds no fields, so each call works only on what is on disk at that moment, and each writing
    /// method replaces the whole file, so the last writer's view is what remains.
    /// </summary>
    public class JsonHelper : IJsonHelper
    {
        /// <summary>
        /// Check if the SystemData.json file has correct file format
        /// </summary>
        public bool SystemDataIsValid()
        {
            bool result = false;
            try
            {
                // Passes only if the file reads and parses as a JSON object and the three keys,
                // where present, hold arrays. A missing key gives null, which the cast accepts, so
                // a file without Peers still counts as valid. A key holding a string or an object
                // makes the cast throw and the result false.
                JObject systemData = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json")));
                JArray supportedLanguages = (JArray)systemData["Languages"];
                JArray supportedUnitMeasures = (JArray)systemData["UnitMeasure"];
                JArray supportedPeers = (JArray)systemData["Peers"];
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Create a default set in the SystemData file
        /// </summary>
        public void ResetSystemData()
        {
            try
            {
                // The nested initializers without new call Add on the collection each property of
                // the new model already holds, so the defaults are appended rather than assigned;
                // if one of those collections is null the exception is swallowed and nothing is
                // written. Of the two default peers only peer01 starts enabled, and no language or
                // unit is marked current.
                string JsonString = JsonConvert.SerializeObject(new SystemDataModel
                {
                    AppVersion = "0.01",

                    Languages = {
                        new SystemDataModel.Languages_Data("it-IT", "Italiano", false),
                        new SystemDataModel.Languages_Data("en-US", "English", false),
                        new SystemDataModel.Languages_Data("fr-FR", "Francais", false),
                        new SystemDataModel.Languages_Data("es-ES", "Espanol", false),
                        new SystemDataModel.Languages_Data("pt-BR", "Portogues", false),
                    },

                    UnitMeasure = {
                        new SystemDataModel.UnitMeasure_Data("CM3", false),
                        new SystemDataModel.UnitMeasure_Data("CUI", false),
                        new SystemDataModel.UnitMeasure_Data("KW", false),
                        new SystemDataModel.UnitMeasure_Data("PS/CV", false),
                        new SystemDataModel.UnitMeasure_Data("HP", false),
                        new SystemDataModel.UnitMeasure_Data("Nm", false),
                        new SystemDataModel.UnitMeasure_Data("FTLB", false),
                    },

                    Peers = {
                        new SystemDataModel.Peers_Data("peer01",true),
                        new SystemDataModel.Peers_Data("peer02",false),
                    }
                });
                // Written without indentation, unlike the update methods, which rewrite the same
                // file indented. Any I/O error is swallowed, so the caller cannot tell whether the
                // reset took place.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json"), JsonString);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Check if the UserSettings.json file has correct file format
        /// </summary>
        public bool UserSettingsIsValid()
        {
            bool result = false;
            try
            {
                // Only ColumnsVisibility is checked, so Languages and ScreenSettings may be absent
                // or malformed and the file still passes; as in SystemDataIsValid, a missing
                // ColumnsVisibility gives null rather than an exception.
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                JArray columnsVisibility = (JArray)userSettings["ColumnsVisibility"];
                result = true;
            }
            catch (Exception)
            {
                result = false;
            }
            return result;
        }

        /// <summary>
        /// Create a default set in the UserSettings file
        /// </summary>
        public void ResetUserSettings()
        {
            try
            {
                // ColumnsVisibility is filled with Add without being assigned here, so it relies
                // on the list the model already holds, while Languages and ScreenSettings are
                // replaced by new lists below.
                UserSettingsModel User = new UserSettingsModel();
                // The sixteen columns carry display indices 2 through 17, each used once, and the
                // order of these calls differs from display order: KW is added twelfth but shows
                // at index 5. Six columns start hidden: ENGINE_MODEL, CM3, EMISSIONS, PS, HP and
                // NM.
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("BRAND", 2, true));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("MODEL", 3, true));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("VERSION", 4, true));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("ENGINE_MANUFACTURER", 9, true));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("ENGINE_MODEL", 12, false));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("ENGINE_CODE", 8, true));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("CM3", 13, false));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("FUEL", 10, true));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("EMISSIONS", 14, false));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("ECU_TYPE", 11, true));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("ECU", 6, true));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("KW", 5, true));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("PS", 15, false));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("HP", 16, false));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("NM", 17, false));
                User.ColumnsVisibility.Add(new UserSettingsModel.ColumnsVisibility_Settings("CONNECTION", 7, true));
                User.Languages = new List<UserSettingsModel.Languages_Settings>();
                // The language entry takes whatever AlienGlobals.Language holds when the reset
                // runs, so that global must be set before calling this.
                User.Languages.Add(new UserSettingsModel.Languages_Settings(AlienGlobals.Language));
                User.ScreenSettings = new List<UserSettingsModel.ScreenSettings_Settings>();
                // This 960 by 540 Normal window is what LoadScreenSettings hands back until
                // SaveScreenSettings replaces it.
                User.ScreenSettings.Add(new UserSettingsModel.ScreenSettings_Settings("Normal", 960, 540));
                string JsonString = JsonConvert.SerializeObject(User);
                // File.WriteAllText does not create the UserSettings folder; if the folder is
                // missing, the DirectoryNotFoundException is swallowed and no file appears.
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json"), JsonString);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///  Update the default language displayed in the UserSettings file
        /// </summary>
        public void UpdateDefaultLang(string defaultLang)
        {
            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                // Only the first Languages entry is overwritten. A missing Languages key or an
                // empty array throws here, the catch reports it to the console, and the file is
                // left unchanged. Any later entries keep their Ids. WhichLangIsAlreadySet returns
                // the last non-empty Id, so with more than one entry this write may not change
                // what it reports.
                userSettings["Languages"][0]["Id"] = defaultLang;
                // Re-serializing the parsed JObject keeps every other key in the file as it was,
                // now indented.
                string JsonString = JsonConvert.SerializeObject(userSettings, Formatting.Indented);
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json"), JsonString);
            }
            catch (Exception ex)
            {
                System.Console.WriteLine("Update Error : " + ex.Message);
            }
        }
        /// <summary>
        /// Reads SystemData.json, not the user settings file. Matching is ordinal and
        /// case-sensitive: after a default reset "en-US" returns true while "en-us" returns false.
        /// </summary>
        public bool IsLangSupported(string Language)
        {
            bool result = false;

            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json")));
                JArray listOfLangs = (JArray)userSettings["Languages"];
                // The loop body only raises the flag, so a language listed twice gives the same
                // true as one listed once.
                foreach (var item in listOfLangs.Where(obj => obj["Id"].Value<string>() == Language))
                {
                    result = true;
                }
            }
            catch (Exception)
            {
                // Any failure, such as a missing file or a missing Languages key, rewrites
                // SystemData.json with defaults, discarding stored peers and the current unit.
                // This call still returns false even if the language is among the defaults, so a
                // retry straight afterwards can give a different answer.
                this.ResetSystemData();
            }

            return result;
        }

        /// <summary>
        /// Returns the user default language set in UserSettings.json
        /// </summary>
        public string WhichLangIsAlreadySet()
        {
            string result = string.Empty;

            try
            {
                // Takes the Id of the last entry whose Id is not empty, since each match
                // overwrites result: with entries "it-IT" then "en-US" it returns "en-US". No such
                // entry, a missing file or any read error leaves the empty string.
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                JArray listOfLangs = (JArray)userSettings["Languages"];
                foreach (var item in listOfLangs.Where(obj => obj["Id"].Value<string>() != ""))
                {
                    result = item["Id"].Value<string>();
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return result;
        }

        /// <summary>
        /// Check if one measure unit is set as current
        /// </summary>
        public bool isUnitMeasureAlreadySet()
        {
            bool result = false;

            try
            {
                // True when at least one UnitMeasure entry has Current set. After ResetSystemData
                // none do, so this returns false until UpdateDefaultUnit marks one.
                JObject systemData = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json")));
                JArray listOfUnitMeasure = (JArray)systemData["UnitMeasure"];
                foreach (var item in listOfUnitMeasure.Where(obj => obj["Current"].Value<bool>()))
                {
                    result = true;
                }
            }
            catch (Exception)
            {
                // Errors rewrite SystemData.json with defaults, which also clears any current
                // unit, and the method returns false.
                this.ResetSystemData();
            }

            return result;
        }

        /// <summary>
        ///  Update the default unit measure in the SystemData file
        /// </summary>
        public void UpdateDefaultUnit(string defaultUnit)
        {
            try
            {
                JObject OldOBJ = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json")));
                JArray UnitMeasure = (JArray)OldOBJ["UnitMeasure"];

                // Clearing every Current flag first and then setting it on entries whose Id equals
                // defaultUnit makes the requested unit the only current one. An Id not in the list
                // leaves every flag false, which isUnitMeasureAlreadySet then reports as nothing
                // set.
                foreach (var item in UnitMeasure)
                {
                    item["Current"] = false;
                }

                foreach (var item in UnitMeasure.Where(obj => obj["Id"].Value<string>() == defaultUnit))
                {
                    item["Current"] = true;
                }

                OldOBJ["UnitMeasure"] = UnitMeasure;
                string JsonString = JsonConvert.SerializeObject(OldOBJ, Formatting.Indented);
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json"), JsonString);
            }
            catch (Exception)
            {
                // A failure here replaces the whole SystemData.json with defaults, so the stored
                // peers and languages are lost as well as the unit choice.
                this.ResetSystemData();
            }
        }

        /// <summary>
        ///  Read and export the actual columns visibility values 
        /// </summary>
        public string ExportColumnSettings()
        {
            // Each column becomes one line "Id~DisplayIndex~Visibility" followed by a newline,
            // with the bool in .NET form: the default BRAND entry gives "BRAND~2~True". Lines
            // follow array order, not display order.
            string result = string.Empty;
            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings" , "UserSettings.json")));
                JArray columnsVisibility = (JArray)userSettings["ColumnsVisibility"];
                foreach (var item in columnsVisibility)
                {
                    // The result grows one line at a time. If an entry lacks DisplayIndex or
                    // Visibility, the cast throws, the caller receives only the lines built before
                    // it, and no error is signalled.
                    result = result + item["Id"].ToString() + "~" + ((int)item["DisplayIndex"]).ToString() + "~" + ((bool)item["Visibility"]).ToString() + "\n";
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        ///  Read and import a set of columns visibility values 
        /// </summary>
        public string ImportColumnSettings()
        {
            // Reads UserSettings.json and returns the same "Id~DisplayIndex~Visibility" text as
            // ExportColumnSettings; nothing is written back to the file.
            string result = string.Empty;
            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                JArray columnsVisibility = (JArray)userSettings["ColumnsVisibility"];
                foreach (var item in columnsVisibility)
                {
                    // A malformed entry cuts the result short here just as in
                    // ExportColumnSettings.
                    result = result + item["Id"].ToString() + "~" + ((int)item["DisplayIndex"]).ToString() + "~" + ((bool)item["Visibility"]).ToString() + "\n";
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        /// <summary>
        ///  Read all columns visibility values in from the UserSettings file to the global variables (defined in AlienGlobals)
        /// </summary>
        public void ReadAllColumnsVisibility() 
        {
            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                JArray columnsVisibility = (JArray)userSettings["ColumnsVisibility"];
                
                // Each entry is tested against fifteen known Ids and copied into the matching
                // AlienGlobals flag. Ids not in that set, CONNECTION among them, are passed over,
                // and a flag whose column is absent from the file keeps its previous value.
                foreach (var item in columnsVisibility)
                {
                    // The tests are not chained with else, but the Ids are distinct strings, so at
                    // most one matches per entry. An error midway, such as a non-boolean
                    // Visibility, keeps the flags set so far and skips the rest.
                    if (item["Id"].ToString() == "BRAND")
                    {
                        AlienGlobals.VehiclesList_Brand_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "MODEL")
                    {
                        AlienGlobals.VehiclesList_Model_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "VERSION")
                    {
                        AlienGlobals.VehiclesList_Version_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "ENGINE_MANUFACTURER")
                    {
                        AlienGlobals.VehiclesList_EngineManufacturer_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "ENGINE_MODEL")
                    {
                        AlienGlobals.VehiclesList_EngineModel_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "ENGINE_CODE")
                    {
                        AlienGlobals.VehiclesList_EngineCode_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "CM3")
                    {
                        AlienGlobals.VehiclesList_CM3_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "FUEL")
                    {
                        AlienGlobals.VehiclesList_Fuel_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "EMISSIONS")
                    {
                        AlienGlobals.VehiclesList_Emissions_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "ECU_TYPE")
                    {
                        AlienGlobals.VehiclesList_ECUType_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "ECU")
                    {
                        AlienGlobals.VehiclesList_ECU_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "KW")
                    {
                        AlienGlobals.VehiclesList_KW_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "PS")
                    {
                        AlienGlobals.VehiclesList_PS_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "HP")
                    {
                        AlienGlobals.VehiclesList_HP_IsChecked = (bool)item["Visibility"];
                    }
                    if (item["Id"].ToString() == "NM")
                    {
                        AlienGlobals.VehiclesList_NM_IsChecked = (bool)item["Visibility"];
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }
        }

        /// <summary>
        /// Appends a CONNECTION column copied from the first entry. ToString followed by Parse
        /// makes a deep copy, so the new entry keeps the first entry's DisplayIndex and any other
        /// fields while Id and Visibility are overwritten. With the default file the first entry is
        /// BRAND at index 2, so CONNECTION also gets 2. Each call appends another entry whatever
        /// the array already holds. An empty array makes First null and aborts before writing.
        /// </summary>
        public void AddConnectionColumn() 
        {
            try
            {
                JObject jsonObject = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                JArray columnsArray = (JArray)jsonObject["ColumnsVisibility"];
                var newColumnToAdd = JToken.Parse(columnsArray.First.ToString());
                newColumnToAdd["Id"] = "CONNECTION";
                newColumnToAdd["Visibility"] = true;
                columnsArray.Add(newColumnToAdd);
                var strJson = JsonConvert.SerializeObject(jsonObject, Formatting.Indented);
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json"), strJson);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Inspects only the first column entry and tests its JSON text for the substring
        /// DisplayIndex, so the text appearing anywhere in that entry counts. An empty or missing
        /// array or an unreadable file gives false.
        /// </summary>
        public bool ExistDisplayIndex() 
        {
            bool result = false;

            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                JArray listOfColumnsVisibility = (JArray)userSettings["ColumnsVisibility"];
                JToken columnObject = listOfColumnsVisibility.First;
                result = columnObject.ToString().Contains("DisplayIndex");
            }
            catch (Exception)
            {
                result = false;
            }

            return result;
        }

        public int ReadColumnDisplayIndex(string columnId) 
        {
            // -1 means not found. It is returned when no entry has columnId, when columnId is not
            // one of the Ids tested below, or on any read error.
            int result = -1;
            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                JArray listOfColumnsVisibility = (JArray)userSettings["ColumnsVisibility"];

                // The Where filter already matches the Id, and the inner tests further limit which
                // Ids can set a result. If the file holds the same Id twice, the last entry wins.
                foreach (var item in listOfColumnsVisibility.Where(obj => obj["Id"].Value<string>() == columnId))
                {
                    if(columnId == "BRAND") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "MODEL") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "VERSION") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "ENGINE_MANUFACTURER") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "ENGINE_MODEL") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "ENGINE_CODE") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "CM3") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "FUEL") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "EMISSIONS") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "TRASMISSION") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "ECU_TYPE") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "ECU") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "KW") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "PS") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "HP") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "NM") { result = (int)item["DisplayIndex"]; }
                    if (columnId == "CONNECTION") { result = (int)item["DisplayIndex"]; }
                }
            }
            catch (Exception)
            {
            }
            return result;
        }

        public void UpdateColumnDisplayIndex(string columnId, int columnIndex)
        {
            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                JArray listOfColumnsVisibility = (JArray)userSettings["ColumnsVisibility"];

                // Sets DisplayIndex on every entry whose Id equals columnId, provided it is one of
                // the Ids tested below. No other entry is renumbered, so two columns can end up
                // sharing an index unless the caller updates both.
                foreach (var item in listOfColumnsVisibility.Where(obj => obj["Id"].Value<string>() == columnId))
                {
                    if (columnId == "BRAND") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "MODEL") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "VERSION") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "ENGINE_MANUFACTURER") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "ENGINE_MODEL") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "ENGINE_CODE") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "CM3") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "FUEL") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "EMISSIONS") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "TRASMISSION") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "ECU_TYPE") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "ECU") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "KW") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "PS") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "HP") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "NM") { item["DisplayIndex"] = columnIndex; }
                    if (columnId == "CONNECTION") { item["DisplayIndex"] = columnIndex; }
                }

                // The file is rewritten, indented, whether or not any entry matched.
                userSettings["ColumnsVisibility"] = listOfColumnsVisibility;
                string JsonString = JsonConvert.SerializeObject(userSettings, Formatting.Indented);
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json"), JsonString);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///  Update columns visibility in the UserSettings file
        /// </summary>
        public void UpdateColumnVisibility(string columnId, bool visibility)
        {
            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                JArray listOfColumnsVisibility = (JArray)userSettings["ColumnsVisibility"];

                // Changes Visibility only for entries whose Id matches columnId and is one of the
                // Ids tested in the loop. Any other Id leaves the array as it was, yet the file is
                // still rewritten.
                foreach (var item in listOfColumnsVisibility.Where(obj => obj["Id"].Value<string>() == columnId))
                {
                    if (columnId == "BRAND") { item["Visibility"] = visibility; }
                    if (columnId == "MODEL") { item["Visibility"] = visibility; }
                    if (columnId == "VERSION") { item["Visibility"] = visibility; }
                    if (columnId == "ENGINE_MANUFACTURER") { item["Visibility"] = visibility; }
                    if (columnId == "ENGINE_MODEL") { item["Visibility"] = visibility; }
                    if (columnId == "ENGINE_CODE") { item["Visibility"] = visibility; }
                    if (columnId == "CM3") { item["Visibility"] = visibility; }
                    if (columnId == "FUEL") { item["Visibility"] = visibility; }
                    if (columnId == "EMISSIONS") { item["Visibility"] = visibility; }
                    if (columnId == "TRASMISSION") { item["Visibility"] = visibility; }
                    if (columnId == "ECU_TYPE") { item["Visibility"] = visibility; }
                    if (columnId == "ECU") { item["Visibility"] = visibility; }
                    if (columnId == "KW") { item["Visibility"] = visibility; }
                    if (columnId == "PS") { item["Visibility"] = visibility; }
                    if (columnId == "HP") { item["Visibility"] = visibility; }
                    if (columnId == "NM") { item["Visibility"] = visibility; }
                }

                // The AlienGlobals flags are not touched here, so ReadAllColumnsVisibility has to
                // run again before they reflect the change.
                userSettings["ColumnsVisibility"] = listOfColumnsVisibility;
                string JsonString = JsonConvert.SerializeObject(userSettings, Formatting.Indented);
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json"), JsonString);
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///  Save screen settings in the UserSetting.json file
        /// </summary>
        public void SaveScreenSettings(string _windowState, double _width, double _height)
        {
            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                JArray screenSettings = (JArray)userSettings["ScreenSettings"];

                // When the key is absent a one-element array is created. Otherwise only the first
                // element is updated, and an empty array makes First null, which throws before the
                // file or the globals change.
                if (screenSettings == null)
                {
                    JArray newScreenSettings = new JArray();
                    JObject obj = new JObject();
                    obj.Add("WindowState", _windowState);
                    obj.Add("Width", _width);
                    obj.Add("Height", _height);
                    newScreenSettings.Add(obj);
                    userSettings.Add("ScreenSettings", newScreenSettings);
                }
                else
                {
                    screenSettings.First["WindowState"] = _windowState;
                    screenSettings.First["Width"] = _width;
                    screenSettings.First["Height"] = _height;
                    userSettings["ScreenSettings"] = screenSettings;
                }

                string JsonString = JsonConvert.SerializeObject(userSettings, Formatting.Indented);
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json"), JsonString);

                // The globals are set only after the write succeeds, so they match what is on
                // disk.
                AlienGlobals.MAINWINDOW_LAST_SIZE = _windowState;
                AlienGlobals.MAINWINDOW_LAST_WIDTH = _width;
                AlienGlobals.MAINWINDOW_LAST_HEIGHT = _height;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        ///  Load screen settings from the UserSetting.json file
        /// </summary>
        public void LoadScreenSettings(ref string _windowState, ref double _width, ref double _height)
        {
            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "UserSettings", "UserSettings.json")));
                JArray screenSettings = (JArray)userSettings["ScreenSettings"];

                // Without ScreenSettings the ref arguments keep the values the caller passed in,
                // so those act as defaults.
                if (screenSettings != null)
                {
                    // Fields are read one at a time into the ref parameters. A missing Width or
                    // Height throws after _windowState has already changed, leaving the caller
                    // with mixed values.
                    _windowState = screenSettings.First["WindowState"].ToString();
                    _width = (double)screenSettings.First["Width"];
                    _height = (double)screenSettings.First["Height"];
                }

                // These globals receive either the loaded values or, when the key is absent, the
                // caller's defaults; the window state is not copied to a global here.
                AlienGlobals.MAINWINDOW_LAST_WIDTH = _width;
                AlienGlobals.MAINWINDOW_LAST_HEIGHT = _height;
            }
            catch (Exception)
            {
            }
        }

        public List<AvailablePeer> ReadPeerList()
        {
            List<AvailablePeer> result = new List<AvailablePeer>();

            try
            {
                JObject userSettings = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json")));
                JArray listOfPeers = (JArray)userSettings["Peers"];

                // Only peers whose Enabled is true are returned, each with its Id as Address and
                // nothing else filled in, so a default file yields just peer01. A missing file
                // gives an empty list without resetting anything. An error midway returns the
                // peers read so far.
                foreach (var item in listOfPeers.Where(obj => obj["Enabled"].Value<bool>()))
                {
                    result.Add(new AvailablePeer
                    {
                        Address = item["Id"].Value<string>()
                    });
                }
            }
            catch (Exception)
            {
            }

            return result;
        }

        public void UpdatePeerList(List<AvailablePeer> peers)
        {
            try
            {
                JObject systemData = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json")));
                JArray listOfPeers = (JArray)systemData["Peers"];

                // For each incoming peer, an existing entry with the same Id gets Enabled set to
                // whether its status is Up, and an unknown address is appended. Stored peers
                // absent from the argument keep their flag.
                foreach (var peer in peers)
                {
                    if (listOfPeers.Where(obj => obj["Id"].Value<string>() == peer.Address).Count() > 0)
                    {
                        // Only the first matching entry is changed, so if the file holds an Id
                        // twice the later copies stay as they were.
                        listOfPeers.Where(obj => obj["Id"].Value<string>() == peer.Address).First()["Enabled"] = peer.ConnectionStatus.Status == PeerStatus.Up;
                    }
                    else
                    {
                        // A new peer is recorded even when it is not Up; it is then stored with
                        // Enabled false and ReadPeerList will not return it.
                        var newPeer = new JObject(new JProperty("Id", peer.Address), new JProperty("Enabled", peer.ConnectionStatus.Status == PeerStatus.Up));
                        listOfPeers.Add(newPeer);
                    }
                }

                systemData["Peers"] = listOfPeers;
                string JsonString = JsonConvert.SerializeObject(systemData, Newtonsoft.Json.Formatting.Indented);
                File.WriteAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SystemData.json"), JsonString);
            }
            catch (Exception ex)
            {
                // Any failure, including a null list or a peer with a null ConnectionStatus,
                // replaces SystemData.json with defaults before the message is logged, dropping
                // every stored peer and choice.
                this.ResetSystemData();
                System.Console.WriteLine("Update Error : " + ex.Message);
            }
        }

        public void ReadVersionsData()
        {
            try
            {
                // The file is parsed before the list is cleared, so a missing or unparsable file
                // leaves the previous AlienGlobals.Versions intact. A missing Versions key clears
                // the list and leaves it empty. An error after the Clear leaves only the entries
                // read before it.
                JObject alienVersionsData = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VersionsInfo.json")));
                JArray listOfAlienVersions = (JArray)alienVersionsData["Versions"];
                AlienGlobals.Versions.Clear();

                foreach (var item in listOfAlienVersions)
                {
                    AlienVersions version = new AlienVersions();
                    // Calling ToString on a missing field throws, so each entry needs all four of
                    // Date, Link, Info and Type.
                    version.Date = item["Date"].ToString();
                    version.Link = item["Link"].ToString();
                    version.Info = item["Info"].ToString();
                    version.Type = item["Type"].ToString();
                    AlienGlobals.Versions.Add(version);
                }
            }
            catch (Exception)
            {
            }
        }

    }
}
