// Stand-in for the USB/Wi-Fi programming device, which cannot be had here.
// dotnet run --project stubs/Pwg4Device -- [--port 7000] [--serial PWG4-0001] [--boot-serial PWG4-B0001]
//     [--signature TEXT] [--aos-damaged] [--aos-state NEED_RESET|NEED_BACK_MAIN_MENU]
// PWG4_ECU_IMAGE names the file its ECU reads return.
using System;
using System.Text;
using System.Threading;
using static DeviceCommunication.DeviceCommunication;

int port = 7000;
var device = new Pwg4Device.DeviceStandIn();
for (int i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port": port = int.Parse(args[++i]); break;
        case "--serial": device.State.SerialNumber = args[++i]; break;
        case "--boot-serial": device.State.SerialNumberBoot = args[++i]; break;
        case "--signature": device.State.Signature = Encoding.UTF8.GetBytes(args[++i]); break;
        // A device whose firmware is damaged starts in boot, where the memory check fails.
        case "--aos-damaged": (device.State.AosValid, device.State.InBoot) = (false, true); break;
        case "--aos-state": device.State.AosState = Enum.Parse<PresentStates>(args[++i]); break;
    }
}
device.Start(port);
Console.WriteLine($"PWG4 stand-in {device.State.SerialNumber} on 127.0.0.1:{port}");
var stop = new ManualResetEventSlim();
Console.CancelKeyPress += (s, e) => { e.Cancel = true; stop.Set(); };
stop.Wait();
device.Stop();
