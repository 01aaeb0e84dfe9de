/// <summary>
/// Named flags for three 16-bit status words. MBR_flags0 gives each bit its position, 0 to 15, the
/// form Helper.GetBinaryValue and SetBinaryBit take. MBR_Flag1 and MBR_Flag2 give each bit its
/// mask, a distinct power of two from 1 to 32768.
/// </summary>
public enum MBR_flags0 {
    FLG_SYS_READY = 0,
    FLG_SYS_MANIFOLD_CONNECTED = 1,
    FLG_SYS_SEALED = 2,
    FLG_SYS_SEALING = 3,
    FLG_SYS_EJECTING = 4,
    FLG_PM_VACUUMING = 5,
    FLG_PM_COMPRESSING = 6,
    FLG_SYS_WARNING = 7,
    FLG_SYS_ERROR = 8,
    FLG_SYS_CHIRP = 9,
    FLG_SYS_BEEP = 10,

    FLG_MM_SEAL_TIMEOUT = 11,
    FLG_MM_EJECT_TIMEOUT = 12,
    FLG_PM_VACLEV_LOW = 13,
    FLG_PM_PRESLEV_LOW = 14,
    FLG_PM_PUMP_TIMEOUT = 15,
}

/// <summary>
/// A mask of 2 to the power n stands for bit n, so FLG_FM_GAS_A_LOW, 4, is bit 2 and 32768 is bit
/// 15.
/// </summary>
public enum MBR_Flag1 {
    FLG_FM_GAS_A_PRESENT = 1,
    FLG_FM_GAS_B_PRESENT = 2,
    FLG_FM_GAS_A_LOW = 4,
    FLG_FM_GAS_B_LOW = 8,
    FLG_FM_GAS_A_VERYLOW = 16,
    FLG_FM_GAS_B_VERYLOW = 32,

    FLG_MB_OBJ_H_A_OVERTEMP = 64,
    FLG_MB_OBJ_H_B_ERROR = 128,
    FLG_FM_CEPC_C_PWM_LOW = 256,
    FLG_FM_CEPC_C_PWM_HIGH = 512,
    FLG_FM_CEPC_C_TIMEOUT = 1024,
    FLG_FM_CEPC_C_LEAK = 2048,

    FLG_FM_CEPC_D_PWM_LOW = 4096,
    FLG_FM_CEPC_D_PWM_HIGH = 8192,
    FLG_FM_CEPC_D_TIMEOUT = 16384,
    FLG_FM_CEPC_D_LEAK = 32768,

}

/// <summary>
/// These masks again cover bits 0 to 15, one name per bit.
/// </summary>
public enum MBR_Flag2 {
    FLG_MM_H_BLOWERTEMP = 1,
    FLG_MM_H_OVERTEMP = 2,
    FLG_MM_H_BLOWER_B_FAULT = 4,
    FLG_MM_H_BLOWER_T_FAULT = 8,
    FLG_MM_H_BLOWER_B_TIMEOUT = 16,
    FLG_MM_H_BLOWER_T_TIMEOUT = 32,

    FLG_FM_GASFLOW_ON = 64,
    FLG_FM_GASFLOW_FAST = 128,
    FLG_FM_GASFLOW_B = 256,
    FLG_FM_GASFLOW_FAULT = 512,
    FLG_FM_GASFLOW_TIMEOUT = 1024,

    FLG_COM_ERROR = 2048,
    FLG_COM_MUTE = 4096,
    FLG_SYS_AUTOMODE = 8192,
    FLG_SYS_PCMODE = 16384,
    FLG_SYS_AWAKE_TIMEOUT = 32768,
}
