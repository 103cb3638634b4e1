/*
 * Names the byte codes of a device command protocol and the subcommands of a shutter command. It
 * also defines the status and temperature records and the worker-thread requests built around
 * them. The enums only assign values; nothing here sends, parses or orders them. Each command
 * value fits in one byte, and within each enum no two members share a value, so a received byte
 * maps back to at most one name.
 */
namespace prospector_collimator_test
{
    /// <summary>
    /// Byte-based, so casting a received byte gives a named member only when one of the listed
    /// values matches. Codes are not declared in numeric order (0x60 follows 0xFF, and 0x50 follows
    /// 0xB6), and values such as 0x19 have no name.
    /// </summary>
    public enum TProtocolComandsProspector3 : byte
    {
        cmdSyvatoGetSpectrum = 0x01,
        cmdSyvatoClear = 0x02,
        cmdSyvatoStart = 0x03,
        cmdSyvatoStop = 0x04, //04
        cmdSyvatoGetTimers = 0x05,
        cmdSyvatoSetDAC = 0x06,
        cmdSyvatoGetADC = 0x07,
        cmdSyvatoGetLid = 0x08,
        cmdSyvatoSetTask = 0x09,
        cmdSyvatoChangerPosition = 0x0A,
        cmdSyvatoSetCore = 0x0B,
        cmdSyvatoWriteSettings = 0x0C,
        cmdSyvatoReadSettings = 0x0D,
        cmdSyvatoTunemode = 0x0E, //0E
        cmdSyvatoGetAlgorithmVersion = 0x0F,
        cmdSyvatoChangeSpeed = 0x10,
        cmdSyvatoSetActiveSlot = 0x11,
        cmdSyvatoGetActiveSlot = 0x12, //12
        cmdSyvatoReadSettingsSlot = 0x13,
        cmdSyvatoWriteSettingsSlot = 0x14,
        cmdSyvatoStartTube = 0x15,
        cmdSyvatoStopTube = 0x16,
        cmdSyvatoStartFsa = 0x17,
        cmdSyvatoStopFsa = 0x18,
        cmdSyvatoGetDeviceState = 0x1A,
        cmdSyvatoGetBatteryState = 0x1B, //1B
        cmdSyvatoSetUltimateTemperatures = 0x1C,
        cmdSyvatoGetExAdc = 0x1D,
        cmdSyvatoGetEEpromBlockNumbers = 0x20,
        cmdSyvatoReadEEpromBlock = 0x21,
        cmdSyvatoWriteEEpromBlock = 0x22,
        cmdSyvatoGetServiceTimers = 0x23,
        cmdSyvatoSetAutoStopCondition = 0x24,
        cmdSyvatoGetAutoStopStatus = 0x25,
        cmdSyvatoSetOsciloscopeMode = 0x26,
        cmdSyvatoGetFirmwareRevision = 0x27, //27
        cmdSyvatoSetPpcChargeEnable = 0x30,
        cmdSyvatoGetPpcChargeEnable = 0x31,
        cmdSyvatoSetBlockEnable = 0x32,
        cmdSyvatoGetBlockEnable = 0x33,
        cmdSyvatoConnect = 0xA5,
        cmdSyvatoGetID = 0xFF,
        cmdSyvatoSetCollimator = 0x60,
        cmdSyvatoTurnOFF = 0x64,
        cmdSyvatoJLShutterSetCommand = 0x65,
        cmdSyvatoJLShutterGetCommand = 0x66,
        cmdSyvatoPSGetStringId = 0x70,
        cmdSyvatoPSHVEnablePowerPin = 0x71,
        cmdSyvatoPSHVI2CExCommand = 0x72,
        cmdSyvatoPSReadSettings = 0x73,
        cmdSyvatoPSWriteSettings = 0x74,
        cmdSyvatoPSReadHVId = 0x75,
        cmdSyvaToReadFloatTemperature = 0x80,
        cmdSyvaToReadDppExtendedSettings = 0x81,
        cmdSyvaToWriteDppExtendedSettings = 0x82,
        cmdGetAdcT4ValueCount = 0xB0,
        cmdGetAdcT4ValueInfo = 0xB2,
        cmdGetAdcT4Values = 0xB4,
        cmdSetDacT4 = 0xB5,
        cmdSetTempHv = 0xB6,
        cmdSetStabilizationParams = 0x50,
        cmdGetStabilizationResult = 0x51,
        cmdSyvatoGetFirmwaresInfo = 0x52,
        cmdSyvatoReset = 0x53,
        cmdBrireraTest = 0x54,
    }

