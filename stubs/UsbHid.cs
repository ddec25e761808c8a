// Stand-in for the UsbHid library and for the USB bus with the camera on it, neither of which can
// be had here. UsbHidDevice and CommandMessage are the library's side, as SirocamUAFPlus calls it;
// UsbBus is the device's side, which the host's part (example/, tests/) drives.
using System;
using System.Collections.Generic;
using UsbHid.USB.Classes.Messaging;

namespace UsbHid
{
    /// <summary>
    /// Once connected, and until Disconnect(), follows its device: unplugging disconnects it and
    /// plugging back connects it again.
    /// </summary>
    public class UsbHidDevice
    {
        public event Action OnConnected;
        public event Action OnDisConnected;
        public event Action<byte[]> DataReceived;

        internal readonly (int, int) Ids;

        public bool IsDeviceConnected { get; private set; }

        public UsbHidDevice(int vendorId, int productId)
        {
            Ids = (vendorId, productId);
        }

        public bool Connect()
        {
            if (IsDeviceConnected)
            {
                return true;
            }
            if (UsbBus.Follow(this) == false)
            {
                return false;
            }
            SetConnected(true);
            return true;
        }

        public void Disconnect()
        {
            UsbBus.Forget(this);
            SetConnected(false);
        }

        public void SendMessage(CommandMessage message)
        {
            if (IsDeviceConnected)
            {
                UsbBus.Send(message.Report);
            }
        }

        internal void SetConnected(bool connected)
        {
            IsDeviceConnected = connected;
            (connected ? OnConnected : OnDisConnected)?.Invoke();
        }

        internal void Receive(byte[] report)
        {
            DataReceived?.Invoke(report);
        }
    }

    /// <summary>
    /// The device's side: which devices are plugged, their input reports, and the output reports
    /// sent to them.
    /// </summary>
    public static class UsbBus
    {
        private static readonly HashSet<(int, int)> _plugged = new HashSet<(int, int)>();
        private static readonly List<UsbHidDevice> _followers = new List<UsbHidDevice>();

        public static event Action<byte[]> Sent;

        public static void Plug(int vendorId, int productId)
        {
            lock (_followers)
            {
                _plugged.Add((vendorId, productId));
            }
            foreach (var device in Followers((vendorId, productId), false))
            {
                device.SetConnected(true);
            }
        }

        public static void Unplug(int vendorId, int productId)
        {
            lock (_followers)
            {
                _plugged.Remove((vendorId, productId));
            }
            foreach (var device in Followers((vendorId, productId), true))
            {
                device.SetConnected(false);
            }
        }

        /// <summary>
        /// Hands an input report to every connected UsbHidDevice of those ids.
        /// </summary>
        public static void Report(int vendorId, int productId, byte[] report)
        {
            foreach (var device in Followers((vendorId, productId), true))
            {
                device.Receive(report);
            }
        }

        /// <summary>
        /// Unplugs everything and forgets every UsbHidDevice.
        /// </summary>
        public static void Reset()
        {
            List<(int, int)> plugged;
            lock (_followers)
            {
                plugged = new List<(int, int)>(_plugged);
            }
            foreach (var ids in plugged)
            {
                Unplug(ids.Item1, ids.Item2);
            }
            lock (_followers)
            {
                _followers.Clear();
            }
        }

        internal static bool Follow(UsbHidDevice device)
        {
            lock (_followers)
            {
                if (_plugged.Contains(device.Ids) == false)
                {
                    return false;
                }
                if (_followers.Contains(device) == false)
                {
                    _followers.Add(device);
                }
                return true;
            }
        }

        internal static void Forget(UsbHidDevice device)
        {
            lock (_followers)
            {
                _followers.Remove(device);
            }
        }

        internal static void Send(byte[] report)
        {
            Sent?.Invoke(report);
        }

        private static List<UsbHidDevice> Followers((int, int) ids, bool connected)
        {
            lock (_followers)
            {
                return _followers.FindAll(device => device.Ids == ids && device.IsDeviceConnected == connected);
            }
        }
    }
}

namespace UsbHid.USB.Classes.Messaging
{
    /// <summary>
    /// An output report: the report id 0x00, the command byte, then the data.
    /// </summary>
    public class CommandMessage
    {
        public byte[] Report { get; }

        public CommandMessage(byte command, byte[] data)
        {
            Report = new byte[data.Length + 2];
            Report[1] = command;
            data.CopyTo(Report, 2);
        }
    }
}
