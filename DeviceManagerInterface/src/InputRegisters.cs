using System;

namespace DeviceManagerInterface
{
    /// <summary>
    /// Write-only sink for firmware upload progress, set by the implementation of UploadFirmware.
    /// </summary>
    public interface IProgress
    {
        int ProgressMin { set; }
        int ProgressMax { set; }
        int ProgressValue { set; }
        bool ProgressDone { set; }
    }

    /// <summary>
    /// Sign carries meaning: below zero is aborted, zero is idle, above zero is running, paused or
    /// complete.
    /// </summary>
    public enum RunState
    {
        //======negative number means aborted state=================
        /// <summary>
        /// device run state -2, the end user aborted the protocol run
        /// </summary>
        AbortedByUser = -2, 
       /// <summary>
       /// device run abort -1, the firmware runtime error causes the device run aborted
       /// </summary>
        AbortedByError = -1,

        //======zero number means device is not in run mode======
        idle = 0,

        //======positive number means currently run or paused===
        Running = 1,
        Paused = 2,
        /// <summary>
        /// Pause kinds 10 to 12 are finer forms of the paused state.
        /// </summary>
        ManualPause = 10,
        ProgramaticPauseKeepFlow = 11,
        ProgramaticPauseOffFlow = 12,

        /// <summary>
        /// Resume kinds 20 and 21 record who ended a pause.
        /// </summary>
        ResumeByUser = 20,
        ResumeByProgram = 21,
        RunComplete = 30
    }

    /// <summary>
    /// Pressure choice for a well group; Y matches a set direction bit, X a clear one.
    /// </summary>
    public enum Pressure
    {
        X,
        Y
    }

    /// <summary>
    /// Input register addresses, zero-based as used by ReadInputRegisters.
    /// </summary>
    public enum InputRegisters 
    {
        // Device Identification 
        MBI_DEVICE_TYPE = 0x0, 
        
        MBI_HW_PN=0x1,

        MBI_HW_REV=0x2,
        MBI_SOFT_PN=0x3,
        MBI_SOFT_REV=0x4,
        MBI_SOFT_DATE=0x5,
        MBI_SOFT_TIME=0x6,
        MBI_NBR_IR=0x7,
        MBI_NBR_HR=0x8,
        MBI_status=0x9, 

        // Mother Board  
        MBI_discr_inp=10,
        MBI_MB_OBJ_H_A_T=11,
        MBI_MB_OBJ_H_B_T=12,
        MBI_MB_DIAL_R_C=13,

        //Master FLow Board  
        MBI_FM_H_P_S_A=14,
        MBI_FM_H_P_S_B=15,
        MBI_FM_L_P_S_C=16,
        MBI_FM_L_P_S_D=17,
        MBI_FM_EPC_A=18,
        MBI_FM_EPC_B=19,
        MBI_FM_GAS_FLOW=20,

        // Pump Module 
        MBI_PM_M_P_S_A=21,

        MBI_PM_M_P_S_B=22,

        // Manifold 
        MBI_MM_P_C_S=23,
        MBI_MM_THERM_A=24,
        MBI_MM_THERM_B=25,
        MBI_MM_THERM_C=26,
        MBI_MM_BLOWER_T_F=27,
        MBI_MM_BLOWER_B_F=28,
        MBI_MM_L_P_S=29,
        MBI_MM_SOFT_PN=30,
        
        MBI_MM_ADDRESS=31,
        MBI_FM_ADDRESS=32,
        MBI_PM_ADDRESS=33,

        /// <summary>
        /// Last input register; a count covering all registers from 0 is 35.
        /// </summary>
        MBI_MM_SEAL_PB=34
    }
}
