// Stand-in for the CyUSB library, which no registry serves and which needs a Windows driver:
// the members VelocityUSB calls, listing the StandInVelocityDevices plugged in.
using System;
using System.Collections;
using System.Collections.Generic;

namespace CyUSB
{
    /// <summary>Constants and driver settings.</summary>
    public static class CyConst
    {
        public const byte DEVICES_CYUSB = 1;
        public const byte TGT_DEVICE = 0;
        public const byte REQ_VENDOR = 2;
        public const byte DIR_TO_DEVICE = 0;
        public const byte DIR_FROM_DEVICE = 0x80;

        /// <summary>
        /// Has the driver list devices under a customer GUID; stand-in devices are always listed.
        /// </summary>
        public static void SetCustomerGUID(string classGuid, string customerGuid)
        {
        }
    }

    /// <summary>The vendor and product of a device attached or removed.</summary>
    public class USBEventArgs : EventArgs
    {
        public ushort VendorID { get; set; }
        public ushort ProductID { get; set; }
    }

    /// <summary>A device on the bus.</summary>
    public class USBDevice
    {
        public ushort VendorID { get; internal set; }
        public ushort ProductID { get; internal set; }
    }

    /// <summary>A device bound to the CyUSB driver.</summary>
    public class CyUSBDevice : USBDevice
    {
        public CyControlEndPoint ControlEndPt { get; internal set; }
    }

    /// <summary>
    /// The control endpoint: the setup fields are set, then XferData runs the transfer.
    /// </summary>
    public class CyControlEndPoint
    {
        private readonly StandInVelocityDevice _device;

        internal CyControlEndPoint(StandInVelocityDevice device)
        {
            _device = device;
        }

        public byte Target, ReqType, Direction, ReqCode;
        public ushort Value, Index;

        /// <summary>
        /// Runs the transfer; len is the buffer's length on entry and the bytes moved on return.
        /// </summary>
        public bool XferData(ref byte[] buf, ref int len)
        {
            return _device.Answer(this, ref buf, ref len);
        }
    }

    /// <summary>
    /// The devices plugged in now; raises DeviceAttached and DeviceRemoved until disposed.
    /// </summary>
    public class USBDeviceList : IEnumerable, IDisposable
    {
        private static readonly List<USBDeviceList> LiveLists = new List<USBDeviceList>();
        // Replaced whole on each plug, so readers need no lock.
        private static List<USBDevice> PluggedDevices = new List<USBDevice>();

        public event EventHandler DeviceAttached;
        public event EventHandler DeviceRemoved;

        public USBDeviceList(byte deviceMask)
        {
            lock (LiveLists)
            {
                LiveLists.Add(this);
            }
        }

        public int Count
        {
            get { return PluggedDevices.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return PluggedDevices.GetEnumerator();
        }

        public void Dispose()
        {
            lock (LiveLists)
            {
                LiveLists.Remove(this);
            }
        }

        internal static bool IsPlugged(USBDevice device)
        {
            return PluggedDevices.Contains(device);
        }

        internal static void Plug(USBDevice device, bool attached)
        {
            USBDeviceList[] lists;
            lock (LiveLists)
            {
                List<USBDevice> devices = new List<USBDevice>(PluggedDevices);
                if (attached)
                {
                    devices.Add(device);
                }
                else
                {
                    devices.Remove(device);
                }
                PluggedDevices = devices;
                lists = LiveLists.ToArray();
            }

            USBEventArgs args = new USBEventArgs { VendorID = device.VendorID, ProductID = device.ProductID };
            foreach (USBDeviceList list in lists)
            {
                (attached ? list.DeviceAttached : list.DeviceRemoved)?.Invoke(list, args);
            }
        }
    }
}
