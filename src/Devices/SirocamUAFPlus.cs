/*
 * Drives a USB HID camera unit: it connects, retrying every 2 seconds until the device answers,
 * sends fixed 7-byte command messages and turns incoming reports into events. Received reports
 * pass from Device_DataReceived to AnalyzeRXData, which switches on the second byte and raises
 * camera-on/off, button and autofocus events. Presses are timed two ways: a one-shot timer raises
 * LongButtonClick if the button is still held after 1000 ms, and release time is compared with
 * press time to raise ShortButtonClick. Startup must be called before anything is received, and
 * reports are ignored until the first connection has finished blinking the LED.
 */
using System;
using System.Timers;

namespace RalbeDor.Devices
{
    public class SirocamUAFPlus : ICameraDevice
    {
        private enum ButtonStates
        {
            pressed,
            unpressed
        };

        UsbHid.UsbHidDevice Device;

        public event DeviceEvent DeviceConnected;
        public event DeviceEvent DeviceDisconnected;
        public event DeviceEvent CameraOn;
        public event DeviceEvent CameraOff;
        public event DeviceEvent ButtonDown;
        public event DeviceEvent ButtonUp;
        public event DeviceEvent ShortButtonClick;
        public event DeviceEvent LongButtonClick;
        public event DeviceEvent AutofocusFinished;
        public event DeviceLog OnError;
        public event DeviceException OnException;

        private string _deviceName;
        private DateTime _lastButtonDownTime;
        /// <summary>
        /// Used both as the long-click timer interval and as the short-click limit in
        /// AnalyzeRXData, so changing it moves both thresholds together.
        /// </summary>
        private readonly int _maxShortClickDuration = 1000; // in milliseconds
        private bool _isActivated = false;
        /// <summary>
        /// Gate for AnalyzeRXData; it stays false until BlinkLED finishes, so reports that arrive
        /// before the first connection or during blinking are dropped.
        /// </summary>
        private bool _handleRXData = false;
        /// <summary>
        /// Created only when the first Connect fails, so it may stay null; Shutdown checks for
        /// that.
        /// </summary>
        private Timer _connectTimer;
        private Timer _longButtonClickTimer;
        private ButtonStates _buttonState;

        public bool IsConnected { get { return Device.IsDeviceConnected; } }
        public bool IsActivated { get { return _isActivated; } }

        public SirocamUAFPlus()
        {
            _deviceName = "SIROCAM UAF+";
            Device = new UsbHid.UsbHidDevice(0x1986, 0x701F);

            //--- init timer for long button click ---
            _longButtonClickTimer = new Timer();
            // One-shot: it fires at most once per start, is started on each button-down report and
            // stopped on button-up.
            _longButtonClickTimer.AutoReset = false;
            _longButtonClickTimer.Interval = _maxShortClickDuration;
            _longButtonClickTimer.Elapsed += LongButtonClickTimerElapsed;
            _buttonState = ButtonStates.unpressed;
        }

