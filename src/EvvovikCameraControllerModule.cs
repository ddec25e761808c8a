/*
 * Plugs the camera unit into the host application. WireComponents resolves the logger and event
 * aggregator and subscribes to VideoEvent; ActivateComponents then creates the device, attaches
 * its events and starts it, so it needs WireComponents to have run first. Device events become
 * VideoEvent messages whose first parameter names what happened, while incoming capture-start and
 * close messages switch the camera on or off. Button clicks drive the device directly: a long
 * click toggles activation and a short click starts autofocus when active.
 */
using System;
using Evvovik.Api.Common.V2;
using Evvovik.Api.Common.V2.CoreServices;
using Evvovik.Business.Siucom.Contracts;
using Evvovik.Shared.Tools;
using RalbeDor.Devices;

namespace RalbeDor
{
    /// <summary>
    /// Represents the components for the hardware device SIROCAM UAF+.
    /// </summary>
    public class EvvovikCameraControllerModule : IGenericClientStub
    {
        private ILogger _logger;
        private EventAggregator _eventAggregator;
        private SirocamUAFPlus _device;

        public void RegisterComponents(IServiceRegistrar serviceRegistrar)
        {
        }

        public void WireComponents(IServiceLocator serviceLocator)
        {
            _logger = serviceLocator.Resolve<ILoggerFactory>().GetLogger("EvvovikUAFPlus");
            _eventAggregator = serviceLocator.Resolve<EventAggregator>();

            // The handler is queued through a new DispatcherContext instead of running on the
            // publisher's thread.
            _eventAggregator.RegisterFor<VideoEvent>(evt => new DispatcherContext().BeginInvoke((Action)(() => OnVideoEvent(evt))));
        }

        public void ActivateComponents(IServiceLocator serviceLocator)
        {
            _device = new SirocamUAFPlus();
            _device.DeviceConnected += OnDeviceConnected;
            _device.DeviceDisconnected += OnDeviceDisconnected;
            _device.CameraOn += OnCameraOn;
            _device.CameraOff += OnCameraOff;
            _device.ButtonDown += OnButtonDown;
            _device.ButtonUp += OnButtonUp;
            _device.ShortButtonClick += OnShortButtonClick;
            // Only the long click is marshalled this way, since it comes from a
            // System.Timers.Timer Elapsed handler on a pool thread; the other handlers run on
            // whatever thread delivers the device report.
            _device.LongButtonClick += () => new DispatcherContext().BeginInvoke((Action)OnLongButtonClick);
            _device.AutofocusFinished += OnAutofocusFinished;
            _device.OnException += OnException;
            _device.Startup();

            _logger.Info("Loaded and activated.");
        }

        private void OnException(string message, Exception ex)
        {
            _logger.Error(message, ex);
        }

        private void OnAutofocusFinished()
        {            
            var e = new VideoEvent();
            e.MessageParams[0] = "CAMERA SAVE";
            _eventAggregator.RaiseEvent(e);
        }

        private void OnLongButtonClick()
        {            
            if (_device.IsActivated)
            {
                // Deactivating publishes nothing here; CAMERA OFF is sent only when the device
                // itself reports it.
                _device.SetCameraActive(false);
            }
            else
            {
                _device.SetCameraActive(true);
                // SetCameraActive raises no event itself, so CAMERA ON is published here after
                // activating.
                this.OnCameraOn();
            }
        }

        private void OnShortButtonClick()
        {            
            // Short clicks are ignored while the camera is not activated.
            if (_device.IsActivated)
            {
                _device.StartAutofocus();
            }
        }

        private void OnButtonUp()
        {
        }

        private void OnButtonDown()
        {
        }

        private void OnCameraOff()
        {
            var e = new VideoEvent();
            e.MessageParams[0] = "CAMERA OFF";
            _eventAggregator.RaiseEvent(e);
        }

        private void OnCameraOn()
        {
            var e = new VideoEvent();
            e.MessageParams[2] = string.Empty;
            e.MessageParams[0] = "CAMERA ON";            
            _eventAggregator.RaiseEvent(e);
        }

        private void OnDeviceDisconnected()
        {
            _logger.Debug("Device disconnected.");
        }

        private void OnDeviceConnected()
        {
            _logger.Debug("Device connected.");
        }

        private void OnVideoEvent(VideoEvent msg)
        {
            try
            {
                var eventMessage = msg.MessageParams[0];
                _logger.Debug($"RX: {eventMessage}");

                // Plain ordinal comparisons; messages other than these three are only logged.
                if (string.CompareOrdinal(eventMessage, "CAPTURE STARTED") == 0)
                {
                    CheckAndActivateCameraDevice();
                }

                if (string.CompareOrdinal(eventMessage, "CAPTURE CLOSED") == 0)
                {
                    CheckAndDeactivateCameraDevice();
                }

                if (string.CompareOrdinal(eventMessage, "LIVESTREAM CLOSED") == 0)
                {
                    CheckAndDeactivateCameraDevice();
                }

            }
            catch (Exception ex)
            {
                _logger.Error("OnVideoEvent exception.", ex);               
            }
        }

        private void CheckAndActivateCameraDevice()
        {
            // Skips the command when disconnected or already active, relying on the locally
            // tracked IsActivated flag.
            if (_device.IsConnected && (_device.IsActivated == false))
            {
                _device.SetCameraActive(true);
            }
        }

        private void CheckAndDeactivateCameraDevice()
        {
            // Mirrors the activation check, so a close message for an inactive or absent camera
            // sends nothing.
            if (_device.IsConnected && (_device.IsActivated))
            {
                _device.SetCameraActive(false);
            }
        }
    }
}
