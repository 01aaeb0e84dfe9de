/*
 * Lists the kinds of step, from wait and pause steps to a group of steps.
 */
using System;

namespace DeviceManagerInterface
{
    [Serializable]
    public enum StepType
    {
        TWaitStep,
        TPauseStep,
        TLoadCellsStep,
        TPerfusionStep,
        TTemperatureSetStep,
        TGasFlowSetStep,
        TUniversalStep,
        TStepGroup
    }
}