    /// <summary>
    /// Subcommand bytes run without gaps from 0x00 to 0x10. Each read code for stored data is its
    /// write code plus 8; for example, SC_WRITE_POS1_PWM_DATA 0x03 pairs with SC_READ_POS1_PWM_DATA
    /// 0x0b, and SC_WRITE_DATA 0x07 pairs with SC_READ_DATA 0x0f.
    /// </summary>
    public enum TSHUTTER_SUBCOMMANDS : byte
    {
        SC_SET_POSITION = 0x00,
        SC_SET_WORK_MODE = 0x01,
        SC_POSITION_BY_PWM = 0x02,
        SC_WRITE_POS1_PWM_DATA = 0x03,
        SC_WRITE_POS2_PWM_DATA = 0x04,
        SC_WRITE_TIMEOUT_DATA = 0x05,
        SC_WRITE_SN_DATA = 0x06,
        SC_WRITE_DATA = 0x07,
        SC_STATE_UPDATE = 0x08,
        SC_GET_ID = 0x09,
        SC_GET_STATUS = 0x0a,
        SC_READ_POS1_PWM_DATA = 0x0b,
        SC_READ_POS2_PWM_DATA = 0x0c,
        SC_READ_TIMEOUT_DATA = 0x0d,
        SC_READ_SN_DATA = 0x0e,
        SC_READ_DATA = 0x0f,
        SC_READ_TEMPERATURE = 0x10,
    }

    /// <summary>
    /// Holds one shutter status reading: two end-stop flags, the work state and a presence flag,
    /// all false or Ok in a default instance.
    /// </summary>
    public struct TShutterStatuses
    {
        public bool EndStop1;
        public bool EndStop2;
        public TShutterWorkState WorkState;
        public bool QuvetePresent;
    }
    /// <summary>
    /// Keeps one flag per device condition. The struct has no constructor, so every flag starts
    /// false until it is assigned.
    /// </summary>
    public struct TSyvatoDeviceState
    {
        public bool ShutdownInProgress;
        public bool SampleReady;
        public bool FilterReady;
        public bool TubePowered;
        public bool TubeReady;
        public bool ObjectDetected;
        public bool TriggerDepressed;
        public bool CapPutOn;
        public bool TemperatureOk;
        public bool Collimatorready;
        public bool PoweredByBackupBattery;
        public bool ShutterReady;
    }

    /// <summary>
    /// Only zero has a name, so any nonzero status byte cast to this type compares unequal to Ok
    /// without matching a member.
    /// </summary>
    public enum TSyvatoStatus : byte
    {
        Ok = 0
    }

    /// <summary>
    /// Backed by int rather than byte, unlike the protocol enums above. Ok is 0, so a
    /// default-initialised TShutterStatuses reports Ok.
    /// </summary>
    public enum TShutterWorkState : int
    {
        Ok = 0,
        Busy = 1,
        Error = 2
    }

    /// <summary>
    /// No unit is fixed here, and both readings default to 0.
    /// </summary>
    public struct TTemperatures
    {
        public float DetectorCase;
        public float TubeCase;
    }

    /// <summary>
    /// Members take implicit values counted from 0. The eight get requests are 0–7, and the seven
    /// set requests plus dtsDeviceShutDown are 8–15. dtsAbort is 16, which equals the number of
    /// members declared before it.
    /// </summary>
    public enum ThreadCommands
    {
        dtsGetDeviceState,
        dtsGetShutterId,
        dtsGetShutterTemperatures,
        dtsGetShutterState,
        dtsGetShutterPwm1,
        dtsGetShutterPwm2,
        dtsGetShutterTimeout,
        dtsGetShutterSn,

        dtsSetShutterWorkMode,
        dtsSetShuttetPosition,
        dtsSetShutterPositioByPwm,
        dtsSetShutterPwm1,
        dtsSetShutterPwm2,
        dtsSetShutterTimeout,
        dtsSetShutterSn,
        dtsDeviceShutDown,


        dtsAbort //остановливает поток. Обязательно последняя комманда.
    }
}
