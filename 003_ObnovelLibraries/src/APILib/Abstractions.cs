/*
 * Contracts for computing a challenge's expected answer from a secret key and for saving or
 * loading client application records by GUID.
 */
using System;
using System.Threading.Tasks;
using System.Net.Http;
using Obnovel.Libraries.APILib.Data;

namespace Obnovel.Libraries.APILib
{
    public interface IAuthenticationChallengeResolver
    {
        string ComputeResponse(string i_challenge, long i_appSecretKey);
    }

    public interface IClientApplicationDataManager
    {
        Task SaveClientApplicationAsync(ClientApplication i_clientApplication);
        Task<ClientApplication> GetClientApplicationAsync(Guid i_guid);
    }
}
