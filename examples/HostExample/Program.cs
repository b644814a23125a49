using System;
using System.Runtime.InteropServices;
using System.Threading;
using CyUSB;
using Sirona.Schick.SidexisPlugin.Velocity.VelocityHost.Protocol;
using VelocityUSB;

namespace HostExample
{
    /// <summary>
    /// Plays the imaging host program: loads VelocityUSB and calls its C-style methods.
    /// </summary>
    public static class Program
    {
        private static unsafe int Main(string[] args)
        {
            byte scanDataByte = 0;
            if (args.Length < 1 || args.Length > 2 || ("none" != args[0] && !Enum.IsDefined(typeof(SensorType), args[0]))
                || (args.Length == 2 && !byte.TryParse(args[1], out scanDataByte)))
            {
                Console.Error.WriteLine("usage: HostExample <SensorType name | none> [byte at offset 36 of scan_data, default 0]");
                return 2;
            }

            // The stand-in device of stubs/CyUSB plays the Velocity interface and its sensor.
            StandInVelocityDevice device = new StandInVelocityDevice();
            if ("none" != args[0])
            {
                device.PlugSensor((byte)Enum.Parse<SensorType>(args[0]), 2, 1, 0x0103, 1500, 1000, "EX-0001");
            }
            device.Plug();

            VelocityDevice velocity = VelocityDevice.CreateInstance();
            // A second status read means that the first, with its binning, is done.
            SpinWait.SpinUntil(() => device.StatusReads >= 2, 5000);

            byte[] scanData = new byte[64];
            scanData[36] = scanDataByte;
            fixed (byte* scan = scanData)
            {
                velocity.set_auto_acquire(scan, scanData.Length, 1);
                Console.WriteLine("IsAutoAcquireOn: {0}, ShouldSensorBeBinned: {1}", velocity.IsAutoAcquireOn(), velocity.ShouldSensorBeBinned());

                char* xml = null;
                velocity.read_xml_data(&xml);
                Console.WriteLine(new string(xml));
                Marshal.FreeBSTR((IntPtr)xml);

                velocity.set_auto_acquire(scan, scanData.Length, 0);
            }

            VelocityDevice.DestroyInstance();
            return 0;
        }
    }
}
