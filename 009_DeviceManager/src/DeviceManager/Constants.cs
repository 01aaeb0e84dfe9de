using System;
using System.Collections.Generic;
using DeviceManagerInterface;

namespace DeviceManager
{
    class Constants
    {
        /// <summary>
        /// Reset values for holding registers
        /// </summary>
        public static Dictionary<HoldingRegisters, short> HoldingRegistersList = new Dictionary<HoldingRegisters, short>()
        { 
            {HoldingRegisters.InputClosedHigh1B,0},
            {HoldingRegisters.InputOpenHigh1B,0},
            {HoldingRegisters.InputLow1B,0},
            {HoldingRegisters.InputDebounceHigh1B,0},
            {HoldingRegisters.InputDebounceLow1B,0},
            {HoldingRegisters.InputClosedHigh2B,0},
            {HoldingRegisters.InputOpenHigh2B,0},
            {HoldingRegisters.InputLow2B,0},
            {HoldingRegisters.InputDebounceHigh2B,0},
            {HoldingRegisters.InputDebounceLow2B,0},
            {HoldingRegisters.DriveON_ADC1B,10},
            {HoldingRegisters.BrakeOFF_ADC1B,10},
            {HoldingRegisters.FaultReset_ADC1B,10},
            {HoldingRegisters.Timer_ON_OFF1B,10},
            {HoldingRegisters.MovePlugTime_ADC1B,500},
            {HoldingRegisters.MoveClampTime_ADC1B,500},
            {HoldingRegisters.DriveON_ADC2B,10},
            {HoldingRegisters.BrakeOFF_ADC2B,10},
            {HoldingRegisters.FaultReset_ADC2B,10},
            {HoldingRegisters.Timer_ON_OFF2B,0},
            {HoldingRegisters.MovePlugTime_ADC2B,250},        
            {HoldingRegisters.SetPowerLEDBrightness,1},
            {HoldingRegisters.SetStatusLEDBrightness,1},       
            {HoldingRegisters.SetStatusLEDDuration,1},
            {HoldingRegisters.SetStatusLEDDelay,1}, 
            {HoldingRegisters.ECUTimeOut,600},
            {HoldingRegisters.PinsRetractTime,250},
            {HoldingRegisters.ClampRetractTime,0},
            {HoldingRegisters.ECU_Version,370},        
            {HoldingRegisters.ETO_ClampRetractTime,0},
            {HoldingRegisters.ETO_Halt_Off_On,1},
            {HoldingRegisters.ETO_Enable_Off_On,1},
            {HoldingRegisters.ETO_Reset_Off_On,0},                    
            {HoldingRegisters.ETO_PinsRetractTime,0},
            {HoldingRegisters.HW_ClampRetractTime,100},
            {HoldingRegisters.HW_PinsRetractTime,50},
            {HoldingRegisters.CmdLimit,500},
            {HoldingRegisters.SpeedLimit,600},
            {HoldingRegisters.FrictionTorqueOffset,-1},  
            {HoldingRegisters.PowerLimit,1700},
            {HoldingRegisters.CurrentLimit,1000},        
            {HoldingRegisters.TrackingError,700},       
            {HoldingRegisters.MinPosLimit,-60},       
            {HoldingRegisters.NegPosLimit,-55},           
            {HoldingRegisters.PosLimit,-50},
            {HoldingRegisters.DropLimit,50},
            {HoldingRegisters.AccelLimit,0},
            {HoldingRegisters.MinCmdLimit,0},
            {HoldingRegisters.MinCurrentLimit,0},        
            {HoldingRegisters.MinSpeedLimit,0},
            {HoldingRegisters.MinPowerLevel,0},
            {HoldingRegisters.ExcitationMode,2},
            {HoldingRegisters.PhaseAOffset,0},
            {HoldingRegisters.PhaseBOffset,0},
            {HoldingRegisters.Timer_FaultONOFF,5000},
            {HoldingRegisters.PlugInDetected,0},        
            {HoldingRegisters.fault_Zero,0},
            {HoldingRegisters.fault_CmdLim ,0},
            {HoldingRegisters.fault_SpeedLimit ,0},
            {HoldingRegisters.fault_Current,0},
            {HoldingRegisters.fault_Power,0},
            {HoldingRegisters.fault_Current_Mode,2},
            {HoldingRegisters.fault_Motor_I,0},            
            {HoldingRegisters.fault_Motor_I_timer,0},
            {HoldingRegisters.fault_Motor_I_Limit,5000},
            {HoldingRegisters.driveOKToMove,-1},
            {HoldingRegisters.commandWord,5},
            {HoldingRegisters.iGenLimit,-500},
            {HoldingRegisters.iMotLimit,100},
            {HoldingRegisters.vPosManaged,-1},
            {HoldingRegisters.AlarmX,20},
            {HoldingRegisters.AlarmY,80},
            {HoldingRegisters.ParkedSpeedLimit,400},
            {HoldingRegisters.AlarmMagnetics, 600},
            {HoldingRegisters.Spare1,0},
            {HoldingRegisters.Spare2,0},
            {HoldingRegisters.Spare3,0},
            {HoldingRegisters.Spare4,0}
        };

