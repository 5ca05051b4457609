using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Alien.Tests.Support;
using Obnovel.Libraries.API.Exceptions;
using Obnovel.Libraries.APILib;
using Obnovel.Libraries.APILib.Data;
using Obnovel.Libraries.APILib.Requests;
using Xunit;

namespace Alien.Tests.Libraries
{
    public class ApiLibraryTests
    {
        /// <summary>The caller's two interfaces: a registry of applications and an HMAC answer.</summary>
        private class Registry : IClientApplicationDataManager, IAuthenticationChallengeResolver
        {
            private readonly Dictionary<Guid, ClientApplication> m_apps = new Dictionary<Guid, ClientApplication>();
            public Task SaveClientApplicationAsync(ClientApplication app) { m_apps[app.GUID] = app; return Task.CompletedTask; }
            public Task<ClientApplication> GetClientApplicationAsync(Guid guid) => Task.FromResult(m_apps.GetValueOrDefault(guid));
            public string ComputeResponse(string challenge, long secret)
                => Convert.ToHexString(HMACSHA256.HashData(BitConverter.GetBytes(secret), Encoding.UTF8.GetBytes(challenge)));
        }

        private readonly Registry m_registry = new Registry();

        /// <summary>The client application: answers the posted challenge with the secret it holds.</summary>
        private LoopbackHttp PlayClientApplication(long secret, int status = 200)
            => new LoopbackHttp(r => (status, m_registry.ComputeResponse(WebUtility.UrlDecode(r.Body.Substring("challenge=".Length)), secret)));

        private async Task<Guid> Register(string url, long secret)
        {
            var app = new ClientApplication("tester", secret, 7, url);
            app.SetGUID(Guid.NewGuid());
            await m_registry.SaveClientApplicationAsync(app);
            return app.GUID;
        }

        [Fact]
        public async Task ChallengeVerifiesTheApplicationThatKnowsItsSecret()
        {
            using var client = PlayClientApplication(1234);
            Guid guid = await Register(client.Url, 1234);

            Assert.True(await new AuthenticationChallenge(m_registry, m_registry).RunAsync(guid));
            Assert.Equal("POST", client.Last.Method);
            Assert.Equal(88, WebUtility.UrlDecode(client.Last.Body.Substring("challenge=".Length)).Length);
        }

        [Fact]
        public async Task ChallengeDeniesUnknownWrongFailingAndUnreachableApplications()
        {
            var challenge = new AuthenticationChallenge(m_registry, m_registry);
            Assert.False(await challenge.RunAsync(Guid.NewGuid()));

            using (var impostor = PlayClientApplication(999))
                Assert.False(await challenge.RunAsync(await Register(impostor.Url, 1234)));
            using (var failing = PlayClientApplication(1234, 500))
                Assert.False(await challenge.RunAsync(await Register(failing.Url, 1234)));
            Assert.False(await challenge.RunAsync(await Register($"http://127.0.0.1:{LoopbackHttp.FreePort()}/", 1234)));

            await Assert.ThrowsAsync<UriFormatException>(async () => await challenge.RunAsync(await Register("not a url", 1)));
        }

        private class FormRequest : AuthenticatedRequest
        {
            public FormRequest(Guid guid) : base(guid, "X-App-Id") { AddPostParameter("serial", "SN 1"); }
        }

        [Fact]
        public async Task AuthenticatedRequestSendsHeadersAndFormOrJsonBody()
        {
            using var server = new LoopbackHttp(r => (200, "ok"));
            using var http = new HttpClient();
            Guid guid = Guid.NewGuid();

            var request = new FormRequest(guid) { RequestedLanguage = "it-IT" };
            await request.PerformAsync(HttpMethod.Post, server.Url + "form", http);
            Assert.Equal("/form", server.Last.Path);
            Assert.Equal("it-IT", server.Last.Headers["Accept-Language"]);
            Assert.Equal(guid.ToString(), server.Last.Headers["X-App-Id"]);
            Assert.Equal("serial=SN+1", server.Last.Body);

            request.SetJsonContent(new { Serial = "SN1" });
            await request.PerformAsync(HttpMethod.Post, server.Url, http);
            Assert.Equal("{\"Serial\":\"SN1\"}", server.Last.Body);
            Assert.StartsWith("application/json", server.Last.ContentType);

            await new AuthenticatedRequest().PerformAsync(HttpMethod.Get, server.Url, http);
            Assert.Equal("GET", server.Last.Method);
            Assert.DoesNotContain("X-App-Id", server.Last.Headers.AllKeys);
            Assert.Null(server.Last.Headers["Accept-Language"]);
        }

        private static HttpResponseMessage Response(HttpStatusCode status, string body)
            => new HttpResponseMessage(status) { Content = new StringContent(body), ReasonPhrase = status.ToString() };

        [Fact]
        public async Task ApiErrorExposesStatusTypedBodyAndBadRequestDetails()
        {
            var badRequest = new APIResultException(Response(HttpStatusCode.BadRequest, "{\"Serial\":[\"required\",\"too short\"]}"));
            Assert.Equal(HttpStatusCode.BadRequest, badRequest.HTTPResponseStatusCode);
            Assert.Equal("BadRequest", badRequest.HTTPResponseStatus);
            Assert.Contains("BadRequest", badRequest.Message);
            Assert.Equal(new[] { "required", "too short" }, (await badRequest.GetBadRequestDetailsAsync())["Serial"]);
            Assert.Equal(new[] { "required", "too short" }, badRequest.GetBadRequestDetails()["Serial"]);

            var serverError = new APIResultException(Response(HttpStatusCode.InternalServerError, "-42"));
            Assert.Equal(-42, await serverError.GetHTTPResponseDataAsync<int>());
            Assert.Equal(-42, serverError.GetHTTPResponseData<int>());
            Assert.Null(await serverError.GetBadRequestDetailsAsync());
            Assert.Null(serverError.GetBadRequestDetails());

            var bare = new APIResultException("no response");
            Assert.Null(bare.HTTPResponseStatusCode);
            Assert.Equal("", bare.HTTPResponseStatus);
            Assert.Equal(0, await bare.GetHTTPResponseDataAsync<int>());
            Assert.Null(bare.GetHTTPResponseData<string>());
        }
    }
}
