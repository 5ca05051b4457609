/*
 * Declares the settings operations an implementation must provide. These cover validating and
 * resetting system data and user settings, updating the default language, unit and column
 * visibility, checking language and unit state, and reading or replacing the peer list.
 */
using System.Collections.Generic;
using AlienCommonResources.Model;

namespace AlienCommonResources
{
    public interface IJsonHelper
    {
        // File operation
        bool SystemDataIsValid();
        void ResetSystemData();
        bool UserSettingsIsValid();
        void ResetUserSettings();
        void UpdateDefaultLang(string defaultLang);
        void UpdateDefaultUnit(string defaultUnit);
        void ReadAllColumnsVisibility();
        void UpdateColumnVisibility(string columnId, bool visibility);

        // Wrapper
        bool IsLangSupported(string Language);
        string WhichLangIsAlreadySet();
        bool isUnitMeasureAlreadySet();

        List<AvailablePeer> ReadPeerList();
        /// <summary>
        /// Takes the whole peer list to store, not single changes.
        /// </summary>
        void UpdatePeerList(List<AvailablePeer> peers);
    }
}
