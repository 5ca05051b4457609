using System.Collections.Generic;

namespace AlienCommonResources
{
    /// <summary>SystemData.json: application version, languages, units and peers.</summary>
    public class SystemDataModel
    {
        public string AppVersion { get; set; }
        public List<Languages_Data> Languages { get; set; } = new List<Languages_Data>();
        public List<UnitMeasure_Data> UnitMeasure { get; set; } = new List<UnitMeasure_Data>();
        public List<Peers_Data> Peers { get; set; } = new List<Peers_Data>();

        public class Languages_Data
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public bool Current { get; set; }
            public Languages_Data(string id, string name, bool current) => (Id, Name, Current) = (id, name, current);
        }

        public class UnitMeasure_Data
        {
            public string Id { get; set; }
            public bool Current { get; set; }
            public UnitMeasure_Data(string id, bool current) => (Id, Current) = (id, current);
        }

        public class Peers_Data
        {
            public string Id { get; set; }
            public bool Enabled { get; set; }
            public Peers_Data(string id, bool enabled) => (Id, Enabled) = (id, enabled);
        }
    }

    /// <summary>UserSettings/UserSettings.json: columns, language and window.</summary>
    public class UserSettingsModel
    {
        public List<ColumnsVisibility_Settings> ColumnsVisibility { get; set; }
        public List<Languages_Settings> Languages { get; set; }
        public List<ScreenSettings_Settings> ScreenSettings { get; set; }

        public UserSettingsModel()
        {
            ColumnsVisibility = new List<ColumnsVisibility_Settings>();
        }

        public class ColumnsVisibility_Settings
        {
            public string Id { get; set; }
            public int DisplayIndex { get; set; }
            public bool Visibility { get; set; }
            public ColumnsVisibility_Settings(string id, int displayIndex, bool visibility) => (Id, DisplayIndex, Visibility) = (id, displayIndex, visibility);
        }

        public class Languages_Settings
        {
            public string Id { get; set; }
            public Languages_Settings(string id) => Id = id;
        }

        public class ScreenSettings_Settings
        {
            public string WindowState { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public ScreenSettings_Settings(string windowState, double width, double height) => (WindowState, Width, Height) = (windowState, width, height);
        }
    }

    /// <summary>One entry of VersionsInfo.json.</summary>
    public class AlienVersions
    {
        public string Date { get; set; }
        public string Link { get; set; }
        public string Info { get; set; }
        public string Type { get; set; }
    }
}
