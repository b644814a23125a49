using System;
using System.Collections.Generic;
using System.Threading;
using CyUSB;
using Sirona.Schick.SidexisPlugin.Velocity.VelocityHost;
using Sirona.Schick.SidexisPlugin.Velocity.VelocityHost.Protocol;

namespace VelocityUSB
{
    public partial class VelocityDevice
    {
        private void OnDeviceAttached(object sender, EventArgs e)
        {
            // As on removal, only this one vendor/product pair is handled, and only while no
            // device is held.
            if (e is USBEventArgs args && args.VendorID == 4028 && args.ProductID == 32 && null == _velocityUsbDevice)
            {
                List<VelocityUsbDevice> foundDevices = VelocityUsbDevice.GetConnectedDevices(VelocityUsbDevice.VelocityHardwareId);
                if (foundDevices.Count > 0)
                {
                    _velocityUsbDevice = foundDevices[0];
                    Log.InfoFormat("Velocity device connected: VID {0:X4}, PID {1:X4}", _velocityUsbDevice.VendorId, _velocityUsbDevice.ProductId);

                    VelocityUsbDevice device = _velocityUsbDevice;
                    CancellationToken token = (_statusCancelToken = new CancellationTokenSource()).Token;
                    _statusThread = new Thread(() => PollStatus(device, token)) { IsBackground = true };
                    _statusThread.Start();
                }
            }
        }

        // The device and token are those of one attach; a later attach starts its own thread.
        private void PollStatus(VelocityUsbDevice device, CancellationToken token)
        {
            bool wasSensorConnected = false;

            while (!token.IsCancellationRequested)
            {
                // An exception is logged and polling goes on, so it never ends the host process.
                try
                {
                    VelocityDeviceStatus status = device.GetStatus();
                    if (null != status && !token.IsCancellationRequested)
                    {
                        SetVelocityStatus(status);
                        bool isSensorConnected = status.IsSensorConnected == 1;
                        if (isSensorConnected && !wasSensorConnected)
                        {
                            ConfigureSensorBinning();
                        }
                        else if (!isSensorConnected && wasSensorConnected)
                        {
                            // The next sensor is read afresh.
                            _cachedSensorInfo = null;
                        }

                        wasSensorConnected = isSensorConnected;
                    }
                }
                catch (Exception e)
                {
                    Log.Error("Encountered exception polling the Velocity device status", e);
                }

                token.WaitHandle.WaitOne(100);
            }
        }
    }
}
