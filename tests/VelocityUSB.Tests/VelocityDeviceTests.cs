using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using CyUSB;
using Sirona.Schick.SidexisPlugin.Velocity.VelocityHost.Protocol;
using Xunit;

// The tests share the VelocityDevice singleton and the stand-in bus.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace VelocityUSB.Tests
{
    public class VelocityDeviceTests : IDisposable
    {
        private static readonly string SettingsFile = Path.Combine(AppContext.BaseDirectory, "VelocityUSB.settings.ini");
        /// <summary>
        /// The file's text is captured per test instance so that Dispose can write it back after
        /// tests that overwrite or delete it.
        /// </summary>
        private readonly string _settings = File.ReadAllText(SettingsFile);
        private readonly StandInVelocityDevice _device = new StandInVelocityDevice();

        public void Dispose()
        {
            VelocityDevice.DestroyInstance();
            _device.Unplug();
            File.WriteAllText(SettingsFile, _settings);
        }

        private VelocityDevice Start(SensorType? sensorType)
        {
            if (null != sensorType)
            {
                _device.PlugSensor((byte)sensorType, 2, 1, 0x0103, 1500, 1000, "SN-1");
            }
            // The sensor is plugged before the device, so the first status poll already reports it
            // and configures binning.
            _device.Plug();
            VelocityDevice velocity = VelocityDevice.CreateInstance();
            WaitForPoll();
            return velocity;
        }

        // Two more status reads mean that a whole poll ran after this call.
        private void WaitForPoll()
        {
            // Two more reads are needed because a read already in flight counts once. For example,
            // with 3 reads here, read 4 may belong to a poll that began earlier, but read 5 starts
            // only after read 4's poll has finished.
            int reads = _device.StatusReads;
            WaitFor(() => _device.StatusReads >= reads + 2);
        }

        private static void WaitFor(Func<bool> condition)
        {
            // The 5000 ms limit turns a hang into a failed assertion rather than a blocked run.
            Assert.True(SpinWait.SpinUntil(condition, 5000));
        }

        private static unsafe string ReadXml()
        {
            char* xml = null;
            // A return of 0 covers both no device held and a null pointer, and ReadXml reports
            // either as null. The caller owns the returned BSTR and frees it.
            if (0 == VelocityDevice.GetInstance().read_xml_data(&xml))
            {
                return null;
            }
            string text = new string(xml);
            Marshal.FreeBSTR((IntPtr)xml);
            return text;
        }

        [Fact]
        public void Start_BinsMaximusCamX1WhenTheSettingIs2()
        {
            // This file replaces the saved settings for this test only. In the theory below,
            // MaximusCamX1 under the saved settings is left unbinned.
            File.WriteAllText(SettingsFile, "[SynergyUSB]\nMAXIMUS_BINNED_MODE=2\n");
            VelocityDevice velocity = Start(SensorType.MaximusCamX1);

            Assert.Same(velocity, VelocityDevice.GetInstance());
            Assert.True(log4net.LogManager.GetRepository().Configured);
            Assert.Equal(1, _device.Binning);
            WaitForPoll();
            Assert.Contains("<BINNED_MODE>2</BINNED_MODE>", ReadXml());
            Assert.Contains("<SerialNumberAscii>SN-1</SerialNumberAscii>", ReadXml());
        }

        [Fact]
        public void HotPlug_OpensAndReleasesOnlyTheVelocityDevice()
        {
            VelocityDevice.CreateInstance();
            Assert.Null(ReadXml());
            _device.Plug();
            Assert.NotNull(ReadXml());

            // Vendor 1234 with the Velocity product ID matches no handled pair, so its attach and
            // removal leave the held device untouched.
            StandInVelocityDevice other = new StandInVelocityDevice(1234, 32);
            other.Plug();
            other.Unplug();
            Assert.NotNull(ReadXml());

            _device.Unplug();
            Assert.Null(ReadXml());
        }

        [Theory]
        [InlineData(SensorType.ScanhandleO1, 1)]
        [InlineData(SensorType.EvolveFlame, 0)]
        [InlineData(SensorType.MaximusCamX1, 0)]
        public void SensorConnected_SetsBinningBySensorType(SensorType sensorType, int binned)
        {
            Start(sensorType);

            Assert.Equal(binned, _device.Binning);
        }

        [Fact]
        public void SensorSwap_ReadsTheNewSensor()
        {
            Start(SensorType.EvolveFlame);
            Assert.Contains("SN-1", ReadXml());

            _device.UnplugSensor();
            // The empty SynergyID shows that the cached sensor info was cleared. The new sensor is
            // then read afresh, and as a ScanhandleO1 it is binned.
            WaitFor(() => ReadXml().Contains("<SynergyID />"));
            _device.PlugSensor((byte)SensorType.ScanhandleO1, 1, 1, 0x0100, 800, 600, "NEW");
            WaitFor(() => ReadXml().Contains("NEW") && 1 == _device.Binning);
        }

        [Fact]
        public void Acquire_ArmsAndDisarmsButNotDuringAnExposure()
        {
            VelocityDevice velocity = Start(SensorType.EvolveFlame);
            Assert.Equal(1, velocity.setup_acquire());
            Assert.True(_device.EventDetection);
            Assert.Equal(1, velocity.end_acquire());
            Assert.False(_device.EventDetection);

            velocity.setup_acquire();
            // After an exposure and a poll, end_acquire still returns 1 but leaves event detection
            // armed.
            _device.Expose();
            WaitForPoll();
            Assert.Equal(1, velocity.end_acquire());
            Assert.True(_device.EventDetection);

            _device.Unplug();
            // With the device gone, both calls return 0.
            Assert.Equal(0, velocity.setup_acquire());
            Assert.Equal(0, velocity.end_acquire());
        }

        [Fact]
        public unsafe void SetAutoAcquire_TakesBinningFromByte36AndArms()
        {
            VelocityDevice velocity = Start(SensorType.EvolveFlame);
            byte[] scanData = new byte[64];
            scanData[36] = 1;
            fixed (byte* scan = scanData)
            {
                Assert.Equal(1, velocity.set_auto_acquire(scan, scanData.Length, 1));
            }
            Assert.Equal(1, velocity.IsAutoAcquireOn());
            Assert.Equal(1, velocity.ShouldSensorBeBinned());
            Assert.True(_device.EventDetection);

            // Turning auto acquire off takes a null buffer of length 0.
            velocity.set_auto_acquire(null, 0, 0);
            Assert.Equal(0, velocity.ShouldSensorBeBinned());
            Assert.False(_device.EventDetection);
        }

        [Fact]
        public unsafe void ReadXmlData_WritesAnEmptySynergyIdWithNoSensorAndRefusesANullPointer()
        {
            VelocityDevice velocity = Start(null);

            Assert.Contains("<SynergyID />", ReadXml());
            Assert.Equal(0, velocity.read_xml_data(null));
        }

        [Fact]
        public void DestroyInstance_PowersTheLedOn()
        {
            Start(null);
            VelocityDevice.DestroyInstance();

            Assert.Equal((byte)VelocityReqLedArg.LED_POWER_ON, _device.Led);
            Assert.Null(VelocityDevice.GetInstance());
        }

        [Fact]
        public void CDRSettings_GivesTheDefaultWithNoFile()
        {
            // Dispose rewrites the deleted file afterwards.
            File.Delete(SettingsFile);

            Assert.Equal(1, new CDRSettings().GetIntSetting("SynergyUSB", "MAXIMUS_BINNED_MODE", 1));
        }
    }
}
