namespace Sirona.Schick.SidexisPlugin.Velocity.VelocityHost.Protocol
{
    /// <summary>The vendor request codes of the Velocity USB interface.</summary>
    public enum VelocityReq : byte
    {
        GET_STATUS = 0xB0,
        GET_SENSOR_INFO = 0xB1,
        SET_LED = 0xB2,
        SET_BINNING_MODE = 0xB3,
        SET_EVENT_DETECTION = 0xB4,
    }

    /// <summary>The State byte of the device status; 0 is idle.</summary>
    public enum VelocityDeviceState : byte
    {
        VELOCITY_STATE_EVENT_DETECTED = 1,
        VELOCITY_STATE_RADIATION_DETECTED = 2,
    }

    /// <summary>The Value of a SET_LED request.</summary>
    public enum VelocityReqLedArg : byte
    {
        LED_POWER_ON = 1,
    }

    /// <summary>The Value of a SET_BINNING_MODE request.</summary>
    public enum VelocityBinningModeArg : byte
    {
        NON_BINNING_MODE = 0,
        X2_BINNING_MODE = 1,
    }

    /// <summary>The Type byte of the sensor info.</summary>
    public enum SensorType : byte
    {
        ScanhandleO1 = 1,
        Scanhandle10,
        MaximusCamX1,
        MaximusCamX1F,
        EvolveFlame,
        EvolveCaliente,
        EvolveWitch,
        EvolveCovet,
        EvolveEsprit,
        EvolveNotus,
        EvolveEverest,
        EvolveCougar,
        EvolveBison,
        EvolveMasEnthusiae,
        EvolveBoldMaximus,
        EvolveFortis,
        EvolveMaximus,
        EvolveSterling,
        Evolve10x10,
        Evolve9x10,
        Evolve8x6,
        Evolve5x6,
        Evolve8x9,
        MaximusFlame,
        MaximusCaliente,
        MaximusWitch,
        MaximusCovet,
        MaximusEsprit,
        MaximusNotus,
        MaximusEverest,
        MaximusBison,
        MaximusMasEnthusiae,
        MaximusBoldMaximus,
    }

    /// <summary>The GET_STATUS reply.</summary>
    public class VelocityDeviceStatus
    {
        /// <summary>A VelocityDeviceState; 0 is idle.</summary>
        public byte State { get; set; }
        /// <summary>1 when a sensor is connected.</summary>
        public byte IsSensorConnected { get; set; }
        /// <summary>1 when the sensor is binned.</summary>
        public byte Binning { get; set; }
    }

    /// <summary>The GET_SENSOR_INFO reply.</summary>
    public class VelocitySensorInfo
    {
        /// <summary>A SensorType.</summary>
        public byte Type { get; set; }
        /// <summary>The sensor size.</summary>
        public byte Size { get; set; }
        /// <summary>The OEM code.</summary>
        public byte Oem { get; set; }
        /// <summary>Major version in the high byte, minor in the low byte.</summary>
        public ushort FirmwareVersion { get; set; }
        /// <summary>Width in pixels.</summary>
        public ushort Width { get; set; }
        /// <summary>Height in pixels.</summary>
        public ushort Height { get; set; }
        /// <summary>The serial number.</summary>
        public string Serial { get; set; }
    }
}
