using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Evvovik.Api.Common.V2;
using Evvovik.Api.Common.V2.CoreServices;
using Evvovik.Business.Siucom.Contracts;
using UsbHid;
using Xunit;

namespace RalbeDor.Tests
{
    /// <summary>
    /// Loads the module as the host does, with the stand-in camera on the stand-in bus, and
    /// records what the host and the camera see.
    /// </summary>
    public class ModuleTests : IDisposable
    {
        private const int VendorId = 0x1986;
        private const int ProductId = 0x701F;
        private static readonly string[] ConnectCommands = { "0D 00", "07 01", "07 00", "07 01", "07 00", "07 01", "07 00" };

        private readonly List<string> _sent = new List<string>();
        private readonly LogWriter _log = new LogWriter();
        private readonly EventAggregator _eventAggregator = new EventAggregator();

        public ModuleTests()
        {
            UsbBus.Reset();
            Console.SetOut(_log);
            UsbBus.Sent += OnSent;
        }

        public void Dispose()
        {
            UsbBus.Sent -= OnSent;
        }

        [Fact]
        public void LoadWithCameraPluggedConnectsBeforeActivationIsLogged()
        {
            Load(true);

            Assert.Equal(ConnectCommands, Sent());
            var log = _log.ToString();
            var connected = log.IndexOf("EvvovikUAFPlus: Device connected.");
            Assert.InRange(connected, 0, log.IndexOf("EvvovikUAFPlus: Loaded and activated."));
        }

        private void Load(bool plugged)
        {
            if (plugged)
            {
                UsbBus.Plug(VendorId, ProductId);
            }
            var locator = new ServiceLocator();
            locator.Register<ILoggerFactory>(new ConsoleLoggerFactory());
            locator.Register(_eventAggregator);
            var module = new EvvovikCameraControllerModule();
            module.RegisterComponents(locator);
            module.WireComponents(locator);
            module.ActivateComponents(locator);
        }

        private string[] Sent()
        {
            lock (_sent)
            {
                return _sent.ToArray();
            }
        }

        private void OnSent(byte[] report)
        {
            lock (_sent)
            {
                _sent.Add($"{report[1]:X2} {report[2]:X2}");
            }
        }

        /// <summary>
        /// The console as the stubs' logger writes to it, read while other threads log.
        /// </summary>
        private class LogWriter : StringWriter
        {
            public override void WriteLine(string value)
            {
                lock (this)
                {
                    base.WriteLine(value);
                }
            }

            public override string ToString()
            {
                lock (this)
                {
                    return base.ToString();
                }
            }
        }
    }
}
