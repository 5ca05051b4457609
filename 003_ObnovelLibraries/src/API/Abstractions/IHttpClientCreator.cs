using System.Net.Http;

namespace Obnovel.Libraries.API.Abstractions
{
    /// <summary>
    /// Interface class to abstract the creation of HttpClient implementations
    /// </summary>
    public interface IHttpClientCreator
    {
        /// <summary>
        /// Creates and returns a new System.Net.Http.HttpClient implementation
        /// </summary>
        /// <returns>An instance of System.Net.Http.HttpClient</returns>
        HttpClient Create();
    }
}
