/*
 * Holds the simulator's starting register image as two dictionaries shared across the whole
 * process, mapping holding-register and input-register enum members to 16-bit values. Both are
 * public static fields. They are built by the type's static initialization before any static
 * member of the class is first used. Any code that writes into them changes what every later
 * reader sees for the rest of the process. Only the keys listed below exist, so reading any other
 * register through the indexer throws KeyNotFoundException.
 */
using System.Collections.Generic;
using VALVATRO.CommonLibrary;
using DeviceManagerInterface;
namespace VALVATRO.SimulatorLibrary
{
    /// <summary>
    /// No access modifier is given, so the class is internal and visible only inside this assembly;
    /// all of its meaningful state is static.
    /// </summary>
    class Constants
    {

        #region Constructors

        /// <summary>
        /// The constructor is empty and instances carry no fields of their own, so creating an
        /// object has no effect on the register maps, which are reached through the type name.
        /// </summary>
        public Constants()
        {

        }

        #endregion
        #region public Parameters

        /// <summary>
        /// Holds the initial holding-register values, keyed by register. Most entries are decimal
        /// literals within short's range, including negative limits such as -60 and -500. Entries
        /// written as hex strings go through Helper.GetShortValue, since a value such as 0xFFFF,
        /// which is 65535, exceeds short.MaxValue and would not compile as a short literal. The
        /// collection initializer calls Add for each pair, so a repeated key would throw during
        /// type initialization and appear as a TypeInitializationException on first use of the
        /// class. The field is not readonly, so the whole dictionary can be replaced as well as its
        /// entries.
        /// </summary>
        public static Dictionary<HoldingRegisters, short> HoldingRegistersList = new Dictionary<HoldingRegisters, short>
        {
            {HoldingRegisters.MBR_Command_Code,0}, 
            {HoldingRegisters.MBR_Command_Data,0},
            {HoldingRegisters.MBR_flags0,0}, 
            {HoldingRegisters.MBR_flags1,0},
            {HoldingRegisters.MBR_flags2,0},
            {HoldingRegisters.MBR_FM_1_16,0},
            {HoldingRegisters.MBR_FM_17_26,0},
            {HoldingRegisters.MBR_PM_1_2_C,0},
            {HoldingRegisters.MBR_MB_ON_OFF,0},
            {HoldingRegisters.MBR_MM_BLOWERS_T_B,0},
            {HoldingRegisters.MBR_MB_SPEAKER,Helper.GetShortValue("0x000A")},
            {HoldingRegisters.MBR_MB_LED_GREEN,Helper.GetShortValue("0x000A")},
            {HoldingRegisters.MBR_MB_LED_BLUE,Helper.GetShortValue("0x000A")},
            {HoldingRegisters.MBR_MB_LED_RED,Helper.GetShortValue("0x000A")},
            {HoldingRegisters.MBR_FM_EPC_A,500},
            {HoldingRegisters.MBR_FM_EPC_B,500},
            {HoldingRegisters.MBR_MM_LED_GREEN,Helper.GetShortValue("0x000A")},
            {HoldingRegisters.MBR_MM_LED_BLUE,Helper.GetShortValue("0x000A")},
            {HoldingRegisters.MBR_MM_LED_RED,Helper.GetShortValue("0x000A")},
            {HoldingRegisters.MBR_MB_OBJ_H_A_CNTL,0},
            {HoldingRegisters.MBR_MB_OBJ_H_A_SETTEMP,250},
            {HoldingRegisters.MBR_MB_OBJ_H_A_PWM,Helper.GetShortValue("0x0001")},
            {HoldingRegisters.MBR_MB_OBJ_H_A_Kp,1},
            {HoldingRegisters.MBR_MB_OBJ_H_A_Ki,1},
            {HoldingRegisters.MBR_MB_OBJ_H_A_Kd,1},
            {HoldingRegisters.MBR_MB_OBJ_H_A_OVERTEMP,600},
            {HoldingRegisters.MBR_MB_OBJ_H_B_SETTEMP,250},
            {HoldingRegisters.MBR_MM_H_CNTRL,0},
            {HoldingRegisters.MBR_MM_H_SETTEMP,370},
            {HoldingRegisters.MBR_MM_H_PWM,0},
            {HoldingRegisters.MBR_MM_H_PID_Kp,1},
            {HoldingRegisters.MBR_MM_H_PID_Ki,1},
            {HoldingRegisters.MBR_MM_H_PID_Kd,0},
            {HoldingRegisters.MBR_MM_H_OFFSET,0},
            {HoldingRegisters.MBR_MM_H_PID_MaxH,100},
            {HoldingRegisters.MBR_MM_H_PID_MaxC,50},
            {HoldingRegisters.MBR_MM_H_BLOW_T,500},
            {HoldingRegisters.MBR_MM_H_OVERTEMP,600},
            
            {HoldingRegisters.MBR_PM_PV_CNTRL,Helper.GetShortValue("0xFFFF")},
            {HoldingRegisters.MBR_PM_PV_PLIM_UP,1700},
            {HoldingRegisters.MBR_PM_PV_PLIM_LOW,1000},
            {HoldingRegisters.MBR_PM_PV_PLIM_MIN,700},
            {HoldingRegisters.MBR_PM_PV_VLIM_UP,-60},
            {HoldingRegisters.MBR_PM_PV_VLIM_LOW,-55},
            {HoldingRegisters.MBR_PM_PV_VLIM_MIN,-50},
            {HoldingRegisters.MBR_PM_PV_TIMEOUT,50},
            {HoldingRegisters.MBR_FM_CEPC_C_CNTRL,1},
            {HoldingRegisters.MBR_FM_CEPC_C_SETPRES,0},
            {HoldingRegisters.MBR_FM_CEPC_C_PWM,0},
            {HoldingRegisters.MBR_FM_CEPC_C_P_Kp,0},
            {HoldingRegisters.MBR_FM_CEPC_C_PWM_FREQ,0},
            {HoldingRegisters.MBR_FM_CEPC_C_DEADBAND,2},
            {HoldingRegisters.MBR_FM_CEPC_C_PWM_UPLIM,0},
            {HoldingRegisters.MBR_FM_CEPC_C_PWM_LOWLIM,0},
            {HoldingRegisters.MBR_FM_CEPC_C_TIMEOUT,5000},
            {HoldingRegisters.MBR_FM_CEPC_D_CNTRL,1},
            {HoldingRegisters.MBR_FM_CEPC_D_SETPRES,0},
            {HoldingRegisters.MBR_FM_CEPC_D_PWM,0},
            {HoldingRegisters.MBR_FM_CEPC_D_P_Kp,0},
            {HoldingRegisters.MBR_FM_CEPC_D_PWM_FREQ,0},
            {HoldingRegisters.MBR_FM_CEPC_D_DEADBAND,2},
            {HoldingRegisters.MBR_FM_CEPC_D_PWM_UPLIM,0},
            {HoldingRegisters.MBR_FM_CEPC_D_PWM_LOWLIM,0},
            {HoldingRegisters.MBR_FM_CEPC_D_TIMEOUT,5000},
            
            {HoldingRegisters.MBR_MM_SEAL_CNTRL,Helper.GetShortValue("0xFFFF")},
            {HoldingRegisters.MBR_MM_SEAL_TIMEOUT,5},
            {HoldingRegisters.MBR_MM_SEAL_LOWLIM,-500},
            {HoldingRegisters.MBR_MM_EJECT_TIME,100},
            {HoldingRegisters.MBR_FM_GASFLOW_CNTRL,Helper.GetShortValue("0xFFFF")},
            {HoldingRegisters.MBR_FM_GASFLOW_LLLIM,20},
            {HoldingRegisters.MBR_FM_GASFLOW_ULLIM,80},
            {HoldingRegisters.MBR_FM_GASFLOW_LHLIM,400},
            {HoldingRegisters.MBR_FM_GASFLOW_UHLIM,600},
            {HoldingRegisters.MBR_FM_GASFLOW_TIMEOUT, 0 },
            {HoldingRegisters.MBR_MM_H_BLOWER_B_TIMEOUT,0},
            {HoldingRegisters.MBR_MM_H_BLOWER_T_TIMEOUT,0},
            {HoldingRegisters.MBR_SYS_AWAKE_TIMEOUT,0},
            {HoldingRegisters.MBR_DEBUG_UPDATE_REQUEST,0}
        };

