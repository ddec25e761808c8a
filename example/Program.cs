using System;
using System.Linq;
using System.Threading;
using Evvovik.Api.Common.V2;
using Evvovik.Api.Common.V2.CoreServices;
using Evvovik.Business.Siucom.Contracts;
using Evvovik.Shared.Tools;
using RalbeDor;
using UsbHid;

/// <summary>
/// Plays the host's part: loads the module, then drives the stand-in camera and raises the host's
/// VideoEvents from standard input, a line at a time, until it ends.
/// </summary>
public static class Program
{
    private const int VendorId = 0x1986;
    private const int ProductId = 0x701F;

    public static void Main()
    {
        var locator = new ServiceLocator();
        var eventAggregator = new EventAggregator();
        locator.Register<ILoggerFactory>(new ConsoleLoggerFactory());
        locator.Register(eventAggregator);
        eventAggregator.RegisterFor<VideoEvent>(e => Console.WriteLine($"VideoEvent: {e.MessageParams[0]}"));
        UsbBus.Sent += report => Console.WriteLine($"sent: {BitConverter.ToString(report).Replace('-', ' ')}");

        var module = new EvvovikCameraControllerModule();
        module.RegisterComponents(locator);
        module.WireComponents(locator);
        module.ActivateComponents(locator);

        string line;
        while ((line = Console.ReadLine()) != null)
        {
            if (line == "plug")
            {
                UsbBus.Plug(VendorId, ProductId);
            }
            else if (line == "unplug")
            {
                UsbBus.Unplug(VendorId, ProductId);
            }
            else if (line.StartsWith("hid "))
            {
                var report = line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Skip(1).Select(b => Convert.ToByte(b, 16)).ToArray();
                UsbBus.Report(VendorId, ProductId, report);
            }
            else
            {
                var e = new VideoEvent();
                e.MessageParams[0] = line;
                eventAggregator.RaiseEvent(e);
            }
        }

        // The module handles VideoEvents on the dispatcher: let it finish those raised before the
        // input ended.
        var done = new ManualResetEventSlim();
        new DispatcherContext().BeginInvoke((Action)done.Set);
        done.Wait();
    }
}
