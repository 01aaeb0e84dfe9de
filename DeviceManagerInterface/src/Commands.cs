/*
 * Defines the shared enumerations of the device interface: eight well groups, the numbered device
 * command codes, the kinds of event used for logging communication and protocol activity, and
 * which kind of protocol is running. WellGroup members are the keys of both bit maps in
 * WellGroupUtil, so a new group needs an entry in each map. All four enums are marked
 * Serializable.
 */
using System;

namespace DeviceManagerInterface
{
    [Serializable]
    public enum WellGroup
    {
        /// <summary>
        /// Numbering starts at 1, so default(WellGroup) is 0 and matches no member; looking it up
        /// in the WellGroupUtil maps throws KeyNotFoundException.
        /// </summary>
        WG1 = 1,
        WG2 = 2,
        WG3 = 3,
        WG4 = 4,
        WG5 = 5,
        WG6 = 6,
        WG7 = 7,
        WG8 = 8
    }
    [Serializable]
    public enum Commands
    {
        CMD_RESET_PROCESSOR = 1,
        CMD_RELOAD_FIRMWARE = 2,
        CMD_SAVE_REGS = 3,
        CMD_RESTORE_VIRGIN = 4,
        CMD_RESTORE_SAVED_REGS = 5,
        CMD_SYS_INIT = 6,
        CMD_SYS_DEINIT = 7,
        CMD_OUTPUT_STATE = 8,
        CMD_OUTPUT_PRESSURESELECT = 9,
        CMD_SET_PRESSURE_X = 10,
        CMD_SET_PRESSURE_Y = 11,
        CMD_GAS_FLOW_STATE = 12,
        CMD_SEAL = 13,
        CMD_EJECT = 14,
        CMD_SETTEMP = 15,
        CMD_MUTE_STATE = 16,
        CMD_LED_STATE = 17,
        CMD_SAVE_CALIBRATION_OFFSET = 18,
        /// <summary>
        /// No member has the value 19; the codes jump from 18 to 20.
        /// </summary>
        CMD_WRITE_FM_HWID = 20,
        CMD_WRITE_PM_HWID = 21,
        CMD_WRITE_MM_HWID = 22,
        CMD_WRITE_MB_SN = 23
    }

    [Serializable]
    public enum EventType
    {
        /// <summary>
        /// Members take implicit values counted from 0, so inserting one shifts every later value;
        /// FLG_SYS_READY here is 15, unrelated to its bit index 0 in MBR_flags0.
        /// </summary>
        APPLICATION_LAUNCHED,
        APPLICATION_SHUTDOWN,
        COMMUNICATION_OPENED,
        COMMUNICATION_OPEN_ATTEMPT_FAILS,
        COMMUNICATION_LOST,
        EXPERIMENT_OPENED,
        EXPERIMENT_CREATED_BASED_ON_PREVIOUS,
        EXPERIMENT_CREATED,
        SELF_CHECK_EXECUTED,
        PROTOCOL_STARTED,
        PROTOCOL_PAUSED,
        PROTOCOL_RESUMED,
        PROTOCOL_ABORTED,
        PROTOCOL_ENDED_SUCCESSFULLY,
        FLG_SYS_MANIFOLD_CONNECTED,
        FLG_SYS_READY,
        FLG_SYS_SEALED,
        FLG_SYS_SEAL_LOST,
    
        FLG_FM_GAS_A_PRESENT,
        FLG_FM_GAS_B_PRESENT,
        FLG_FM_GAS_A_LOW,
        FLG_FM_GAS_B_LOW,
        FLG_FM_CEPC_C_LEAK,
        FLG_FM_CEPC_D_LEAK,

        FLG_FM_GASFLOW_TIMEOUT,
        FLG_MM_H_TEMP_TIMEOUT,
        FLG_MM_H_OVERTEMP,
        FLG_MM_H_BLOWER_B_TIMEOUT,
        FLG_MM_H_BLOWER_T_TIMEOUT,
        
        FLG_PM_PUMP_TIMEOUT,
        FLG_SYS_MANIFOLD_INCOMP,

        OTHERS,

        InfoIWFailed,

        // manual-mode commands (ManualModeEditorViewModel)
        ManFluid,
        ManPressureX,
        ManPressureY,
        ManWellGroupValve,
        ManGasFlow
    }

    [Serializable]
    public enum CurrentProtocol
    {
        RunProtocol,
        LoadCellsProtocol,
        PrimeProtocol,
        WashProtocol,
    }
}
