/*
 * Verifies a client application by sending it a random challenge and comparing its reply with a
 * locally computed answer. RunAsync loads the application record by GUID through the data manager
 * and generates the challenge. It asks the resolver for the expected response using the stored
 * secret key, then POSTs the challenge as the "challenge" form field to the application's
 * challenge URL. A missing record, a non-success status, a mismatched reply or an exception during
 * the HTTP exchange yields false.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Security.Cryptography;
using Obnovel.Libraries.APILib.Data;

using Obnovel.Libraries.APILib.Requests;

namespace Obnovel.Libraries.APILib
{
    public class AuthenticationChallenge
    {
        private readonly IClientApplicationDataManager m_clientApplicationDataManager;
        private readonly IAuthenticationChallengeResolver m_authenticationChallengeResolver;

        public AuthenticationChallenge(IClientApplicationDataManager i_clientApplicationDataManager, IAuthenticationChallengeResolver i_authenticationChallengeResolver)
        {
            m_clientApplicationDataManager = i_clientApplicationDataManager;
            m_authenticationChallengeResolver = i_authenticationChallengeResolver;
        }

        public async Task<bool> RunAsync(Guid i_appGUID)
        {
            var appInfo = await m_clientApplicationDataManager.GetClientApplicationAsync(i_appGUID).ConfigureAwait(false);
            if (appInfo == null)
                return false;

            var authenticationEndpoint = appInfo.ChallengeURL;
            // Built before the try block, so a null or malformed ChallengeURL throws to the caller
            // instead of yielding false.
            var authenticationEndpointURI = new Uri(authenticationEndpoint);

            var challengeString = this.GenerateChallenge();

            var expectedResponse = m_authenticationChallengeResolver.ComputeResponse(challengeString, appInfo.SecretKey);
    
            using (var client = new HttpClient())
            {
                var postContent = new FormUrlEncodedContent(new Dictionary<string, string> { { "challenge", challengeString } });

                try
                {
                    var response = await client.PostAsync(authenticationEndpoint, postContent).ConfigureAwait(false);

                    // In case of errors we deny authentication by default
                    if (!response.IsSuccessStatusCode)
                        return false;

                    var responseData = response.Content.ReadAsStringAsync().Result;

                    // Exact ordinal string comparison, so any difference in whitespace or letter
                    // case in the reply fails authentication.
                    if (responseData == expectedResponse)
                        return true;

                    return false;
                }
                catch (Exception)
                {
                    // Communication errors defaults to "not authenticated"
                    return false;
                }
            }
        }


        /// <summary>
        /// 64 random bytes encode to an 88-character Base64 string: 21 full 3-byte groups plus one
        /// leftover byte make 22 groups of 4 characters, the last ending in two '=' padding
        /// characters.
        /// </summary>
        private string GenerateChallenge()
        {
            // Create 64 bytes buffer with random data
            byte[] buffer = new byte[64];
            using (var rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(buffer);
            }
            // Transform the buffer in a Base64 encoded string
            return Convert.ToBase64String(buffer);
        }
    }
}
