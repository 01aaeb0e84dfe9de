/*
 * Presents the simulator's register bank as bindable properties for an interactive state screen,
 * reading and writing most values through the Simulator singleton on each access instead of
 * keeping copies. Most boolean setters read a flag register, change one bit with
 * Helper.SetBinaryBit, write it back and raise PropertyChanged through Notify. Several getters and
 * setters cascade: switching off, losing ready or losing the seal clears dependent flags, and
 * fault flags reset the FM registers and pressures and then rebuild the eight well-group strings
 * in GetGroupWellStatus. A register reload event, or a call to Initialize, rebuilds the well
 * groups and sends one PropertyChanged with an empty name so bindings re-read everything.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;

namespace VALVATRO.Simulator.SimulatorViewModel
{
    using Helper = VALVATRO.CommonLibrary.Helper;
    using Simulator = VALVATRO.SimulatorLibrary.Simulator;
    using InputRegisters = global::DeviceManagerInterface.InputRegisters;
    using HoldingRegisters = global::DeviceManagerInterface.HoldingRegisters;

    /// <summary>
    /// All public properties except the dictionaries, lists, WG strings and IsManifoldTypeEnabled
    /// go straight to the Simulator singleton, so two instances of this class share one register
    /// state.
    /// </summary>
    public class InteractiveStateViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Well-group display states written into WG2Value to WG9Value by GetGroupWellStatus: OFF
        /// when a group's enable bit is clear, otherwise ON_X or ON_Y depending on its selector
        /// bit.
        /// </summary>
        private const string WELL_GROUP_ON_X = "ON_X";
        private const string WELL_GROUP_ON_Y = "ON_Y";
        private const string WELL_GROUP_OFF = "OFF";

        /// <summary>
        /// Cached copies of the last value a getter or setter saw; the registers stay
        /// authoritative, and the cross-checks between IsSimulatorSealed and SealLost read these
        /// caches, so their outcome depends on which getter ran last.
        /// </summary>
        private bool m_isSimulatorReady;
        private bool m_isSimulatorSealed;
        private bool m_sealLost;
        private bool m_isManifoldTypeEnabled;
        /// <summary>
        /// Display strings for the eight well groups, filled by GetGroupWellStatus and exposed
        /// through WG2Value to WG9Value.
        /// </summary>
        private string m_WG2Value;
        private string m_WG3Value;
        private string m_WG4Value;
        private string m_WG5Value;
        private string m_WG6Value;
        private string m_WG7Value;
        private string m_WG8Value;
        private string m_WG9Value;
        /// <summary>
        /// Lookup tables keyed by the "0", "1" or "2" strings that GasAStatus, GasBStatus,
        /// GasOutValue and FlowRateValue return; all are built in the constructor.
        /// </summary>
        private Dictionary<string, string> m_gasStatusValues;
        private Dictionary<string, string> m_gasOutValues;
        private Dictionary<string, string> m_flowRateValues;
        /// <summary>
        /// Hex choices for software PN and manifold type, in the same "0x" plus four hex digits
        /// form the matching getters produce, so a register value found in the list shows as that
        /// entry.
        /// </summary>
        private ObservableCollection<string> m_mfSoftwarePNList;
        private ObservableCollection<string> m_ManifoldTypeList;

        public bool IsSimulatorOn
        {
            get
            {
                // On means MBR_MB_ON_OFF equals the short Helper.GetShortValue builds from "FFFF";
                // any other register value counts as off.
                bool res = (Simulator.Instance()[HoldingRegisters.MBR_MB_ON_OFF] == Helper.GetShortValue("FFFF"));
                // Reading off also clears the ready and sealed bits in MBR_flags0, so merely
                // polling this property can change the register.
                if (!res)
                {
                    this.IsSimulatorReady = false;
                    this.IsSimulatorSealed = false;
                }
                return res;
            }
            set
            {
                // Only the "FFFF" or "0000" value is ever written here, never any other pattern.
                Simulator.Instance()[HoldingRegisters.MBR_MB_ON_OFF] = value ? Helper.GetShortValue("FFFF") : Helper.GetShortValue("0000");

                if (!value)
                {
                    // Both checks run the getters, which re-read MBR_flags0; clearing ready
                    // through its setter already clears sealed, and sealed is then cleared again
                    // explicitly.
                    if (this.IsSimulatorReady || this.IsSimulatorSealed)
                    {
                        this.IsSimulatorReady = false;
                        this.IsSimulatorSealed = false;
                    }
                }

                Notify("IsSimulatorOn");
            }
        }

        public bool IsSimulatorReady
        {
            get
            {
                // Ready is bit 0 of MBR_flags0 as indexed by Helper.GetBinaryValue, compared
                // against the character '1'.
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags0];
                var result = Helper.GetBinaryValue(value, 0);

                this.m_isSimulatorReady = (result == '1');

                // Not ready forces sealed off; the IsSimulatorSealed getter is evaluated here
                // first and may itself reset the FM registers.
                if (!this.m_isSimulatorReady && this.IsSimulatorSealed)
                {
                    this.IsSimulatorSealed = false;
                }

                return this.m_isSimulatorReady;
            }
            set
            {
                // Read-modify-write keeps the other bits of MBR_flags0, such as connection (1),
                // sealed (2) and pump timeout (15), untouched.
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags0];
                Simulator.Instance()[HoldingRegisters.MBR_flags0] = Helper.SetBinaryBit(val, 0, value);

                // Dropping ready also drops sealed, so sealed can stay set only while ready is
                // set.
                if (!value)
                {
                    this.IsSimulatorSealed = false;
                }
                this.m_isSimulatorReady = value;
                Notify("IsSimulatorReady");
            }
        }

        public bool IsSimulatorSealed
        {
            get
            {
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags0];
                // Sealed is bit 2 of MBR_flags0.
                var result = Helper.GetBinaryValue(value, 2);

                m_isSimulatorSealed = (result == '1');

                // Uses the cached m_sealLost from the last SealLost read; when both are set, the
                // seal-lost bit is cleared so a fresh seal takes precedence.
                if (m_isSimulatorSealed && m_sealLost)
                {
                    this.SealLost = false;
                }

                // While unsealed, each read restores MBR_FM_1_16 and MBR_FM_17_26 to their
                // defaults and rebuilds the well-group strings, so a well selection written while
                // unsealed is lost at the next read of this property.
                if (!m_isSimulatorSealed)
                {
                    Simulator.Instance()[HoldingRegisters.MBR_FM_1_16] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                    Simulator.Instance()[HoldingRegisters.MBR_FM_17_26] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_17_26);
                   
                  GetGroupWellStatus();
                }
               
                return m_isSimulatorSealed;
            }

            set
            {
                // Only the register bit and the cache change here; the FM reset and seal-lost
                // handling happen in the getter, not in this setter.
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags0];
                Simulator.Instance()[HoldingRegisters.MBR_flags0] = Helper.SetBinaryBit(val, 2, value);
                this.m_isSimulatorSealed = value;
                Notify("IsSimulatorSealed");
            }
        }

        public bool GasAConnected
        {
            get
            {
                // Gas A connection is bit 0 of MBR_flags1; its status is bit 2.
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                var result = Helper.GetBinaryValue(value, 0);

                // A disconnected supply forces the status bit to "0", Full in GasStatusValues, on
                // every read; this writes the register and raises GasAStatus from inside a getter.
                if (result != '1')
                {
                    this.GasAStatus = "0";
                }

                return result == '1';
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                Simulator.Instance()[HoldingRegisters.MBR_flags1] = Helper.SetBinaryBit(val, 0, value);

                if (!value)
                {
                    this.GasAStatus = "0";
                }

                Notify("GasAConnected");
            }
        }


        public bool GasBConnected
        {
            get
            {
                // Same pattern as GasAConnected, with connection bit 1 and status bit 3 of
                // MBR_flags1.
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                var result = Helper.GetBinaryValue(value, 1);

                if (result != '1')
                {
                    this.GasBStatus = "0";
                }

                return result == '1';
            }
            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                Simulator.Instance()[HoldingRegisters.MBR_flags1] = Helper.SetBinaryBit(val, 1, value);

                if (!value)
                {
                    this.GasBStatus = "0";
                }

                Notify("GasBConnected");
            }
        }
        /// <summary>
        /// Not backed by a register; ManifoldConnected sets it to the inverse of the connection
        /// state, and the constructor starts it at true.
        /// </summary>
        public bool IsManifoldTypeEnabled
        {
            get
            {
                return this.m_isManifoldTypeEnabled;
            }
            set
            {
                this.m_isManifoldTypeEnabled = value;
                Notify("IsManifoldTypeEnabled");
            }
        }

        public Dictionary<string, string> GasStatusValues
        {
            get
            {
                return this.m_gasStatusValues;
            }
            set
            {
                this.m_gasStatusValues = value;
                Notify("GasStatusValues");
            }
        }

        public string GasAStatus
        {
            get
            {
                // Returns the bit character as a string, "0" or "1", which keys GasStatusValues.
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                return Helper.GetBinaryValue(value, 2).ToString();
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                // Only the exact string "1" sets the bit; any other text, including null, clears
                // it.
                Simulator.Instance()[HoldingRegisters.MBR_flags1] = Helper.SetBinaryBit(val, 2, value == "1");
                Notify("GasAStatus");
            }
        }

        public string GasBStatus
        {
            get
            {
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                return Helper.GetBinaryValue(value, 3).ToString();
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                Simulator.Instance()[HoldingRegisters.MBR_flags1] = Helper.SetBinaryBit(val, 3, value == "1");
                Notify("GasBStatus");
            }
        }

        public bool ManifoldConnected
        {
            get
            {
                // Manifold connection is bit 1 of MBR_flags0.
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags0];
                var result = Helper.GetBinaryValue(value, 1);
                return (result == '1');
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags0];
                Simulator.Instance()[HoldingRegisters.MBR_flags0] = Helper.SetBinaryBit(val, 1, value);

                // Disconnecting writes "0x0000" into both manifold input registers through the
                // SelectedMFSoftwarePN and SelectedManifoldType setters, so Helper.GetShortValue
                // parses it like user input.
                if (!value)
                {
                    this.SelectedMFSoftwarePN = "0x0000";
                    this.SelectedManifoldType = "0x0000";
                }

                this.IsManifoldTypeEnabled = value ? false : true;
                // Only the cached sealed field follows the connection state here; bit 2 of
                // MBR_flags0 is left as it was, and the next IsSimulatorSealed read overwrites
                // this cache from the register.
                this.m_isSimulatorSealed = value;
                Notify("ManifoldConnected");
            }
        }

        public ObservableCollection<string> MfSoftwarePNList
        {
            get
            {
                return this.m_mfSoftwarePNList;
            }
            set
            {
                this.m_mfSoftwarePNList = value;
            }
        }

        public string SelectedMFSoftwarePN
        {
            get
            {
                // Formats the input register as "0x" plus four uppercase hex digits: 513 gives
                // "0x0201" and -255 gives "0xFF01", matching the list entries.
                var value = Simulator.Instance()[InputRegisters.MBI_MM_SOFT_PN];
                var result = String.Format("0x{0}", value.ToString("X4"));
                return result;
            }

            set
            {
                short val = 0;
                // If Helper.GetShortValue throws on the entered text, the register keeps its old
                // value and a message box is shown instead of the exception propagating.
                try
                {
                    val = Helper.GetShortValue(value);
                    Simulator.Instance()[InputRegisters.MBI_MM_SOFT_PN] = val;
                }
                catch (Exception)
                {
                    MessageBox.Show("Please verify the value you entered in Manifold Software PN.");
                }
            }
        }


        public ObservableCollection<string> ManifoldTypeList
        {
            get
            {
                return this.m_ManifoldTypeList;
            }
            set
            {
                this.m_ManifoldTypeList = value;
            }
        }

        public string SelectedManifoldType
        {
            get
            {
                // Same formatting as SelectedMFSoftwarePN, applied to MBI_MM_ADDRESS.
                var value = Simulator.Instance()[InputRegisters.MBI_MM_ADDRESS];
                var result = String.Format("0x{0}", value.ToString("X4"));
                return result;
            }

            set
            {
                short val = 0;
                try
                {
                    val = Helper.GetShortValue(value);
                    Simulator.Instance()[InputRegisters.MBI_MM_ADDRESS] = val;
                }
                catch (Exception)
                {
                    MessageBox.Show("Please verify the value you entered in Manifold Type.");
                }
            }
        }

        public bool GasflowTimeout
        {
            get
            {
                // Gasflow timeout is bit 10 of MBR_flags2; temperature timeout below uses bit 11
                // of the same register.
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                var result = Helper.GetBinaryValue(value, 10);
                return result == '1';
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                Simulator.Instance()[HoldingRegisters.MBR_flags2] = Helper.SetBinaryBit(val, 10, value);
                Notify("GasflowTimeout");
            }
        }

        public bool TemperatureTimeout
        {
            get
            {
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                var result = Helper.GetBinaryValue(value, 11);
                return result == '1';
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                Simulator.Instance()[HoldingRegisters.MBR_flags2] = Helper.SetBinaryBit(val, 11, value);
                Notify("TemperatureTimeout");
            }
        }

        public bool PumpTimeout
        {
            get
            {
                // Pump timeout is bit 15 of MBR_flags0, next to ready and sealed, unlike the other
                // timeouts, which are in MBR_flags2.
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags0];
                var result = Helper.GetBinaryValue(value, 15);
                return result == '1';
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags0];
                Simulator.Instance()[HoldingRegisters.MBR_flags0] = Helper.SetBinaryBit(val, 15, value);

                // Raising the fault restores the FM registers, zeroes both pressure registers read
                // by PressureX and PressureY, drops ready and sealed, and rebuilds the well
                // groups; clearing the fault undoes none of this.
                if (value)
                {
                    Simulator.Instance()[HoldingRegisters.MBR_FM_1_16] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                    Simulator.Instance()[HoldingRegisters.MBR_FM_17_26] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_17_26);
                    Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_C] = Helper.GetShortValue("0000");
                    Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_D] = Helper.GetShortValue("0000");
                    this.IsSimulatorReady = false;
                    this.IsSimulatorSealed = false;
                    this.GetGroupWellStatus();
                }

                Notify("PumpTimeout");
            }
        }

        public bool PressureXLeak
        {
            get
            {
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                var result = Helper.GetBinaryValue(value, 11);
                return result == '1';
            }

            set
            {
                // X leak is bit 11 of MBR_flags1; Y leak below uses bit 15.
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                Simulator.Instance()[HoldingRegisters.MBR_flags1] = Helper.SetBinaryBit(val, 11, value);

                // Same reset as PumpTimeout, except that ready and sealed are left as they are, so
                // only the FM registers, the pressures and the well groups change.
                if (value)
                {
                    Simulator.Instance()[HoldingRegisters.MBR_FM_1_16] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                    Simulator.Instance()[HoldingRegisters.MBR_FM_17_26] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_17_26);
                    Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_C] = Helper.GetShortValue("0000");
                    Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_D] = Helper.GetShortValue("0000");
                    this.GetGroupWellStatus();
                }

                Notify("PressureXLeak");
            }
        }

        public bool PressureYLeak
        {

            get
            {
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                var result = Helper.GetBinaryValue(value, 15);
                return result == '1';
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                Simulator.Instance()[HoldingRegisters.MBR_flags1] = Helper.SetBinaryBit(val, 15, value);

                // Identical reset to PressureXLeak.
                if (value)
                {
                    Simulator.Instance()[HoldingRegisters.MBR_FM_1_16] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                    Simulator.Instance()[HoldingRegisters.MBR_FM_17_26] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_17_26);
                    Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_C] = Helper.GetShortValue("0000");
                    Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_D] = Helper.GetShortValue("0000");
                    this.GetGroupWellStatus();
                }

                Notify("PressureYLeak");
            }
        }

        public bool HeaterOverTemp
        {
            get
            {
                // Heater over-temperature is bit 1 of MBR_flags2; the blower timeouts below use
                // bits 4 and 5.
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                var result = Helper.GetBinaryValue(value, 1);
                return result == '1';
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                Simulator.Instance()[HoldingRegisters.MBR_flags2] = Helper.SetBinaryBit(val, 1, value);
                Notify("HeaterOverTemp");
            }
        }

        public bool BlowerBottomTimeout
        {
            get
            {
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                var result = Helper.GetBinaryValue(value, 4);
                return result == '1';
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                Simulator.Instance()[HoldingRegisters.MBR_flags2] = Helper.SetBinaryBit(val, 4, value);
                Notify("BlowerBottomTimeout");
            }
        }

        public bool BlowerTopTimeout
        {
            get
            {
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                var result = Helper.GetBinaryValue(value, 5);
                return result == '1';
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                Simulator.Instance()[HoldingRegisters.MBR_flags2] = Helper.SetBinaryBit(val, 5, value);
                Notify("BlowerTopTimeout");
            }
        }
        public bool ManifoldIncompatible
        {
            get
            {
                // Incompatible manifold is bit 13 of MBR_flags2; raising it applies the same FM,
                // pressure and well-group reset as the leak flags.
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                var result = Helper.GetBinaryValue(value, 13);
                return result == '1';
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                Simulator.Instance()[HoldingRegisters.MBR_flags2] = Helper.SetBinaryBit(val, 13, value);

                if (value)
                {
                    Simulator.Instance()[HoldingRegisters.MBR_FM_1_16] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                    Simulator.Instance()[HoldingRegisters.MBR_FM_17_26] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_17_26);
                    Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_C] = Helper.GetShortValue("0000");
                    Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_D] = Helper.GetShortValue("0000");
                    this.GetGroupWellStatus();
                }

                Notify("ManifoldIncompatible");
            }
        }

        public bool SealLost
        {
            get
            {
                // Seal lost is bit 4 of MBR_flags1.
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                var result = Helper.GetBinaryValue(value, 4);

                m_sealLost = (result == '1');

                // Mirror of the check in IsSimulatorSealed, using the cached m_isSimulatorSealed:
                // when both bits are set, whichever getter runs second clears the other flag, so
                // its own flag survives.
                if (m_sealLost && m_isSimulatorSealed)
                {
                    this.IsSimulatorSealed = false;
                }

                return m_sealLost;
            }

            set
            {
                var val = Simulator.Instance()[HoldingRegisters.MBR_flags1];
                Simulator.Instance()[HoldingRegisters.MBR_flags1] = Helper.SetBinaryBit(val, 4, value);

                // Same reset of FM registers, pressures and well groups as the leak flags; the
                // sealed bit is not touched here and is only cleared by the getter's cross-check.
                if (value)
                {
                    Simulator.Instance()[HoldingRegisters.MBR_FM_1_16] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                    Simulator.Instance()[HoldingRegisters.MBR_FM_17_26] = Simulator.Instance().GetDefaultHoldingRegister(HoldingRegisters.MBR_FM_17_26);
                    Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_C] = Helper.GetShortValue("0000");
                    Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_D] = Helper.GetShortValue("0000");
                    this.GetGroupWellStatus();
                }

                Notify("SealLost");
            }
        }

        public string PressureX
        {
            get
            {
                // Register value in tenths, shown with at least two integer digits and one
                // decimal: 123 gives "12.3" and 5 gives "00.5"; the decimal separator follows the
                // current culture.
                return (Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_C] / 10.0).ToString("00.0");
            }
        }

        public string PressureY
        {
            get
            {
                // Same scaling and format as PressureX, read from MBI_FM_L_P_S_D.
                return (Simulator.Instance()[InputRegisters.MBI_FM_L_P_S_D] / 10.0).ToString("00.0");
            }
        }

        public string WG2Value
        {
            get
            {
                return this.m_WG2Value;
            }

            set
            {
                // Plain notifying property; within this class, GetGroupWellStatus is the only
                // writer.
                this.m_WG2Value = value;
                Notify("WG2Value");
            }
        }

        public string WG3Value
        {
            get
            {
                return this.m_WG3Value;
            }

            set
            {
                this.m_WG3Value = value;
                Notify("WG3Value");
            }
        }

        public string WG4Value
        {
            get
            {
                return this.m_WG4Value;
            }

            set
            {
                this.m_WG4Value = value;
                Notify("WG4Value");
            }
        }

        public string WG5Value
        {
            get
            {
                return this.m_WG5Value;
            }

            set
            {
                this.m_WG5Value = value;
                Notify("WG5Value");
            }
        }

        public string WG6Value
        {
            get
            {
                return this.m_WG6Value;
            }

            set
            {
                this.m_WG6Value = value;
                Notify("WG6Value");
            }
        }

        public string WG7Value
        {
            get
            {
                return this.m_WG7Value;
            }

            set
            {
                this.m_WG7Value = value;
                Notify("WG7Value");
            }
        }

        public string WG8Value
        {
            get
            {
                return this.m_WG8Value;
            }

            set
            {
                this.m_WG8Value = value;
                Notify("WG8Value");
            }
        }

        public string WG9Value
        {
            get
            {
                return this.m_WG9Value;
            }

            set
            {
                this.m_WG9Value = value;
                Notify("WG9Value");
            }
        }

        public Dictionary<string, string> GasOutValues
        {
            get
            {
                return this.m_gasOutValues;
            }
            set
            {
                this.m_gasOutValues = value;
                Notify("GasOutValues");
            }
        }

        public string GasOutValue
        {
            get
            {
                // Gas output is bit 8 of MBR_flags2, returned as "0" or "1" to key GasOutValues (A
                // or B); it has no setter or notification of its own, so bindings refresh it only
                // on the empty-name Notify.
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                return Helper.GetBinaryValue(value, 8).ToString();
            }
        }

        public Dictionary<string, string> FlowRateValues
        {
            get
            {
                return this.m_flowRateValues;
            }
            set
            {
                this.m_flowRateValues = value;
                Notify("FlowRateValues");
            }
        }

        public string FlowRateValue
        {
            get
            {
                var value = Simulator.Instance()[HoldingRegisters.MBR_flags2];
                // Bit 6 of MBR_flags2 switches flow on and bit 7 picks the speed: bit 6 clear
                // gives "0" whatever bit 7 holds, bit 6 alone gives "1", both set give "2",
                // matching the Off, Slow and Fast keys in FlowRateValues.
                var res = Helper.GetBinaryValue(value, 6);
                if (res == '1')
                {
                    res = Helper.GetBinaryValue(value, 7);
                    if (res != '1')
                    {
                        return "1";
                    }
                    else
                    {
                        return "2";
                    }
                }
                else
                {
                    return "0";
                }
            }
        }

        public string ManifoldTemp
        {
            get
            {
                // Temperature is reported only while the manifold is connected, in tenths like the
                // pressures, so 253 gives "25.3"; disconnected gives "00.0".
                return ((this.ManifoldConnected) ? Simulator.Instance()[InputRegisters.MBI_MM_THERM_A] / (double)10 : 0).ToString("00.0");
            }
        }

        public InteractiveStateViewModel()
        {
            GasStatusValues = new Dictionary<string, string>();
            GasStatusValues.Add("0", "Full");
            GasStatusValues.Add("1", "Low");

            GasOutValues = new Dictionary<string, string>();
            GasOutValues.Add("0", "A");
            GasOutValues.Add("1", "B");

            // The singleton keeps a reference to this instance through this handler, so reloads
            // refresh every instance created.
            Simulator.Instance().OnRegistersReloaded += new Simulator.RegisterReloaded(InteractiveStateViewModel_OnReRegisterReloaded);

            // Stays enabled until ManifoldConnected is first set to true.
            this.IsManifoldTypeEnabled = true;

            FlowRateValues = new Dictionary<string, string>();
            FlowRateValues.Add("0", "Off");
            FlowRateValues.Add("1", "Slow");
            FlowRateValues.Add("2", "Fast");

            // Decodes the FM registers now, so the WG strings hold values before the first reload
            // event.
            GetGroupWellStatus();

            // Filled through the fields rather than the properties; no notification is needed
            // while nothing is bound yet.
            this.m_mfSoftwarePNList = new ObservableCollection<string>();
            m_mfSoftwarePNList.Add("0x0000");
            m_mfSoftwarePNList.Add("0x0201");
            m_mfSoftwarePNList.Add("0xFF01");


            this.m_ManifoldTypeList = new ObservableCollection<string>();
            m_ManifoldTypeList.Add("0x0000");
            m_ManifoldTypeList.Add("0x0201");
            m_ManifoldTypeList.Add("0xFF01");
        }


        /// <summary>
        /// Decodes MBR_FM_1_16 and MBR_FM_17_26 into the eight WG strings: bits 1 to 8 of the first
        /// register enable groups A to H, and the X/Y selector for A to E is bits 11 to 15 of the
        /// first register. For example, bit 3 set with bit 13 clear gives WG4Value ON_X, and a set
        /// selector with its enable bit clear still gives OFF. Each assignment raises
        /// PropertyChanged through the WG setters.
        /// </summary>
        private void GetGroupWellStatus()
        {
            var value = Simulator.Instance()[HoldingRegisters.MBR_FM_1_16];
            var value2 = Simulator.Instance()[HoldingRegisters.MBR_FM_17_26];

            //Group Well A
            var result = Helper.GetBinaryValue(value, 1);

            if (result == '1')
            {
                result = Helper.GetBinaryValue(value, 11);
                WG2Value = (result == '1') ? WELL_GROUP_ON_Y : WELL_GROUP_ON_X;
            }
            else
            {
                WG2Value = WELL_GROUP_OFF;
            }

            //Group Well B
            result = Helper.GetBinaryValue(value, 2);

            if (result == '1')
            {
                result = Helper.GetBinaryValue(value, 12);
                WG3Value = (result == '1') ? WELL_GROUP_ON_Y : WELL_GROUP_ON_X;
            }
            else
            {
                WG3Value = WELL_GROUP_OFF;
            }

            //Group Well C
            result = Helper.GetBinaryValue(value, 3);

            if (result == '1')
            {
                result = Helper.GetBinaryValue(value, 13);
                WG4Value = (result == '1') ? WELL_GROUP_ON_Y : WELL_GROUP_ON_X;
            }
            else
            {
                WG4Value = WELL_GROUP_OFF;
            }

            //Group Well D
            result = Helper.GetBinaryValue(value, 4);

            if (result == '1')
            {
                result = Helper.GetBinaryValue(value, 14);
                WG5Value = (result == '1') ? WELL_GROUP_ON_Y : WELL_GROUP_ON_X;
            }
            else
            {
                WG5Value = WELL_GROUP_OFF;
            }

            //Group Well E
            result = Helper.GetBinaryValue(value, 5);

            if (result == '1')
            {
                result = Helper.GetBinaryValue(value, 15);
                WG6Value = (result == '1') ? WELL_GROUP_ON_Y : WELL_GROUP_ON_X;
            }
            else
            {
                WG6Value = WELL_GROUP_OFF;
            }

            //Group Well F
            result = Helper.GetBinaryValue(value, 6);

            if (result == '1')
            {
                // Groups F to H take their selector from bits 0 to 2 of MBR_FM_17_26, because bits
                // 11 to 15 of the first register are used by A to E.
                result = Helper.GetBinaryValue(value2, 0);
                WG7Value = (result == '1') ? WELL_GROUP_ON_Y : WELL_GROUP_ON_X;
            }
            else
            {
                WG7Value = WELL_GROUP_OFF;
            }

            //Group Well G
            result = Helper.GetBinaryValue(value, 7);

            if (result == '1')
            {
                result = Helper.GetBinaryValue(value2, 1);
                WG8Value = (result == '1') ? WELL_GROUP_ON_Y : WELL_GROUP_ON_X;
            }
            else
            {
                WG8Value = WELL_GROUP_OFF;
            }

            //Group Well H
            result = Helper.GetBinaryValue(value, 8);

            if (result == '1')
            {
                result = Helper.GetBinaryValue(value2, 2);
                WG9Value = (result == '1') ? WELL_GROUP_ON_Y : WELL_GROUP_ON_X;
            }
            else
            {
                WG9Value = WELL_GROUP_OFF;
            }
        }

        /// <summary>
        /// Rebuilds the well groups first so their strings are current when the empty-name
        /// notification makes bindings re-read every property, which also reruns the getters with
        /// side effects above.
        /// </summary>
        private void InteractiveStateViewModel_OnReRegisterReloaded()
        {
            GetGroupWellStatus();
            Notify(string.Empty);
        }
        /// <summary>
        /// The null check skips raising when nothing is subscribed; under INotifyPropertyChanged an
        /// empty name means all properties changed.
        /// </summary>
        private void Notify(string propertyName)
        {
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Calls the simulator's GetRegister and then the same refresh a reload event triggers;
        /// GetRegister has to come first so the refresh sees its results.
        /// </summary>
        public void Initialize()
        {
            Simulator.Instance().GetRegister();
            this.InteractiveStateViewModel_OnReRegisterReloaded();
        }
    }
}
