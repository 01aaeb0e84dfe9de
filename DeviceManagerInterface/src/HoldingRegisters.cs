using System;
using System.Linq;

namespace DeviceManagerInterface
{
    /// <summary>
    /// Holding register addresses, zero-based as used by ReadHoldingRegisters and
    /// WriteHoldingRegisters.
    /// </summary>
    public enum HoldingRegisters
    {
        /// <summary>
        /// The command to be executed, and the data required to run the command
        /// </summary>
        MBR_Command_Code = 0,
        /// <summary>
        /// Written with MBR_Command_Code; the argument for the command given there.
        /// </summary>
        MBR_Command_Data = 1,

        /// <summary>
        /// System Flags from low byte
        /// </summary>
        MBR_flags0 = 2,

        /// <summary>
        /// Bit meanings are listed in the MBR_flags1 enum.
        /// </summary>
        MBR_flags1 = 3,
        /// <summary>
        /// System Flags from high byte
        /// </summary>
        MBR_flags2 = 4,
        /// <summary>
        /// Bits 1 to 8 open well groups 1 to 8 and bits 11 to 15 pick the pressure of groups 1 to
        /// 5; see WellGroupUtil.
        /// </summary>
        MBR_FM_1_16 = 5,
        /// <summary>
        /// Bits 0 to 2 pick the pressure of well groups 6 to 8.
        /// </summary>
        MBR_FM_17_26 = 6,
        MBR_PM_1_2_C = 7,
        /// <summary>
        /// Mother Board
        /// 1 MB_ON_OFF
        /// 2 MB_SPEAKER on/off (1,0)
        /// 3 MB_LED_GREEN
        /// 4 MB_LED_BLUE
        /// 5 MB_LED_RED
        /// </summary>
        MBR_MB_ON_OFF = 8,
        /// <summary>
        /// 1 MM_BLOWER_T (manifold temp)
        /// 2 MM_BLOWER_B (manifold temp)
        /// </summary>
        MBR_MM_BLOWERS_T_B = 9,
        /// <summary>
        /// Mother Board set value
        /// </summary>
        MBR_MB_SPEAKER = 10,
        MBR_MB_LED_GREEN = 11,
        MBR_MB_LED_BLUE = 12,
        MBR_MB_LED_RED = 13,
        /// <summary>
        /// Master Flow set values
        /// </summary>
        MBR_FM_EPC_A = 14,
        MBR_FM_EPC_B = 15,
        /// <summary>
        /// Manifold set values
        /// </summary>
        MBR_MM_LED_GREEN = 16,
        MBR_MM_LED_BLUE = 17,
        MBR_MM_LED_RED = 18,
        /// <summary>
        /// Mother Board Cells hot obj set values
        /// </summary>
        MBR_MB_OBJ_H_A_CNTL = 19,
        MBR_MB_OBJ_H_A_SETTEMP = 20,
        MBR_MB_OBJ_H_A_PWM = 21,
        MBR_MB_OBJ_H_A_Kp = 22,
        MBR_MB_OBJ_H_A_Ki = 23,
        MBR_MB_OBJ_H_A_Kd = 24,
        MBR_MB_OBJ_H_A_OVERTEMP = 25,

        /// <summary>
        /// Mother Board Cells hot block set values
        /// </summary>
        MBR_MB_OBJ_H_B_SETTEMP = 26,

        /// <summary>
        /// Manifold Objective Heater set values
        /// </summary>
        MBR_MM_H_CNTRL = 27,
        MBR_MM_H_SETTEMP = 28,
        MBR_MM_H_PWM = 29,
        MBR_MM_H_PID_Kp = 30,
        MBR_MM_H_PID_Ki = 31,
        MBR_MM_H_PID_Kd = 32,
        MBR_MM_H_OFFSET = 33,
        MBR_MM_H_PID_MaxH = 34,
        MBR_MM_H_PID_MaxC = 35,
        MBR_MM_H_BLOW_T = 36,
        MBR_MM_H_OVERTEMP = 37,

