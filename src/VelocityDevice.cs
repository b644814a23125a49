/*
 * Exposes a single process-wide controller for a USB imaging device that follows attach and detach
 * events from a CyUSB device list and keeps one open device handle at a time. The constructor
 * builds the list and, if a device is already plugged in, runs the attach path at once; removal
 * tears down the handle, the cached status and the sensor info. Acquisition entry points read the
 * latest status snapshot to decide whether to switch event detection on or off. Binning is chosen
 * from the sensor type, a setting, or a caller-supplied scan buffer, and then reported back in an
 * XML string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using CyUSB;
using log4net.Config;
using log4net.Repository;
using Sirona.Schick.SidexisPlugin.Velocity.Calibration;
using Sirona.Schick.SidexisPlugin.Velocity.VelocityHost;
using Sirona.Schick.SidexisPlugin.Velocity.VelocityHost.Protocol;
// ReSharper disable InconsistentNaming

namespace VelocityUSB
{
    /// <summary>
    /// Class used as a singleton interface to control the Velocity USB device.
    /// </summary>
    public partial class VelocityDevice : IDisposable
    {
        /// <summary>
        /// Holds the single instance; it stays null until CreateInstance runs and again after
        /// DestroyInstance.
        /// </summary>
        private static VelocityDevice g_VelocityDevice = null;
        private static log4net.ILog Log = log4net.LogManager.GetLogger(typeof(VelocityDevice));

        private USBDeviceList _usbDeviceList;
        private VelocityUsbDevice _velocityUsbDevice;
        private VelocityDeviceStatus _velocityDeviceStatus;
        /// <summary>
        /// Guards writes to _velocityDeviceStatus in SetVelocityStatus; readers copy the field into
        /// a local instead, so each method works on one consistent snapshot.
        /// </summary>
        private object _statusLock;
        /// <summary>
        /// Filled lazily by GetCachedSensorInfo and cleared when the device is removed, so a newly
        /// attached sensor is queried again.
        /// </summary>
        private VelocitySensorInfo _cachedSensorInfo;
        private CalibDataHelper _calibDataHelper;
        /// <summary>
        /// Stored as int flags (0 or nonzero) rather than bool because they are handed back
        /// unchanged through the int-returning public methods.
        /// </summary>
        private int _isAutoAcqOn;
        private int _shouldBinSensor;
        private Thread _statusThread;
        private CancellationTokenSource _statusCancelToken;
        private Thread _singleUsbRequestThread;

        /// <summary>
        /// Gets the singleton instance of the VelocityUSB device class.
        /// </summary>
        /// <returns>The singleton instance of the VelocityUSB device class.</returns>
        public static VelocityDevice GetInstance()
        {
            return g_VelocityDevice;
        }

        /// <summary>
        /// Creates the singleton instance of the VelocityUSB device class.
        /// </summary>
        /// <returns>The singleton instance of the VelocityUSB device class.</returns>
        public static VelocityDevice CreateInstance()
        {
            // Any earlier instance is disposed first, so its device handle and event subscriptions
            // are released before the new list is built.
            DestroyInstance();
            g_VelocityDevice = new VelocityDevice();
            return g_VelocityDevice;
        }

        /// <summary>
        /// Destroys the singleton instance of the VelocityUSB device class.
        /// </summary>
        public static void DestroyInstance()
        {
            // Calling this when no instance exists does nothing, so repeated calls are harmless.
            if (null != g_VelocityDevice)
            {
                g_VelocityDevice.Dispose();
                g_VelocityDevice = null;
            }
        }

        static VelocityDevice()
        {
            // Logging is configured from the file beside the assembly only if nothing has
            // configured log4net yet, so a host that set up its own logging keeps it.
            ILoggerRepository repository = log4net.LogManager.GetRepository();
            if ((repository != null) && !repository.Configured)
            {
                FileInfo assemblyLogConfigurationFile = new FileInfo(Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "VelocityUSB.log4net.config"));
                if (assemblyLogConfigurationFile.Exists)
                {
                    XmlConfigurator.Configure(assemblyLogConfigurationFile);
                }
            }
        }

        private VelocityDevice()
        {
            _statusLock = new object();

            // The custom GUID is registered before the USBDeviceList is created, so the list is
            // built after that registration is in place.
            CyConst.SetCustomerGUID(VelocityUsbDevice.UsbClassGuid.ToString(), VelocityUsbDevice.VelocityCustomGuid.ToString());
            _usbDeviceList = new USBDeviceList(CyConst.DEVICES_CYUSB);
            _usbDeviceList.DeviceAttached += OnDeviceAttached;
            _usbDeviceList.DeviceRemoved += OnDeviceRemoved;

            // Attach events only come for later plug-ins, so a device already present at startup
            // is found here and passed to OnDeviceAttached with a synthetic event. Only the first
            // device found is used, and its vendor and product IDs are copied so the handler sees
            // the same values a real event would carry.
            Log.InfoFormat("Number of Velocity USB devices found: {0}", _usbDeviceList.Count);

            List<VelocityUsbDevice> foundDevices = VelocityUsbDevice.GetConnectedDevices(VelocityUsbDevice.VelocityHardwareId);
            if (foundDevices.Count > 0)
            {
                USBEventArgs args = new USBEventArgs();
                args.VendorID = foundDevices[0].VendorId;
                args.ProductID = foundDevices[0].ProductId;
                OnDeviceAttached(this, args);
            }
        }

        private void ReleaseResources()
        {
            // The device handle is dropped before the list is unsubscribed and disposed, so
            // teardown happens while the list is still valid.
            DeleteVelocityUsbDevice();

            if (null != _usbDeviceList)
            {
                _usbDeviceList.DeviceAttached -= OnDeviceAttached;
                _usbDeviceList.DeviceRemoved -= OnDeviceRemoved;

                _usbDeviceList.Dispose();
                _usbDeviceList = null;
            }
        }

        private void DeleteVelocityUsbDevice()
        {
            Log.Info("Removing Velocity USB Device...");

            // Cancelling the token and clearing the status and caches first means any caller that
            // reads them afterwards sees no device rather than stale data.
            _statusCancelToken?.Cancel();
            _statusCancelToken = null;
            _statusThread = null;
            SetVelocityStatus(null);
            _cachedSensorInfo = null;
            _calibDataHelper = null;

            if (null != _velocityUsbDevice)
            {
                // The LED is switched back to its power-on state while the handle is still open. A
                // failure here is only logged, so disposal of the handle still goes ahead.
                try
                {
                    _velocityUsbDevice.SetLedState((byte)VelocityReqLedArg.LED_POWER_ON);
                }
                catch (Exception e)
                {
                    Log.Error("Encountered exception trying to change LED to Power On State", e);
                }

                _velocityUsbDevice?.Dispose();
                _velocityUsbDevice = null;
            }
        }

        private void OnDeviceRemoved(object sender, EventArgs e)
        {
            // Only removal events carrying these exact vendor and product IDs, and only while a
            // handle is open, trigger teardown; other devices on the list are ignored.
            if (e is USBEventArgs args && args.VendorID == 4028 && args.ProductID == 32)
            {
                if (null != _velocityUsbDevice)
                {
                    Log.Info("Velocity device disconnected");
                    DeleteVelocityUsbDevice();
                }
            }
        }

        private void SetVelocityStatus(VelocityDeviceStatus status)
        {
            Log.Debug("SetVelocityStatus - waiting for access to lock");
            Monitor.Enter(_statusLock);
            _velocityDeviceStatus = status;
            Monitor.Exit(_statusLock);
            // A null status is logged as state 255 so that clearing the status shows up in the
            // debug log.
            byte deviceState = (status != null ? status.State : (byte)255);
            Log.DebugFormat("SetVelocityStatus - status updated State: {0}", deviceState);
        }

        private VelocityDeviceStatus GetVelocityStatus()
        {
            return _velocityDeviceStatus;
        }

        private VelocitySensorInfo GetCachedSensorInfo()
        {
            // The device is queried only when nothing is cached, a handle exists, and the latest
            // status says a sensor is connected. A null result is stored as well, so the next call
            // tries the device again.
            if (null == _cachedSensorInfo && null != _velocityUsbDevice)
            {
                VelocityDeviceStatus status = _velocityDeviceStatus;
                if (null != status && status.IsSensorConnected == 1)
                {
                    Log.Info("Sensor cache empty, issuing request to USB device");

                    VelocitySensorInfo sensorInfo = _velocityUsbDevice.GetSensorInfo();
                    _cachedSensorInfo = sensorInfo;
                    if (null != sensorInfo)
                    {
                        // The firmware version is split into a high byte and a low byte, so 0x0203
                        // is logged as 2.3.
                        Log.InfoFormat("Connected Sensor Info - Serial: {0}, Size: {1}, Type: {2}, Oem: {3}, Version: {4}.{5}, Dims: {6}x{7}",
                            sensorInfo.Serial, sensorInfo.Size, sensorInfo.Type, sensorInfo.Oem,
                            (sensorInfo.FirmwareVersion >> 8), (sensorInfo.FirmwareVersion & 0xFF), sensorInfo.Width, sensorInfo.Height
                            );
                    }
                }
            }

            return _cachedSensorInfo;
        }

        private void ConfigureSensorBinning()
        {
            // Binning is configured only when a sensor is reported connected and its info can be
            // read; otherwise _shouldBinSensor keeps its previous value.
            VelocityDeviceStatus status = _velocityDeviceStatus;
            if (null != status && status.IsSensorConnected == 1)
            {
                VelocitySensorInfo sensorInfo = GetCachedSensorInfo();
                if (null != sensorInfo)
                {
                    switch (sensorInfo.Type)
                    {
                        case (byte)SensorType.ScanhandleO1:
                        case (byte)SensorType.Scanhandle10:
                            // These sensor types are always binned.
                            _shouldBinSensor = 1;
                            break;

                        case (byte)SensorType.MaximusCamX1:
                        case (byte)SensorType.MaximusCamX1F:
                            // The Maximus camera types read a setting that defaults to 1: a value
                            // of 2 selects binning (1), and 1 or any other value selects no
                            // binning (0).
                            bool shouldBin = (new CDRSettings().GetIntSetting("SynergyUSB", "MAXIMUS_BINNED_MODE", 1) == 2);
                            _shouldBinSensor = (shouldBin ? 1 : 0);
                            break;

                        case (byte)SensorType.EvolveFlame:
                        case (byte)SensorType.EvolveCaliente:
                        case (byte)SensorType.EvolveWitch:
                        case (byte)SensorType.EvolveCovet:
                        case (byte)SensorType.EvolveEsprit:
                        case (byte)SensorType.EvolveNotus:
                        case (byte)SensorType.EvolveEverest:
                        case (byte)SensorType.EvolveCougar:
                        case (byte)SensorType.EvolveBison:
                        case (byte)SensorType.EvolveMasEnthusiae:
                        case (byte)SensorType.EvolveBoldMaximus:
                        case (byte)SensorType.EvolveFortis:
                        case (byte)SensorType.EvolveMaximus:
                        case (byte)SensorType.EvolveSterling:
                        case (byte)SensorType.Evolve10x10:
                        case (byte)SensorType.Evolve9x10:
                        case (byte)SensorType.Evolve8x6:
                        case (byte)SensorType.Evolve5x6:
                        case (byte)SensorType.Evolve8x9:
                        case (byte)SensorType.MaximusFlame:
                        case (byte)SensorType.MaximusCaliente:
                        case (byte)SensorType.MaximusWitch:
                        case (byte)SensorType.MaximusCovet:
                        case (byte)SensorType.MaximusEsprit:
                        case (byte)SensorType.MaximusNotus:
                        case (byte)SensorType.MaximusEverest:
                        case (byte)SensorType.MaximusBison:
                        case (byte)SensorType.MaximusMasEnthusiae:
                        case (byte)SensorType.MaximusBoldMaximus:
                            _shouldBinSensor = 0;
                            break;

                        default:
                            _shouldBinSensor = 0;
                            break;
                    }

                    Log.InfoFormat("Configuring sensor with Binning Mode: {0}", _shouldBinSensor);

                    // The chosen mode byte is passed to the device as a boolean by testing it
                    // against zero.
                    byte binMode = (byte)((_shouldBinSensor == 0) ? VelocityBinningModeArg.NON_BINNING_MODE : VelocityBinningModeArg.X2_BINNING_MODE);
                    _velocityUsbDevice.SetBinning(binMode != 0);
                }
            }
        }

        private int IsSensorBinned()
        {
            VelocityDeviceStatus status = _velocityDeviceStatus;
            // This reports the device's own binning flag from the latest status, not the requested
            // _shouldBinSensor, and gives 0 when no status is known.
            return (status != null && status.Binning == 1 ? 1 : 0);
        }

        public int setup_acquire()
        {
            if (null != _velocityUsbDevice)
            {
                // The method returns 1 whenever a handle and a status exist, even if event
                // detection was left as it was. Detection is switched on only when a sensor is
                // connected and the device is not already in the event-detected state.
                VelocityDeviceStatus status = _velocityDeviceStatus;
                if (null != status)
                {
                    VelocityDeviceState state = (VelocityDeviceState)status.State;
                    if ((state != VelocityDeviceState.VELOCITY_STATE_EVENT_DETECTED) && status.IsSensorConnected == 1)
                    {
                        _velocityUsbDevice.SetEventDetection(true);
                    }

                    return 1;
                }
            }

            return 0;
        }

        public int end_acquire()
        {
            if (null != _velocityUsbDevice)
            {
                VelocityDeviceStatus status = _velocityDeviceStatus;
                if (null != status)
                {
                    VelocityDeviceState state = (VelocityDeviceState)status.State;
                    // Detection stays on while radiation is detected, so an exposure in progress
                    // is not cut short. The method returns 1 under the same conditions as
                    // setup_acquire.
                    if ((state != VelocityDeviceState.VELOCITY_STATE_RADIATION_DETECTED) && status.IsSensorConnected == 1)
                    {
                        _velocityUsbDevice.SetEventDetection(false);
                    }

                    return 1;
                }
            }

            return 0;
        }

        public unsafe int set_auto_acquire(void* scan_data, int szScanData, int auto_on)
        {
            _isAutoAcqOn = auto_on;
            Log.InfoFormat("set_auto_acquire: Auto Acquire is now {0}", (auto_on != 0) ? "enabled" : "disabled");

            // The binning request is the byte at offset 36 of the caller's scan buffer, or 0 when
            // no buffer is given; this overwrites whatever ConfigureSensorBinning chose.
            _shouldBinSensor = (scan_data != null ? ((byte*)scan_data)[36] : 0);
            Log.InfoFormat("set_auto_acquire: Sensor Binning Mode: {0}", _shouldBinSensor);
            // Switching auto acquire on or off directly enables or disables event detection. The
            // method reports 1 whatever those calls return.
            if (auto_on != 0)
            {
                setup_acquire();
            }
            else
            {
                end_acquire();
            }

            return 1;
        }

        public unsafe int read_xml_data(char** pVal)
        {
            if (null != _velocityUsbDevice && pVal != null)
            {
                string xmlFormat =
                    "<VelocityUSB version=\"{0}\">\n" +
                    "\t<Sensor>\n" +
                    "\t\t<INTEGRATION_TIME>7</INTEGRATION_TIME>\n" +
                    "\t\t<RESET_TIME>0</RESET_TIME>\n" +
                    "\t\t<TRIG_MODE>2</TRIG_MODE>\n" +
                    "\t\t<BINNED_MODE>{1}</BINNED_MODE>\n" +
                    "{2}\n" +
                    "\t</Sensor>\n" +
                    "</VelocityUSB>";

                Version version = Assembly.GetExecutingAssembly().GetName().Version;

                // An empty SynergyID element is used when no sensor info is available, so the XML
                // keeps the same shape either way.
                string xmlSensorInfo = "\t\t<SynergyID />";
                VelocitySensorInfo sensorInfo = GetCachedSensorInfo();
                if (null != sensorInfo)
                {
                    string xmlSensorInfoFormat =
                        "\t\t<SynergyID>\n" +
                        "\t\t\t<SensorSize>{0}</SensorSize>\n" +
                        "\t\t\t<SensorType>{1}</SensorType>\n" +
                        "\t\t\t<SerialNumberAscii>{2}</SerialNumberAscii>\n" +
                        "\t\t\t<OEM>{3}</OEM>\n" +
                        "\t\t</SynergyID>";

                    xmlSensorInfo = string.Format(xmlSensorInfoFormat, sensorInfo.Size, sensorInfo.Type, sensorInfo.Serial, sensorInfo.Oem);
                }

                // The device's 0/1 binning flag becomes the 1/2 factor written to BINNED_MODE; for
                // example, a binned sensor produces 2.
                int binning = (IsSensorBinned() == 0) ? 1 : 2;
                *pVal = (char*)Marshal.StringToBSTR(string.Format(xmlFormat, version, binning, xmlSensorInfo)).ToPointer();
                return 1;
            }

            return 0;
        }

        public int IsAutoAcquireOn()
        {
            return _isAutoAcqOn;
        }

        public int ShouldSensorBeBinned()
        {
            return _shouldBinSensor;
        }

        #region IDisposable Support

        // This code added to correctly implement the disposable pattern.
        protected virtual void Dispose(bool disposing)
        {
            // Resources are released only on an explicit Dispose call; a call with disposing set
            // to false does nothing.
            if (disposing)
            {
                ReleaseResources();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            // SuppressFinalize follows the standard disposable pattern once cleanup has already
            // run.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
