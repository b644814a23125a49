// Stand-in for the Velocity USB interface and its sensor, which are not on these machines: it
// answers the vendor requests from its own state. Only tests and the example name it.
using System;
using System.Buffers.Binary;
using System.Text;

namespace CyUSB
{
    /// <summary>A device to plug in and unplug, with a sensor to plug in, unplug and expose.</summary>
    public class StandInVelocityDevice
    {
        private readonly object _lock = new object();
        private readonly CyUSBDevice _usbDevice = new CyUSBDevice();
        private bool _isRadiationDetected;
        // The GET_SENSOR_INFO reply; null while no sensor is plugged in.
        private byte[] _sensorInfo;

        /// <summary>Makes an unplugged device; 4028/32 is the Velocity interface.</summary>
        public StandInVelocityDevice(ushort vendorId = 4028, ushort productId = 32)
        {
            _usbDevice.VendorID = vendorId;
            _usbDevice.ProductID = productId;
            _usbDevice.ControlEndPt = new CyControlEndPoint(this);
        }

        /// <summary>The LED state last sent.</summary>
        public byte Led { get; private set; }
        /// <summary>The binning mode last sent (1 binned).</summary>
        public byte Binning { get; private set; }
        /// <summary>The event detection last sent.</summary>
        public bool EventDetection { get; private set; }
        /// <summary>How many GET_STATUS requests were answered.</summary>
        public int StatusReads { get; private set; }

        /// <summary>Plugs the device in, raising DeviceAttached on every live list.</summary>
        public void Plug()
        {
            USBDeviceList.Plug(_usbDevice, true);
        }

        /// <summary>Unplugs the device, raising DeviceRemoved on every live list.</summary>
        public void Unplug()
        {
            USBDeviceList.Plug(_usbDevice, false);
        }

        /// <summary>Plugs a sensor in.</summary>
        public void PlugSensor(byte type, byte size, byte oem, ushort firmwareVersion, ushort width, ushort height, string serial)
        {
            byte[] info = new byte[25];
            info[0] = type;
            info[1] = size;
            info[2] = oem;
            BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(3), firmwareVersion);
            BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(5), width);
            BinaryPrimitives.WriteUInt16LittleEndian(info.AsSpan(7), height);
            Encoding.ASCII.GetBytes(serial, 0, Math.Min(serial.Length, 16), info, 9);
            lock (_lock)
            {
                _sensorInfo = info;
            }
        }

        /// <summary>Unplugs the sensor.</summary>
        public void UnplugSensor()
        {
            lock (_lock)
            {
                _sensorInfo = null;
            }
        }

        /// <summary>Exposes the sensor: an armed device reports RADIATION_DETECTED.</summary>
        public void Expose()
        {
            lock (_lock)
            {
                _isRadiationDetected = EventDetection;
            }
        }

        internal bool Answer(CyControlEndPoint request, ref byte[] buffer, ref int length)
        {
            lock (_lock)
            {
                if (!USBDeviceList.IsPlugged(_usbDevice) || request.Target != CyConst.TGT_DEVICE || request.ReqType != CyConst.REQ_VENDOR)
                {
                    return false;
                }

                byte[] reply = null;
                bool toDevice = request.Direction == CyConst.DIR_TO_DEVICE;
                switch (request.ReqCode)
                {
                    case 0xB0 when !toDevice:
                        StatusReads++;
                        byte state = (byte)(_isRadiationDetected ? 2 : (EventDetection ? 1 : 0));
                        reply = new byte[] { state, (byte)(null != _sensorInfo ? 1 : 0), Binning };
                        break;
                    case 0xB1 when !toDevice:
                        // With no sensor the request stalls.
                        reply = _sensorInfo;
                        if (null == reply)
                        {
                            return false;
                        }
                        break;
                    case 0xB2 when toDevice:
                        Led = (byte)request.Value;
                        break;
                    case 0xB3 when toDevice:
                        Binning = (byte)request.Value;
                        break;
                    case 0xB4 when toDevice:
                        EventDetection = request.Value != 0;
                        _isRadiationDetected = false;
                        break;
                    default:
                        return false;
                }

                if (toDevice)
                {
                    Console.WriteLine("[stand-in device] request 0x{0:X2}, value {1}", request.ReqCode, request.Value);
                    reply = new byte[0];
                }
                length = Math.Min(Math.Min(length, buffer.Length), reply.Length);
                Array.Copy(reply, buffer, length);
                return true;
            }
        }
    }
}
