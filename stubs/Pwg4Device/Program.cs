// Stand-in for the USB/Wi-Fi programming device, which cannot be had here.
// dotnet run --project stubs/Pwg4Device -- [--port 7000] [--serial PWG4-0001] [--signature TEXT]
// PWG4_ECU_IMAGE names the file its ECU reads return.
using System;
using System.Text;
using System.Threading;

int port = 7000;
var device = new Pwg4Device.DeviceStandIn();
for (int i = 0; i + 1 < args.Length; i += 2)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[i + 1]); break;
        case "--serial": device.State.SerialNumber = args[i + 1]; break;
        case "--signature": device.State.Signature = Encoding.UTF8.GetBytes(args[i + 1]); break;
    }
}
device.Start(port);
Console.WriteLine($"PWG4 stand-in {device.State.SerialNumber} on 127.0.0.1:{port}");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
device.Stop();
