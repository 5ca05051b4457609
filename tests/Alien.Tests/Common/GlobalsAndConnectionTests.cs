using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using AlienCommonResources;
using AlienCommonResources.BackgroundServices;
using AlienCommonResources.Events;
using AlienCommonResources.Model;
using Alien.Tests.Support;
using DeviceCommunication;
using Xunit;

namespace Alien.Tests.Common
{
    [Collection(DeviceCollection.Name)]
    public class GlobalsAndConnectionTests : IDisposable
    {
        private readonly SuiteHost m_suite = new SuiteHost();
        private readonly UdpClient m_ntp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));

        /// <summary>An NTP server on loopback that answers every request with a server reply.</summary>
        public GlobalsAndConnectionTests()
        {
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var client = new IPEndPoint(IPAddress.Any, 0);
                        m_ntp.Receive(ref client);
                        byte[] reply = new byte[48];
                        reply[0] = 0x24;
                        BitConverter.GetBytes(0xE9000000u).CopyTo(reply, 40);
                        m_ntp.Send(reply, reply.Length, client);
                    }
                }
                catch (Exception e) when (e is SocketException || e is ObjectDisposedException) { }
            }) { IsBackground = true }.Start();
            Environment.SetEnvironmentVariable("ALIEN_NTP_SERVER", m_ntp.Client.LocalEndPoint.ToString());
        }

        public void Dispose()
        {
            m_ntp.Dispose();
            Environment.SetEnvironmentVariable("ALIEN_NTP_SERVER", null);
            m_suite.Dispose();
        }

        /// <summary>The time server keeps silent, so the test takes its 5 s and a tick comes while it runs.</summary>
        [Fact]
        public void ConnectionTestPromptsWhenATestFailsAndSkipsATickWhileOneRuns()
        {
            AlienGlobals.WS_URL = $"http://127.0.0.1:{LoopbackHttp.FreePort()}";
            using var silent = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            Environment.SetEnvironmentVariable("ALIEN_NTP_SERVER", silent.Client.LocalEndPoint.ToString());
            var shown = new BlockingCollection<LongOperationEventArgs>();
            EventHandler<LongOperationEventArgs> onChange = (s, e) => shown.Add(e);
            AlienGlobals.longOperationHelper.Changed += onChange;
            var service = new ConnectionTestService();
            try
            {
                service.InitializeService();
                Assert.True(SpinWait.SpinUntil(() => AlienGlobals.ConnectionWorker.IsBusy, 5000));
                ((Timer)typeof(ConnectionTestService).GetField("m_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Change(100, Timeout.Infinite);
                Assert.True(shown.TryTake(out LongOperationEventArgs prompt, 20000));
                Assert.Equal((LongOperationAction.Show, LongOperationHelper.TEXT, "The internet connection is not available. Check it and try again."),
                    (prompt.Action, prompt.Mode, prompt.Text));
                AlienGlobals.longOperationHelper.Click();
                Assert.True(shown.TryTake(out LongOperationEventArgs closed, 5000));
                Assert.Equal(LongOperationAction.Close, closed.Action);
            }
            finally
            {
                AlienGlobals.longOperationHelper.Changed -= onChange;
                ((Timer)typeof(ConnectionTestService).GetField("m_timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service)).Dispose();
            }
        }

        [Fact]
        public void ConnectionChecksAnswerForTimeServiceAndHost()
        {
            Assert.True(AlienGlobals.GetNetworkTime("pool.ntp.org").Result);
            Assert.Equal(PeerStatus.Up, AlienGlobals.GetPeerConnectionStatus(AlienGlobals.WS_URL, AlienGlobals.CONN_STATUS_ENTRY_POINT).Status);
            Assert.Equal(PeerStatus.Down, AlienGlobals.GetPeerConnectionStatus(AlienGlobals.WS_URL, "no/such/entry").Status);
            Assert.Equal(PeerStatus.Down, AlienGlobals.GetPeerConnectionStatus($"http://127.0.0.1:{LoopbackHttp.FreePort()}", AlienGlobals.CONN_STATUS_ENTRY_POINT).Status);
            Environment.SetEnvironmentVariable("ALIEN_PING_HOST", "127.0.0.1");
            Assert.True(new AlienCommonResources.Devices.DeviceManager().CheckConnectionStatus());
            Environment.SetEnvironmentVariable("ALIEN_PING_HOST", null);

            Environment.SetEnvironmentVariable("ALIEN_NTP_SERVER", $"127.0.0.1:{LoopbackHttp.FreePort()}");
            Assert.False(AlienGlobals.GetNetworkTime("pool.ntp.org").Result);
        }

        [Fact]
        public void ConnectionChecksAnswerDownForAddressesTheyCannotUse()
        {
            Assert.Equal(PeerStatus.Down, AlienGlobals.GetPeerConnectionStatus("peer01", AlienGlobals.CONN_STATUS_ENTRY_POINT).Status);
            Assert.Equal(PeerStatus.Down, AlienGlobals.GetPeerConnectionStatus("127.0.0.1:5080", AlienGlobals.CONN_STATUS_ENTRY_POINT).Status);
            Environment.SetEnvironmentVariable("ALIEN_NTP_SERVER", "127.0.0.1:ntp");
            Assert.False(AlienGlobals.GetNetworkTime("pool.ntp.org").Result);
        }

        [Fact]
        public void TextsMessagesAndConversions()
        {
            Assert.Equal("Downloading {0}...", AlienGlobals.GetTranslation("IDS_DOWNLOADING_FILE"));
            Assert.Equal("IDS_NOT_THERE", AlienGlobals.GetTranslation("IDS_NOT_THERE"));
            Assert.Equal("UM00:703B", AlienGlobals.GetMessageFromResultCode(new ResultCode(28731)));

            Assert.Equal(0, AlienGlobals.SendSuiteMessageWithObject("WS_LOG", "boot failed", AlienGlobals.GetCleanSerialNumber(" PWG4-B0001\0\0")));
            var message = Assert.Single(m_suite.Ws.State.Received("suite-messages"));
            Assert.Equal(("PWG4-B0001", "\"boot failed\""), (message.GetProperty("serialNumber").GetString(), message.GetProperty("object").GetString()));

            Assert.Equal((15100, 10000, 0, 0), (AlienGlobals.ConvertVersionToCheckDownload("01.51.00"), AlienGlobals.ConvertVersionToCheckDownload("1.00.00"),
                AlienGlobals.ConvertVersionToCheckDownload(null), AlienGlobals.ConvertVersionToCheckDownload("v1.2")));
            Assert.Equal("3500.prt", AlienGlobals.ComposePrtName(3500));
            Assert.Equal((0x0201, 0x04030201u), (AlienGlobals.GetWordLH(new byte[] { 1, 2, 3, 4 }, 0), AlienGlobals.GetDWordLH(new byte[] { 0, 1, 2, 3, 4 }, 1)));

            AlienGlobals.WriteLog("first line");
            Assert.EndsWith("- first line" + Environment.NewLine, File.ReadAllText(Path.Combine(AlienGlobals.RootDir, "Log", $"Alien_{DateTime.Now:yyyyMMdd}.log")));
        }

        [Fact]
        public void LongOperationWaitEndsWithAClickOrTheClose()
        {
            var helper = new LongOperationHelper();
            helper.Show(LongOperationHelper.BUTTON, "press");
            var waiting = System.Threading.Tasks.Task.Run(helper.WaitButtonClicked);
            Assert.False(waiting.Wait(200));
            helper.Click();
            Assert.True(waiting.Result);
            waiting = System.Threading.Tasks.Task.Run(helper.WaitButtonClicked);
            helper.Close();
            Assert.False(waiting.Result);
        }
    }
}