        /// <summary>
        /// Pump set values
        /// </summary>
        MBR_PM_PV_CNTRL = 38,
        MBR_PM_PV_PLIM_UP = 39,
        MBR_PM_PV_PLIM_LOW = 40,
        MBR_PM_PV_PLIM_MIN = 41,
        MBR_PM_PV_VLIM_UP = 42,
        MBR_PM_PV_VLIM_LOW = 43,
        MBR_PM_PV_VLIM_MIN = 44,
        MBR_PM_PV_TIMEOUT = 45,
        /// <summary>
        /// Manifold Flow C set values
        /// </summary>
        MBR_FM_CEPC_C_CNTRL = 46,
        MBR_FM_CEPC_C_SETPRES = 47,
        MBR_FM_CEPC_C_PWM = 48,
        MBR_FM_CEPC_C_P_Kp = 49,
        MBR_FM_CEPC_C_PWM_FREQ = 50,
        MBR_FM_CEPC_C_DEADBAND = 51,
        MBR_FM_CEPC_C_PWM_UPLIM = 52,
        MBR_FM_CEPC_C_PWM_LOWLIM = 53,
        MBR_FM_CEPC_C_TIMEOUT = 54,
        /// <summary>
        /// Manifold Flow D set values
        /// </summary>
        MBR_FM_CEPC_D_CNTRL = 55,
        MBR_FM_CEPC_D_SETPRES = 56,
        MBR_FM_CEPC_D_PWM = 57,
        MBR_FM_CEPC_D_P_Kp = 58,
        MBR_FM_CEPC_D_PWM_FREQ = 59,
        MBR_FM_CEPC_D_DEADBAND = 60,
        MBR_FM_CEPC_D_PWM_UPLIM = 61,
        MBR_FM_CEPC_D_PWM_LOWLIM = 62,
        MBR_FM_CEPC_D_TIMEOUT = 63,

        /// <summary>
        /// Manifold Seal/Unseal timeout set values
        /// </summary>
        MBR_MM_SEAL_CNTRL = 64,
        MBR_MM_SEAL_TIMEOUT = 65,
        MBR_MM_SEAL_LOWLIM = 66,
        MBR_MM_EJECT_TIME = 67,

        /// <summary>
        /// Manifold GasFlow set values
        /// </summary>
        MBR_FM_GASFLOW_CNTRL = 68,
        MBR_FM_GASFLOW_LLLIM = 69,
        MBR_FM_GASFLOW_ULLIM = 70,
        MBR_FM_GASFLOW_LHLIM = 71,
        MBR_FM_GASFLOW_UHLIM = 72,
        MBR_FM_GASFLOW_TIMEOUT = 73,

        /// <summary>
        /// Manifold Blowers set values
        /// </summary>
        MBR_MM_H_BLOWER_B_TIMEOUT = 74,
        MBR_MM_H_BLOWER_T_TIMEOUT = 75,
        MBR_SYS_AWAKE_TIMEOUT = 76,
        /// <summary>
        /// Last holding register; a count covering all registers from 0 is 78.
        /// </summary>
        MBR_DEBUG_UPDATE_REQUEST = 77
    }

    public delegate void AdjustDynamicTimeLineSliderPosition(int duration);
    public delegate void RefreshDeviceData();
    public delegate void RunSequenceProgressStatus(bool isSequenceRunning);
    public delegate void ResumeSequence();
    public delegate void SuspendSequence(bool userIntervention);
    public delegate void DeviceConnectionStatus(bool isConnected);
    public delegate void RunSequenceLeftTime(TimeSpan leftTime);
    public delegate void DeviceError(string errorMessage);
    public delegate void LogCommunicationMessage(EventType eventType, string message, string status);
    public delegate void RemoveCommunicationMessage(EventType eventType);
}
