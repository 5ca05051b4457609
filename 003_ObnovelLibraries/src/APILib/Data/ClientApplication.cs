/*
 * Holds one client application's registration data: display name, secret and API keys, enabled
 * flag and challenge URL, with the setter methods as the only way to change them from outside. A
 * GUID of Guid.Empty marks a record that has not yet been given an identifier, which IsNew
 * reports.
 */
using System;

namespace Obnovel.Libraries.APILib.Data
{
    public class ClientApplication
    {

        public Guid GUID { get; private set; } = Guid.Empty;
        public string DisplayName { get; private set; }
        public long SecretKey { get; private set; }
        public long APIKey { get; private set; }
        public bool Enabled { get; private set; }
        public string ChallengeURL { get; private set; }
        public bool IsNew
        {
            get { return GUID == Guid.Empty; }
        }

        public ClientApplication()
        {
        }

        public ClientApplication(string i_displayName, long i_secretKey, long i_apiKey, string i_challengeURL)
        {
            SetInfo(i_displayName, i_secretKey, i_apiKey, i_challengeURL);
        }

        public void SetInfo(string i_displayName, long i_secretKey, long i_apiKey, string i_challengeURL)
        {
            this.DisplayName = i_displayName;
            this.SecretKey = i_secretKey;
            this.APIKey = i_apiKey;
            this.SetChallengeURL(i_challengeURL);
        }

        public void SetGUID(Guid? i_guid)
        {
            // A null GUID resets the record to Empty, so IsNew becomes true again.
            GUID = i_guid ?? Guid.Empty;
        }

        public void SetGUID(string i_guid)
        {
            // Guid.Parse throws on null or malformed text, leaving GUID unchanged.
            GUID = Guid.Parse(i_guid);
        }
        public void SetEnabled(bool i_enabled)
        {
            Enabled = i_enabled;
        }

        public void SetChallengeURL(string i_challengeURL)
        {
            ChallengeURL = i_challengeURL;
        }
    }
}
