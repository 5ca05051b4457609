using System.IO;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Obnovel.PWG4.WS.Client.Models;
using WSPWG4Server;
using Xunit;

namespace Alien.Tests.Support
{
    /// <summary>
    /// The web-service stand-in hosted in-process on a free loopback port, over a fresh data folder
    /// that knows two devices.
    /// </summary>
    public sealed class WsFixture : IAsyncLifetime
    {
        public const string Serial = "PWG4-0001", BootSerial = "PWG4-B0001", OtherSerial = "PWG4-0002";
        public static readonly byte[] Signature = Encoding.ASCII.GetBytes("signature-0001");
        public static readonly byte[] OtherSignature = Encoding.ASCII.GetBytes("signature-0002");

        public WebApplication App { get; private set; }
        public WsState State => App.State();
        public string Url { get; } = $"http://127.0.0.1:{LoopbackHttp.FreePort()}";
        public string DataDir { get; } = Directory.CreateTempSubdirectory("wsdata").FullName;

        public static FileWS Sign(byte[] signature = null) => new FileWS { Name = "signFile", Data = signature ?? Signature };

        public async Task InitializeAsync()
        {
            App = await WsStandIn.StartAsync(Url, DataDir);
            State.AddDevice(new DeviceRecord(Serial, BootSerial, Signature, "CUST-40321"));
            State.AddDevice(new DeviceRecord(OtherSerial, null, OtherSignature, null));
        }

        public async Task DisposeAsync()
        {
            await App.DisposeAsync();
            Directory.Delete(DataDir, true);
        }
    }
}
