using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;
using CyUSB;
using Sirona.Schick.SidexisPlugin.Velocity.VelocityHost.Protocol;

namespace Sirona.Schick.SidexisPlugin.Velocity.VelocityHost
{
    /// <summary>A Velocity USB interface, driven by vendor requests on its control endpoint.</summary>
    public class VelocityUsbDevice : IDisposable
    {
        private static log4net.ILog Log = log4net.LogManager.GetLogger(typeof(VelocityUsbDevice));

        /// <summary>The USB device interface class GUID.</summary>
        public static readonly Guid UsbClassGuid = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
        /// <summary>The GUID that the Velocity driver registers its devices under.</summary>
        public static readonly Guid VelocityCustomGuid = new Guid("5C3F1B7E-0FBC-4020-9D6A-7E1C2B4A0020");
        /// <summary>The hardware ID of the Velocity interface (vendor 4028, product 32).</summary>
        public const string VelocityHardwareId = @"USB\VID_0FBC&PID_0020";

        // The status thread and the host's calls share the one control endpoint.
        private readonly object _transferLock = new object();
        private CyUSBDevice _device;

        private VelocityUsbDevice(CyUSBDevice device)
        {
            _device = device;
            VendorId = device.VendorID;
            ProductId = device.ProductID;
        }

        /// <summary>USB vendor ID.</summary>
        public ushort VendorId { get; }
        /// <summary>USB product ID.</summary>
        public ushort ProductId { get; }

        /// <summary>Gets the plugged devices whose USB\VID_xxxx&amp;PID_xxxx is hardwareId.</summary>
        public static List<VelocityUsbDevice> GetConnectedDevices(string hardwareId)
        {
            List<VelocityUsbDevice> devices = new List<VelocityUsbDevice>();
            using (USBDeviceList usbDeviceList = new USBDeviceList(CyConst.DEVICES_CYUSB))
            {
                foreach (USBDevice device in usbDeviceList)
                {
                    string deviceId = string.Format(@"USB\VID_{0:X4}&PID_{1:X4}", device.VendorID, device.ProductID);
                    if (device is CyUSBDevice cyDevice && string.Equals(deviceId, hardwareId, StringComparison.OrdinalIgnoreCase))
                    {
                        devices.Add(new VelocityUsbDevice(cyDevice));
                    }
                }
            }

            return devices;
        }

        /// <summary>Sets the LED to a VelocityReqLedArg; throws when the request fails.</summary>
        public void SetLedState(byte state)
        {
            Set(VelocityReq.SET_LED, state);
        }

        /// <summary>Sets x2 binning or none; throws when the request fails.</summary>
        public void SetBinning(bool binned)
        {
            Set(VelocityReq.SET_BINNING_MODE, (ushort)(binned ? VelocityBinningModeArg.X2_BINNING_MODE : VelocityBinningModeArg.NON_BINNING_MODE));
        }

        /// <summary>Arms or disarms event detection; throws when the request fails.</summary>
        public void SetEventDetection(bool enabled)
        {
            Set(VelocityReq.SET_EVENT_DETECTION, (ushort)(enabled ? 1 : 0));
        }

        /// <summary>Reads the device status; null when the request fails.</summary>
        public VelocityDeviceStatus GetStatus()
        {
            byte[] reply = Transfer(VelocityReq.GET_STATUS, 0, 3);
            return (null == reply) ? null : new VelocityDeviceStatus { State = reply[0], IsSensorConnected = reply[1], Binning = reply[2] };
        }

        /// <summary>Reads the connected sensor's info; null when the request fails.</summary>
        public VelocitySensorInfo GetSensorInfo()
        {
            byte[] reply = Transfer(VelocityReq.GET_SENSOR_INFO, 0, 25);
            return (null == reply) ? null : new VelocitySensorInfo
            {
                Type = reply[0],
                Size = reply[1],
                Oem = reply[2],
                FirmwareVersion = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(3)),
                Width = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(5)),
                Height = BinaryPrimitives.ReadUInt16LittleEndian(reply.AsSpan(7)),
                Serial = Encoding.ASCII.GetString(reply, 9, 16).TrimEnd('\0'),
            };
        }

        private void Set(VelocityReq request, ushort value)
        {
            if (null == Transfer(request, value, 0))
            {
                throw new IOException(string.Format("Velocity request {0} ({1}) failed", request, value));
            }
        }

        // Gives the reply, or null when the transfer fails or comes back short. A request with
        // no reply sends to the device.
        private byte[] Transfer(VelocityReq request, ushort value, int replyLength)
        {
            byte[] buffer = new byte[replyLength];
            int length = replyLength;
            lock (_transferLock)
            {
                if (null != _device)
                {
                    CyControlEndPoint endPoint = _device.ControlEndPt;
                    endPoint.Target = CyConst.TGT_DEVICE;
                    endPoint.ReqType = CyConst.REQ_VENDOR;
                    endPoint.Direction = (replyLength > 0) ? CyConst.DIR_FROM_DEVICE : CyConst.DIR_TO_DEVICE;
                    endPoint.ReqCode = (byte)request;
                    endPoint.Value = value;
                    endPoint.Index = 0;
                    if (endPoint.XferData(ref buffer, ref length) && length == replyLength)
                    {
                        return buffer;
                    }
                }
            }

            Log.WarnFormat("Velocity request {0} failed", request);
            return null;
        }

        /// <summary>Releases the device: later requests fail.</summary>
        public void Dispose()
        {
            lock (_transferLock)
            {
                _device = null;
            }
        }
    }
}