        /// <summary>
        /// Holds the initial input-register values. Every entry is zero except MBI_SOFT_REV, so
        /// each other register reads 0 until some code stores a new value. Like the holding map,
        /// this is one shared instance. Writing through the indexer inserts a missing key, but
        /// reading a missing key throws, so a register not listed here must be written before it is
        /// read.
        /// </summary>
        public static Dictionary<InputRegisters, short> InputRegistersList = new Dictionary<InputRegisters, short>
        {
            {InputRegisters.MBI_DEVICE_TYPE,0},
            {InputRegisters.MBI_HW_PN,0}, 
            {InputRegisters.MBI_HW_REV,0}, 
            {InputRegisters.MBI_SOFT_PN,0},
            // Firmware 1.1.10 (major << 11 | minor << 6 | build), the version the client requires.
            {InputRegisters.MBI_SOFT_REV,2122},
            {InputRegisters.MBI_SOFT_DATE, 0 },
            {InputRegisters.MBI_SOFT_TIME,0},
            {InputRegisters.MBI_NBR_IR,0},
            {InputRegisters.MBI_NBR_HR,0},
            
            {InputRegisters.MBI_status,0},
            {InputRegisters.MBI_discr_inp,0},
            {InputRegisters.MBI_MB_OBJ_H_A_T,0},
            {InputRegisters.MBI_MB_OBJ_H_B_T,0},
            {InputRegisters.MBI_MB_DIAL_R_C,0},
            {InputRegisters.MBI_FM_H_P_S_A,0},
            {InputRegisters.MBI_FM_H_P_S_B,0},
            {InputRegisters.MBI_FM_L_P_S_C,0},
            {InputRegisters.MBI_FM_L_P_S_D,0},
            {InputRegisters.MBI_FM_EPC_A,0},
            {InputRegisters.MBI_FM_EPC_B,0},
            {InputRegisters.MBI_FM_GAS_FLOW,0},
            {InputRegisters.MBI_PM_M_P_S_A,0},
            {InputRegisters.MBI_PM_M_P_S_B,0},
            {InputRegisters.MBI_MM_P_C_S,0},
            {InputRegisters.MBI_MM_THERM_A,0},
            {InputRegisters.MBI_MM_THERM_B,0},
            {InputRegisters.MBI_MM_THERM_C,0},
            {InputRegisters.MBI_MM_BLOWER_T_F,0},
            {InputRegisters.MBI_MM_BLOWER_B_F,0},
            {InputRegisters.MBI_MM_L_P_S,0},
            {InputRegisters.MBI_MM_SOFT_PN,0},
            {InputRegisters.MBI_MM_ADDRESS,0},
            {InputRegisters.MBI_FM_ADDRESS, 0 },
            {InputRegisters.MBI_PM_ADDRESS, 0 },
            {InputRegisters.MBI_MM_SEAL_PB,0},
            
        };





        #endregion

    }
}
