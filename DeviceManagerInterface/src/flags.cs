/*
 * Gives the bit position of each status flag within three 16-bit flag words named like the
 * MBR_flags0 to MBR_flags2 holding registers. Every value lies in 0 to 15, the range
 * DeviceDataUtil.GetBitValue accepts, so a flag can be passed as its bit index; FLG_SYS_SEALED =
 * 2, for example, tests mask 0x0004.
 */
namespace DeviceManagerInterface
{
    public enum MBR_flags0
    {
        FLG_SYS_READY=0,
        FLG_SYS_MANIFOLD_CONNECTED=1,
        FLG_SYS_SEALED=2,
        FLG_SYS_SEALING=3,
        FLG_SYS_EJECTING=4,
        FLG_PM_VACUUMING=5,
        FLG_PM_COMPRESSING=6,
        FLG_SYS_WARNING=7,
        FLG_SYS_ERROR=8,
        FLG_SYS_CHIRP=9,
        FLG_SYS_BEEP=10,
        FLG_MM_SEAL_TIMEOUT=11,
	    FLG_MM_EJECT_TIMEOUT=12,

        FLG_PM_VACLEV_LOW=13,
        FLG_PM_PRESLEV_LOW=14,
        FLG_PM_PUMP_TIMEOUT=15
    }

    /// <summary>
    /// Bit 15 is the sign bit of the short word, so a set FLG_FM_CEPC_D_LEAK makes the raw register
    /// value negative.
    /// </summary>
    public enum MBR_flags1
    {
        FLG_FM_GAS_A_PRESENT=0,
        FLG_FM_GAS_B_PRESENT=1,
        FLG_FM_GAS_A_LOW=2,
        FLG_FM_GAS_B_LOW=3,
        FLG_SYS_SEAL_LOST=4,
        FLG_FM_GAS_B_VERYLOW=5,
        FLG_MB_OBJ_H_A_OVERTEMP=6,
        FLG_MB_OBJ_H_B_ERROR=7,
        FLG_FM_CEPC_C_PWM_LOW=8,
        FLG_FM_CEPC_C_PWM_HIGH=9,
	    FLG_FM_CEPC_C_TIMEOUT=10,
        FLG_FM_CEPC_C_LEAK=11,
	    FLG_FM_CEPC_D_PWM_LOW=12,
	    FLG_FM_CEPC_D_PWM_HIGH=13,
	    FLG_FM_CEPC_D_TIMEOUT=14,
        FLG_FM_CEPC_D_LEAK=15
    }

    public enum MBR_flags2
    {
        FLG_MM_H_BLOWERTEMP=0,
        FLG_MM_H_OVERTEMP=1,
        FLG_MM_H_BLOWER_B_FAULT=2,
        FLG_MM_H_BLOWER_T_FAULT=3,
        FLG_MM_H_BLOWER_B_TIMEOUT=4,
        FLG_MM_H_BLOWER_T_TIMEOUT=5,

        FLG_FM_GASFLOW_ON=6,
        FLG_FM_GASFLOW_FAST=7,
        FLG_FM_GASFLOW_B=8,
        FLG_FM_GASFLOW_FAULT=9,
        FLG_FM_GASFLOW_TIMEOUT=10,
        FLG_MM_H_TEMP_TIMEOUT=11,
        FLG_COM_MUTE=12,
        FLG_SYS_MANIFOLD_INCOMP=13,
        FLG_SYS_PCMODE=14,
        FLG_SYS_AWAKE_TIMEOUT=15
    }
}