        /// <summary>
        /// Reset values for input registers
        /// </summary>
        public static Dictionary<InputRegisters, short> InputRegistersList = new Dictionary<InputRegisters, short>()
        { 
            {InputRegisters.BevalStatus1,0},
            {InputRegisters.FaultCode1,0},
            {InputRegisters.DriveVoltage1,0},
            {InputRegisters.DriveCurrent1,0},
            {InputRegisters.MotorSpeed1,0},
            {InputRegisters.PowerLevel1,0},
            {InputRegisters.TrackError1,0},
            {InputRegisters.CmdError1,0},
            {InputRegisters.Position1,0},
            {InputRegisters.MasterRefCount1,0},
            {InputRegisters.BevalStatus2,0},
            {InputRegisters.FaultCode2,0},
            {InputRegisters.DriveVoltage2,0},
            {InputRegisters.DriveCurrent2,0},
            {InputRegisters.MotorSpeed2,0},
            {InputRegisters.PowerLevel2,0},
            {InputRegisters.TrackError2,0},
            {InputRegisters.CmdError2,0},
            {InputRegisters.Position2,0},
            {InputRegisters.MasterRefCount2,0},
            {InputRegisters.OperationalStatus,0},
            {InputRegisters.ErrorInformation,0},
            {InputRegisters.ErrorStatus,0},
            {InputRegisters.ErrorTime,0},
            {InputRegisters.ECU_Status,0},
            {InputRegisters.RefDutyCycle,0},
            {InputRegisters.fault_App,0},
            {InputRegisters.iGenMax,0},
            {InputRegisters.iMotMax,0},
            {InputRegisters.tempMOT1,0},
            {InputRegisters.tempMOT2,0},
            {InputRegisters.tempECU,0},
            {InputRegisters.tempMAG,0},
            {InputRegisters.driveMethod,0},
            {InputRegisters.tMagConnector,0},
        };
        
        /// <summary>
        /// Reset values for event types
        /// </summary>
        public static Dictionary <EventType, Boolean> ErrorStatusList = new Dictionary <EventType, Boolean>()
        {
            {EventType.TestCmdToggle , false},
            {EventType.FaultBit, true},
            {EventType.WatchdogFault, false},
            {EventType.NANaKDriveError, true},
            {EventType.NACbKDriveError, true},
            {EventType.MasterRefCountErr , false},
            {EventType.NAStatusUpdateCounterErr, false},
            {EventType.CBStatusUpdateCounterErr, false},
            {EventType.NARefCountErr  , false},
            {EventType.CBRefCountErr , false},
            {EventType.NAOverVoltage ,false},
            {EventType.CBOverVoltage , false},
            {EventType.CBDriveSupplyErr , false},
            {EventType.NADriveSupplyErr , false},
            {EventType.BrakeFault , false},
            {EventType.NachBrakeOffBit , false},
            {EventType.OperationalStatus , false}                                    

        };
      
    }
}
