/*
 * Loads the module into a fresh ServiceLocator for each test and drives it through the static
 * UsbBus, the shared EventAggregator and the shared dispatcher thread. Two recorders capture the
 * results: OnSent keeps each output report as its command and first data byte, such as "07 01",
 * and the VideoEvent handler keeps events named "CAMERA ...". The console is swapped for a
 * LogWriter so that assertions can search the log. Module work finishes on other threads, so tests
 * either drain the dispatcher or poll with WaitFor before they compare.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Evvovik.Api.Common.V2;
using Evvovik.Api.Common.V2.CoreServices;
using Evvovik.Business.Siucom.Contracts;
using Evvovik.Shared.Tools;
using RalbeDor.Devices;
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
        /// <summary>
        /// Reports expected in order, written as command byte then first data byte. ExpectSent
        /// joins several of these arrays into one expected sequence.
        /// </summary>
        private static readonly string[] ConnectCommands = { "0D 00", "07 01", "07 00", "07 01", "07 00", "07 01", "07 00" };
        private static readonly string[] OnCommands = { "0B 01", "07 01" };
        private static readonly string[] OffCommands = { "0B 00", "07 00" };
        private static readonly string[] AutofocusCommand = { "03 00" };

        private readonly List<string> _sent = new List<string>();
        private readonly List<VideoEvent> _cameraEvents = new List<VideoEvent>();
        private readonly LogWriter _log = new LogWriter();
        private readonly EventAggregator _eventAggregator = new EventAggregator();

        public ModuleTests()
        {
            // UsbBus is static, so plugged ids and connected devices from an earlier test would
            // otherwise carry over. Reset does not remove Sent subscribers, which is why Dispose
            // unsubscribes.
            UsbBus.Reset();
            Console.SetOut(_log);
            UsbBus.Sent += OnSent;
            // Handlers run on the raising thread, which can be a USB or dispatcher thread, hence
            // the lock. The "CAMERA " filter leaves out the CAPTURE and LIVESTREAM events that the
            // tests raise themselves.
            _eventAggregator.RegisterFor<VideoEvent>(e =>
            {
                lock (_cameraEvents)
                {
                    if (e.MessageParams[0].StartsWith("CAMERA "))
                    {
                        _cameraEvents.Add(e);
                    }
                }
            });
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
            // IndexOf returns -1 when a line is missing, so the range check fails both when
            // "Device connected." is absent and when it appears after "Loaded and activated.".
            var connected = log.IndexOf("EvvovikUAFPlus: Device connected.");
            Assert.InRange(connected, 0, log.IndexOf("EvvovikUAFPlus: Loaded and activated."));
        }

        [Fact]
        public void NoCameraAtStartRetriesUntilPluggedAndIgnoresReportsDuringBlink()
        {
            Load(false);
            Assert.Empty(Sent());

            UsbBus.Plug(VendorId, ProductId);
            // "07 01" is only the second of the seven connect reports, so the 0x65 report arrives
            // while the rest of the sequence may still be pending. The test expects it to raise no
            // camera event.
            WaitFor(() => Sent().Contains("07 01"));
            Report(0x00, 0x65);
            WaitFor(() => _log.ToString().Contains("Device connected."));

            Assert.Equal(ConnectCommands, Sent());
            Assert.Empty(CameraEventNames());
        }

        [Fact]
        public void UnplugDropsCommandsAndReplugConnectsAgain()
        {
            Load(true);

            UsbBus.Unplug(VendorId, ProductId);
            Assert.Contains("EvvovikUAFPlus: Device disconnected.", _log.ToString());
            // Once the device is disconnected, UsbHidDevice.SendMessage drops reports, so this
            // raise must leave the sent list unchanged.
            RaiseAndDrain("CAPTURE STARTED");
            Assert.Equal(ConnectCommands, Sent());

            UsbBus.Plug(VendorId, ProductId);
            ExpectSent(ConnectCommands, ConnectCommands);
        }

        [Fact]
        public void CaptureEventsSwitchTheCameraOnlyWhenItsStateChanges()
        {
            Load(true);

            RaiseAndDrain("CAPTURE STARTED", "CAPTURE STARTED", "CAPTURE CLOSED", "CAPTURE CLOSED", "CAPTURE STARTED",
                "LIVESTREAM CLOSED", "LIVESTREAM CLOSED", "CAPTURE PAUSED");

            // Expected trace: STARTED sends On, the repeated STARTED sends nothing, CLOSED sends
            // Off, the repeated CLOSED sends nothing, STARTED sends On, the first LIVESTREAM
            // CLOSED sends Off, and the remaining events send nothing.
            ExpectSent(ConnectCommands, OnCommands, OffCommands, OnCommands, OffCommands);
        }

        [Fact]
        public void ShortClickStartsAutofocusOnlyWhileOnAndAutofocusReportRaisesCameraSave()
        {
            Load(true);

            RaiseAndDrain("CAPTURE STARTED");
            Report(0x00, 0x67);
            Report(0x00, 0x68);
            Report(0x00, 0x03);
            RaiseAndDrain("CAPTURE CLOSED");
            Report(0x00, 0x67);
            Report(0x00, 0x68);

            ExpectSent(ConnectCommands, OnCommands, AutofocusCommand, OffCommands);
            Assert.Equal(new[] { "CAMERA SAVE" }, CameraEventNames());
        }

        [Fact]
        public void LongPressTogglesTheCameraAndItsReleaseIsNoClick()
        {
            Load(true);

            Report(0x00, 0x67);
            WaitFor(() => CameraEventNames().Contains("CAMERA ON"));
            Report(0x00, 0x68);
            Report(0x00, 0x67);
            // Seven connect reports plus four more means both the On pair and the Off pair have
            // gone out before the release is reported.
            WaitFor(() => Sent().Length == ConnectCommands.Length + 4);
            Report(0x00, 0x68);

            ExpectSent(ConnectCommands, OnCommands, OffCommands);
            Assert.Equal(string.Empty, CameraEvents().Single().MessageParams[2]);
        }

        [Fact]
        public void StateReportsMarkTheCameraAndRaiseItsState()
        {
            Load(true);

            Report(0x00, 0x65);
            RaiseAndDrain("CAPTURE CLOSED", "CAPTURE STARTED");
            Report(0x00, 0x66);
            RaiseAndDrain("CAPTURE STARTED");

            // 0x65 raises CAMERA ON without sending anything, so the following CLOSED sends Off
            // and STARTED sends On. 0x66 then raises CAMERA OFF, so the final STARTED sends On
            // again.
            ExpectSent(ConnectCommands, OffCommands, OnCommands, OnCommands);
            Assert.Equal(new[] { "CAMERA ON", "CAMERA OFF" }, CameraEventNames());
        }

        [Fact]
        public void ShortReportIsLoggedAsErrorAndUnknownCodeDoesNothing()
        {
            Load(true);

            Report(0x00);
            Report(0x00, 0x99);

            Assert.Contains("ERROR EvvovikUAFPlus: AnalyzeRXData", _log.ToString());
            Assert.Equal(ConnectCommands, Sent());
            Assert.Empty(CameraEventNames());
        }

        [Fact]
        public void ShutdownStopsTheConnectRetries()
        {
            var device = new SirocamUAFPlus();
            device.Startup();
            device.Shutdown();

            // Nothing was plugged during Startup, so any connection here could only come from a
            // retry that Shutdown should have stopped.
            UsbBus.Plug(VendorId, ProductId);
            // Past the 2 s retry period.
            Thread.Sleep(2500);

            Assert.False(device.IsConnected);
            Assert.Empty(Sent());
        }

        private void Load(bool plugged)
        {
            if (plugged)
            {
                // The camera is plugged before activation, so the module finds it on its first
                // connect attempt.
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

        private void RaiseAndDrain(params string[] messages)
        {
            foreach (var message in messages)
            {
                var e = new VideoEvent();
                e.MessageParams[0] = message;
                _eventAggregator.RaiseEvent(e);
            }
            // The module handles VideoEvents in order on the shared dispatcher thread.
            var done = new ManualResetEventSlim();
            // The dispatcher runs delegates one at a time in queue order. When done is set, every
            // delegate queued before it has already run.
            new DispatcherContext().BeginInvoke((Action)done.Set);
            Assert.True(done.Wait(5000));
        }

        private static void Report(params byte[] report)
        {
            UsbBus.Report(VendorId, ProductId, report);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // The six-second limit exceeds the two-second retry period, so waits that depend on a
            // retry after plugging can succeed. The condition is polled every 20 ms.
            var deadline = DateTime.Now.AddSeconds(6);
            while (condition() == false)
            {
                Assert.True(DateTime.Now < deadline, "Timed out.");
                Thread.Sleep(20);
            }
        }

        private void ExpectSent(params string[][] commands)
        {
            var expected = commands.SelectMany(c => c).ToArray();
            // The comparison is exact once the count is reached. Any extra report already sent
            // fails it, while one sent later goes unchecked. For example, 7 + 2 + 1 + 2 = 12
            // reports for the autofocus test.
            WaitFor(() => Sent().Length >= expected.Length);
            Assert.Equal(expected, Sent());
        }

        private VideoEvent[] CameraEvents()
        {
            lock (_cameraEvents)
            {
                return _cameraEvents.ToArray();
            }
        }

        private string[] CameraEventNames()
        {
            return CameraEvents().Select(e => e.MessageParams[0]).ToArray();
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
                // Reads bytes 1 and 2 of the report, the command and the first data byte as
                // CommandMessage lays them out. The report must therefore carry at least one data
                // byte.
                _sent.Add($"{report[1]:X2} {report[2]:X2}");
            }
        }

        /// <summary>
        /// The console as the stubs' logger writes to it, read while other threads log.
        /// </summary>
        private class LogWriter : StringWriter
        {
            /// <summary>
            /// The stub's loggers write through WriteLine(string), so this override is the only
            /// write path that needs the lock.
            /// </summary>
            public override void WriteLine(string value)
            {
                lock (this)
                {
                    base.WriteLine(value);
                }
            }

            /// <summary>
            /// Locks on the same object as WriteLine, so a read never runs during a write.
            /// </summary>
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