        public void Startup()
        {
            try
            {
                Device.OnConnected += Device_OnConnected;
                Device.OnDisConnected += Device_OnDisConnected;
                Device.DataReceived += Device_DataReceived;

                // If the device is absent at start, the retry timer keeps calling Connect until it
                // succeeds.
                if (Device.Connect() == false)
                {
                    StartConnectTimer();
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke("Startup", ex);
            }
        }

        public void Shutdown()
        {
            try
            {
                if (_connectTimer != null)
                {
                    _connectTimer.Stop();
                }

                // Handlers are detached before Disconnect, so no event raised by the disconnect
                // reaches this class or its subscribers.
                Device.OnConnected -= Device_OnConnected;
                Device.OnDisConnected -= Device_OnDisConnected;
                Device.DataReceived -= Device_DataReceived;
                Device.Disconnect();
            }
            catch (Exception ex)
            {
                OnException?.Invoke("Shutdown", ex);
            }
        }

        private void Device_DataReceived(byte[] data)
        {
            AnalyzeRXData(data);
        }

        private void Device_OnDisConnected()
        {
            DeviceDisconnected?.Invoke();
        }

        private void Device_OnConnected()
        {
            // Runs on every connect: it clears the activated flag, sends a default command, blinks
            // three times and only then raises DeviceConnected. The blinking blocks for about 1.8
            // s, since 3 × (300 + 300) ms = 1800 ms.
            SetCameraDefaults();
            BlinkLED(3);
            DeviceConnected?.Invoke();
        }

        public void SetCameraActive(bool DoActivate)
        {
            // Does nothing while disconnected. Otherwise it sends two commands whose first payload
            // byte is 1 to activate or 0 to deactivate, and sets _isActivated without waiting for
            // any reply; 0x65 and 0x66 reports can later change the flag again.
            if (Device.IsDeviceConnected == false)
            {
                return;
            }

            UsbHid.USB.Classes.Messaging.CommandMessage CmdMsg;
            if (DoActivate)
            {
                CmdMsg = new UsbHid.USB.Classes.Messaging.CommandMessage(0x0B, new byte[7] { 0x01, 0, 0, 0, 0, 0, 0 });
                Device.SendMessage(CmdMsg);
                CmdMsg = new UsbHid.USB.Classes.Messaging.CommandMessage(0x07, new byte[7] { 0x01, 0, 0, 0, 0, 0, 0 });
                Device.SendMessage(CmdMsg);
                _isActivated = true;
            }
            else
            {
                CmdMsg = new UsbHid.USB.Classes.Messaging.CommandMessage(0x0B, new byte[7] { 0x00, 0, 0, 0, 0, 0, 0 });
                Device.SendMessage(CmdMsg);
                CmdMsg = new UsbHid.USB.Classes.Messaging.CommandMessage(0x07, new byte[7] { 0x00, 0, 0, 0, 0, 0, 0 });
                Device.SendMessage(CmdMsg);
                _isActivated = false;
            }
        }

        public void StartAutofocus()
        {
            if (Device.IsDeviceConnected == false)
            {
                return;
            }

            UsbHid.USB.Classes.Messaging.CommandMessage CmdMsg;
            CmdMsg = new UsbHid.USB.Classes.Messaging.CommandMessage(0x03, new byte[7] { 0x00, 0, 0, 0, 0, 0, 0 });
            Device.SendMessage(CmdMsg);
        }

        private void AnalyzeRXData(byte[] buffer)
        {
            try
            {
                if (_handleRXData == false)
                {
                    return;
                }

                // The second byte of the report selects the event; unlisted codes are ignored, and
                // a buffer shorter than two bytes throws and is passed on through OnException.
                switch (buffer[1])
                {
                    case 0x03:
                    {                        
                        // Delays AutofocusFinished by 100 ms, blocking the thread that delivered
                        // the report.
                        System.Threading.Thread.Sleep(100);
                        AutofocusFinished?.Invoke();
                    }
                    break;

                    case 0x65:
                    {
                        _isActivated = true;
                        CameraOn?.Invoke();
                    }
                    break;

                    case 0x66:
                    {
                        _isActivated = false;
                        CameraOff?.Invoke();
                    }
                    break;

                    case 0x67:
                    {
                        _buttonState = ButtonStates.pressed;
                        // The timer raises LongButtonClick only if no release report has set the
                        // state back to unpressed by the time it fires.
                        _longButtonClickTimer.Start();
                        _lastButtonDownTime = DateTime.Now;
                        ButtonDown?.Invoke();
                    }
                    break;

                    case 0x68:
                    {
                        _buttonState = ButtonStates.unpressed;
                        _longButtonClickTimer.Stop();
                        ButtonUp?.Invoke();
                        // Example: press at 0 ms and release at 800 ms gives 800 < 1000, so
                        // ShortButtonClick follows ButtonUp; on release at 1200 ms the timer has
                        // already raised LongButtonClick at about 1000 ms and no short click
                        // follows.
                        if ((DateTime.Now - _lastButtonDownTime) < new TimeSpan(0, 0, 0, 0, _maxShortClickDuration))
                        {
                            ShortButtonClick?.Invoke();
                        }
                    }
                    break;
                }
            }
            catch (Exception ex)
            {
                OnException?.Invoke("AnalyzeRXData", ex);
            }
        }

        private void SetCameraDefaults()
        {
            // Reset locally because the device is put back to its default state on each connect.
            _isActivated = false;

            UsbHid.USB.Classes.Messaging.CommandMessage CmdMsg;
            CmdMsg = new UsbHid.USB.Classes.Messaging.CommandMessage(0x0D, new byte[7] { 0x00, 0, 0, 0, 0, 0, 0 });
            Device.SendMessage(CmdMsg);
        }

        private void BlinkLED(int numberOfBlinks)
        {
            _handleRXData = false;
            for (int i = 0; i < numberOfBlinks; i++)
            {
                //--- Lights On ---
                UsbHid.USB.Classes.Messaging.CommandMessage CmdMsg;
                CmdMsg = new UsbHid.USB.Classes.Messaging.CommandMessage(0x07, new byte[7] { 0x01, 0, 0, 0, 0, 0, 0 });
                Device.SendMessage(CmdMsg);
                System.Threading.Thread.Sleep(300);
                //--- Lights off ---
                CmdMsg = new UsbHid.USB.Classes.Messaging.CommandMessage(0x07, new byte[7] { 0x00, 0, 0, 0, 0, 0, 0 });
                Device.SendMessage(CmdMsg);
                System.Threading.Thread.Sleep(300);
            }
            // This is the only place _handleRXData becomes true, so no report is handled before a
            // connection has completed.
            _handleRXData = true;
        }

        private void StartConnectTimer()
        {
            // Each call creates a new timer; its Elapsed runs on a pool thread and repeats every
            // 2000 ms, because AutoReset defaults to true, until Connect returns true.
            _connectTimer = new Timer(2000);
            _connectTimer.Elapsed += OnTimerEvent;
            _connectTimer.Start();
        }

        private void OnTimerEvent(object sender, ElapsedEventArgs e)
        {
            if (Device.Connect())
            {
                _connectTimer.Stop();
            }
        }

        private void LongButtonClickTimerElapsed(object sender, ElapsedEventArgs e)
        {
            // If the button was released before this tick is handled, no long click is raised.
            if (_buttonState == ButtonStates.pressed)
            {
                LongButtonClick?.Invoke();
            }
        }
    }
}
