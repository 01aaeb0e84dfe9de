/*
 * Backs a floating manual-control window that shows plate valves and pressures, mirrors live
 * device state into them and writes user changes back to the device as register writes. Initialize
 * builds the plate-unit view model, loads the valve layout for the current access mode from the
 * experiment's plate definition, and subscribes to plate, experiment and device events;
 * CloseExperiment removes those subscriptions again. Device refreshes run on the dispatcher
 * captured at construction and set a refreshing flag, so the plate changes they cause are not sent
 * back out. Always-on-top state is toggled by a command and can be released and restored by an
 * application-wide event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using DeviceManagerInterface;
using ProtocolControlsViewModel;
using CommonLibrary;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Media.Animation;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Ink;
using System.Windows.Threading;

namespace ProtocolViewModel
{
    /// <summary>
    /// Raises PropertyChanged through Notify for its bindable properties; replacing PlateUnitVM
    /// raises no notification.
    /// </summary>
    public class ManualControlFloatingWindowViewModel : INotifyPropertyChanged
    {
        #region ManualControlFloatingWindowViewModel


   
        /// <summary>
        /// Null until Initialize fetches it and again after CloseExperiment; every write path
        /// checks it first and does nothing while it is null.
        /// </summary>
        private IDeviceService m_deviceService = null;

        /// <summary>
        /// Raised at the end of each successful LoadProtocol with the plate unit's current
        /// universal-mode flag.
        /// </summary>
        public event AllWellGroupAccessState OnAllWellGroupAccessState;

        /// <summary>
        /// True means the controls are usable: UpdateControlState and the progress handler set it
        /// to the negation of "sequence running", and the suspend and resume handlers set it to
        /// false.
        /// </summary>
        public bool DisableControlsOnRunSequence
        {
            get { return m_DisableControlsOnRunSequence; }
            set
            {
                m_DisableControlsOnRunSequence = value;
                Notify("DisableControlsOnRunSequence");
            }
        }

        public bool IsUniversalMode
        {
            get => PlateUnitVM != null && PlateUnitVM.IsUniversalMode;
            // Setting pushes the value into the plate unit, copies it to the experiment only when
            // the two differ, then reloads the valve layout. The inequality check matters because
            // the experiment's mode-changed event calls back into this setter; at that point the
            // experiment already holds the value, so nothing is written back to it.
            set
            {
                PlateUnitVM.IsUniversalMode = value;
                Notify("IsUniversalMode");
                if(ApplicationModel.Experiment.Instance().AllWellGroupAccessMode != value)
                {
                  ApplicationModel.Experiment.Instance().AllWellGroupAccessMode = PlateUnitVM.IsUniversalMode;
                }
                // Each mode reads a different well-group node from the plate definition, so the
                // valves are rebuilt on every set, even when the value is unchanged.
                LoadProtocol();
            }
        }

        /// <summary>
        /// Captured on the thread that constructs the object. Device callbacks marshal through it,
        /// so construction has to happen on the UI thread for the handlers' property updates to run
        /// there.
        /// </summary>
        private System.Windows.Threading.Dispatcher m_currentDispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;

        private DelegateCommand m_alwaysOnTopCommand = null;
        private DelegateCommand m_perfusionOffCommand = null;

        //start of normal valve control vm code        

        private bool m_DisableControlsOnRunSequence = true;

        private bool m_IsAlwayonTop;
        private bool m_IsPlateUnitViewEnabled;
        private bool m_isRefreshing;
        private bool m_isPauseEnabled;
        private bool m_isCancelButtonEnabled;
        private bool m_isRunSequenceSuspended;
        private bool m_isSequenceRunning;
        /// <summary>
        /// Last connection state and plate-sealed bit seen from device events; UpdateControlState
        /// combines them with the sequence and error state.
        /// </summary>
        private bool m_isDeviceConnected;
        private bool m_isPlateSealed;
        #region Data Driven Code

        #region Constructors/Destructors
        private ProtocolControlsViewModel.PlateUnitViewModel m_PlateUnitVM;
        private String m_AlwaysonTopButtonString;

        /// <summary>
        /// Creates a placeholder plate unit that Initialize later replaces, and subscribes to the
        /// application's release/restore event. OnClosed must be called to remove that
        /// subscription, because the application instance keeps a reference to this object through
        /// the delegate until then.
        /// </summary>
        public ManualControlFloatingWindowViewModel()
        {
            AlwaysonTopButtonString = "Always on Top";
            m_PlateUnitVM = new PlateUnitViewModel();
            ClientApplication.ClientApplication.Instance().OnReleaseAlwaysOnTopWindows += OnReleaseAlwaysOnTop;
        }

        #endregion
        #region Properties

       
        public bool IsAlwayonTop
        {
            get { return m_IsAlwayonTop; }
            set { m_IsAlwayonTop = value; Notify("IsAlwayonTop"); }
        }     
      
        public PlateUnitViewModel PlateUnitVM
        {
            get { return m_PlateUnitVM; }
            set { m_PlateUnitVM = value; }
        }

        public String AlwaysonTopButtonString
        {
            get { return m_AlwaysonTopButtonString; }
            set { m_AlwaysonTopButtonString = value; Notify("AlwaysonTopButtonString"); }
        }

        #endregion

       /// <summary>
       /// Created on first access and cached, so every binding sees the same command instance.
       /// </summary>
       public DelegateCommand AlwaysOnTopCommand
        {
            get
            {
                if (m_alwaysOnTopCommand == null)
                {
                    m_alwaysOnTopCommand = new DelegateCommand(this.ExecuteAlwaysOnTopCommand,this.CanExecuteAlwaysOnTopCommand);
                }
                return m_alwaysOnTopCommand;
            }
        }
        
       /// <summary>
       /// Cached like AlwaysOnTopCommand. Initialize also hands this same instance to the plate
       /// unit, so its own off control closes all valves.
       /// </summary>
       public DelegateCommand PerfusionOffCommand
        {
            get
            {
                if (m_perfusionOffCommand == null)
                {
                    m_perfusionOffCommand = new DelegateCommand(this.ExecutePerfusionOffCommand,this.CanExecutePerfusionOffCommand);
                }
                return m_perfusionOffCommand;
            }
        }
        /// <summary>
        /// Set only when the release event has turned always-on-top off, so the matching restore
        /// event knows to turn it back on; any toggle through the command clears it.
        /// </summary>
        private bool m_TemporarilySetToAlwaysOnTop;
        /// <summary>
        /// Toggles always-on-top and the button caption together. Turning it on also requires the
        /// application to allow always-on-top windows; if it does not, nothing changes. Turning it
        /// off is unconditional.
        /// </summary>
        public void ExecuteAlwaysOnTopCommand(object sender)
        {
                    // Cleared first because a direct toggle supersedes a pending restore;
                    // OnReleaseAlwaysOnTop sets it again after calling this method.
                    m_TemporarilySetToAlwaysOnTop = false;
                    if (IsAlwayonTop == false)
                    {
                        if (ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows == true)
                        {
                            IsAlwayonTop = true;
                            AlwaysonTopButtonString = "Release";
                        }
                    }
                    else
                    {
                        IsAlwayonTop = false;
                        AlwaysonTopButtonString = "Always on Top";
                    }
        }

         /// <summary>
         /// Buttons bound to the command follow the application-wide always-on-top permission.
         /// </summary>
         public Boolean CanExecuteAlwaysOnTopCommand(object sender)
        {
            return (ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows);
        }

        public void ExecutePerfusionOffCommand(object sender)
        {           
            CloseAllValves();
        }

        /// <summary>
        /// Writes one register pair in the same form the valve handlers use, carrying the off-all
        /// value. Unlike those handlers, it skips the refreshing and open-connection checks and
        /// returns early only when no device service is available.
        /// </summary>
        public void CloseAllValves()
        {
            if (m_deviceService == null)
            {
                return;
            }

            List<Int16> valueList = new List<Int16>();
            valueList.Clear();
            //memory location 8 controls valve setting
            Int16 startMemoryLocation = 8;
            valueList.Add(startMemoryLocation);
            //255 means ALL 8 Protocols will become OFF 
            valueList.Add((short)255);

            // Each write passes a two-element list: the memory location first, then the value to
            // store there.
            m_deviceService.WriteHoldingRegisters(0, valueList, 2);  
        }

        public Boolean CanExecutePerfusionOffCommand(object sender)
        {
            return true;
        }

        /// <summary>
        /// Pairs with the constructor's subscription. It does not undo Initialize's subscriptions;
        /// CloseExperiment removes those.
        /// </summary>
        public void OnClosed()
        {
             ClientApplication.ClientApplication.Instance().OnReleaseAlwaysOnTopWindows -= OnReleaseAlwaysOnTop;
        }

        /// <summary>
        /// A true argument turns always-on-top off if it is on and remembers that it did; a false
        /// argument turns it back on only if that earlier release happened. Example: window on top,
        /// release(true) turns it off and sets the flag; restore(false) toggles it on again and the
        /// toggle clears the flag. If the command was used in between, the flag was cleared and
        /// restore does nothing.
        /// </summary>
        public void OnReleaseAlwaysOnTop(Boolean trueReleaseFalseRestore)
        {
            if (IsAlwayonTop == true)
            {
               
                    if (trueReleaseFalseRestore == true)
                    {
                        ExecuteAlwaysOnTopCommand(this);
                        // Must follow the toggle, which clears this flag on entry.
                        m_TemporarilySetToAlwaysOnTop = true;
                    }
                
            }
            else
            {
                /*Will not be set to Always on Top*/
                if (m_TemporarilySetToAlwaysOnTop == true)
                {
                    if (trueReleaseFalseRestore == false)
                    {
                        // The restore still depends on the application allowing always-on-top
                        // windows at this moment; if it does not, the window stays released and
                        // the flag stays cleared.
                        ExecuteAlwaysOnTopCommand(this);
                    }
                }
            }
        }


       

        #endregion
        #region Methods

        /// <summary>
        /// This method should be called when we create editor in a pane.
        /// </summary>
        public void Initialize()
        {
            // Replaces the plate unit created by the constructor, so handlers attached to the old
            // one are not carried over. Each call adds another set of event subscriptions, and
            // CloseExperiment removes one set.
            PlateUnitVM = new PlateUnitViewModel();
            PlateUnitVM.Load();
            PlateUnitVM.PerfusionOffCommand = PerfusionOffCommand;
          

            m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();

            if (m_PlateUnitVM != null)
            {
                // Valves are loaded before the change handlers are attached, so building the
                // layout cannot trigger device writes through them.
                LoadProtocol();
                m_PlateUnitVM.OnPressureValueChanged += new PressureValueChanged(m_PlateUnitVM_OnPressureValueChanged);
                m_PlateUnitVM.OnWellGroupValveChanged += new WellGroupValveChanged(m_PlateUnitVM_OnWellGroupValveChanged);
                m_PlateUnitVM.OnWellGroupValvePressureChanged += new WellGroupValvePressureChanged(m_PlateUnitVM_OnWellGroupValvePressureChanged);
                ApplicationModel.Experiment.Instance().OnWellGroupColorChangedEvent += new ApplicationModel.OnWellGroupColorChangedEvent(ManualControlFloatingWindowViewModel_OnWellGroupColorChangedEvent);
                ApplicationModel.Experiment.Instance().OnAllWellGroupAccessModeChanged += ManualControlFloatingWindowViewModel_OnAllWellGroupAccessModeChanged;
            }

            // Device events are hooked only when the application supplies a device service;
            // without one, the window shows the layout but never refreshes or writes.
            if (m_deviceService != null)
            {
                m_deviceService.OnRefreshDeviceData += new RefreshDeviceData(m_deviceService_OnRefreshDeviceData);
                m_deviceService.OnRunSequenceProgressStatus += new RunSequenceProgressStatus(m_deviceService_OnRunSequenceProgressStatus);
                m_deviceService.OnSuspendSequence += new SuspendSequence(m_deviceService_OnSuspendSequence);
                m_deviceService.OnResumeSequence += new ResumeSequence(m_deviceService_OnResumeSequence);
                m_deviceService.OnDeviceConnectionStatus += new DeviceConnectionStatus(m_deviceService_OnDeviceConnectionStatus);
            }
           
            // The closing-experiment handler removes this subscription itself before tearing down.
            ClientApplication.ClientApplication.Instance().OnClosingExperiment += new ClientApplication.ClosingExperiment(ManualModeEditorViewModel_OnClosingExperiment);
        }

        /// <summary>
        /// Called by the experiment when its access mode changes. It goes through the
        /// IsUniversalMode setter, so the valves are reloaded for the new mode.
        /// </summary>
        private void ManualControlFloatingWindowViewModel_OnAllWellGroupAccessModeChanged(bool isUniversalMode)
        {
            IsUniversalMode = isUniversalMode;
        }

        /// <summary>
        /// Rebuilds the plate unit's valves from the experiment's plate-definition XML for the
        /// current mode. Any failure in the lookup or load, such as a missing Manifold element
        /// leaving manifoldNode null, is caught and shown as an invalid-protocol message, and
        /// OnAllWellGroupAccessState is then not raised.
        /// </summary>
        private void LoadProtocol()
        {
            
            try
            {
                System.Xml.XmlDocument doc = ApplicationModel.Experiment.Instance().PlateDefinitionDoc;
                System.Xml.XmlNamespaceManager namespaceManager = new System.Xml.XmlNamespaceManager(doc.NameTable);
                // Binds the prefix "on" to the "Valvatro" namespace URI, so the XPath queries
                // below match elements in that namespace.
                namespaceManager.AddNamespace("on", "Valvatro");
                namespaceManager.AddNamespace("xsi", "http://www.w3.org/2001/XMLSchema-instance");
                namespaceManager.AddNamespace("schemaLocation", "Valvatro file:X800Protocol.xsd");

                System.Xml.XmlNode manifoldNode = doc.SelectSingleNode("on:PlateDefinition/on:Manifold", namespaceManager);
                System.Xml.XmlNode protocolNodes = null;
                // Universal mode reads UniversalPressureWellGroups and perfusion mode reads
                // PerfusionPressureWellGroups, both under the Manifold node in the "Valvatro"
                // namespace.
                if (PlateUnitVM.IsUniversalMode)
                {
                    protocolNodes = manifoldNode.SelectSingleNode("on:UniversalPressureWellGroups", namespaceManager);

                }
                else
                {
                    protocolNodes = manifoldNode.SelectSingleNode("on:PerfusionPressureWellGroups", namespaceManager);
                }

                m_PlateUnitVM.LoadValves(protocolNodes);

                OnAllWellGroupAccessState?.Invoke(PlateUnitVM.IsUniversalMode);

            }
            catch (Exception ex)
            {
                CommonUIControl.ValvatroMessageBox.Show(" Invalid protocol File ","VALVATRO2", CommonUIControl.Buttons.OK, CommonUIControl.Icons.Error );
            }
            
        }

        /// <summary>
        /// Recolors the plate image for one well group, using the well group's numeric enum value
        /// as the index into ImagesCollection; nothing happens before any images exist.
        /// </summary>
        private void ManualControlFloatingWindowViewModel_OnWellGroupColorChangedEvent(WellGroup WellGroup, System.Windows.Media.SolidColorBrush Color)
        {
           if (PlateUnitVM != null && PlateUnitVM.ImagesCollection.Count > 0)
           {
              PlateUnitVM.ResetColor(WellGroup, Color, PlateUnitVM.ImagesCollection[Convert.ToInt32(WellGroup)]);
           }
        }
       
       private void ManualModeEditorViewModel_OnClosingExperiment()
        {
            ClientApplication.ClientApplication.Instance().OnClosingExperiment -= new ClientApplication.ClosingExperiment(ManualModeEditorViewModel_OnClosingExperiment);
            CloseExperiment();
        }

        /// <summary>
        /// Cancels any running sequence, detaches every handler Initialize added except the
        /// closing-experiment one, closes the plate unit and drops both references. Removing with a
        /// fresh delegate works because delegates for the same method on the same target compare
        /// equal.
        /// </summary>
        public void CloseExperiment()
        {
            if(m_deviceService != null &&  m_deviceService.IsSequenceRunning)
            {
                m_deviceService.CancelRunSequence();
            }

            if (m_PlateUnitVM != null)
            {
                m_PlateUnitVM.OnPressureValueChanged -= new PressureValueChanged(m_PlateUnitVM_OnPressureValueChanged);
                m_PlateUnitVM.OnWellGroupValveChanged -= new WellGroupValveChanged(m_PlateUnitVM_OnWellGroupValveChanged);
                m_PlateUnitVM.OnWellGroupValvePressureChanged -= new WellGroupValvePressureChanged(m_PlateUnitVM_OnWellGroupValvePressureChanged);
                m_PlateUnitVM.Close();
            }


            ApplicationModel.Experiment.Instance().OnAllWellGroupAccessModeChanged -= new ApplicationModel.AllWellGroupAccessModeChanged(ManualControlFloatingWindowViewModel_OnAllWellGroupAccessModeChanged);
            ApplicationModel.Experiment.Instance().OnWellGroupColorChangedEvent -= new ApplicationModel.OnWellGroupColorChangedEvent(ManualControlFloatingWindowViewModel_OnWellGroupColorChangedEvent);

            if (m_deviceService != null)
            {
                m_deviceService.OnRefreshDeviceData -= new RefreshDeviceData(m_deviceService_OnRefreshDeviceData);
                m_deviceService.OnRunSequenceProgressStatus -= new RunSequenceProgressStatus(m_deviceService_OnRunSequenceProgressStatus);
                m_deviceService.OnSuspendSequence -= new SuspendSequence(m_deviceService_OnSuspendSequence);
                m_deviceService.OnResumeSequence -= new ResumeSequence(m_deviceService_OnResumeSequence);
                m_deviceService.OnDeviceConnectionStatus -= new DeviceConnectionStatus(m_deviceService_OnDeviceConnectionStatus);
            }

            // With both references null, later valve-off requests return early, and a refresh
            // already queued on the dispatcher throws inside its try block and is ignored.
            PlateUnitVM = null;
            m_deviceService = null;
           
        }
        
        private void m_deviceService_OnRunSequenceLeftTime(TimeSpan leftTime)
        {
            m_currentDispatcher.Invoke(new Action(() =>
            {

              

            }));
        }

    

        /// <summary>
        /// The flag is stored on the calling thread, and UpdateControlState applies it through the
        /// dispatcher.
        /// </summary>
        private void m_deviceService_OnDeviceConnectionStatus(bool isConnected)
        {
            m_isDeviceConnected = isConnected;
            UpdateControlState();
        }


        /// <summary>
        /// Valve control requires a connected device, a sealed plate, no running sequence and no
        /// device errors; pressure control needs the same except the seal. Example: connected,
        /// unsealed, idle, ErrorCount 0 gives pressure control enabled and valve control disabled.
        /// Invoke runs the lambda synchronously, and directly when already on the dispatcher
        /// thread, as it is when called from the refresh handler.
        /// </summary>
        private void UpdateControlState()
        {
            m_currentDispatcher.Invoke(new Action(() =>
            {
                if (m_deviceService != null)
                {
                    DisableControlsOnRunSequence = !m_deviceService.IsSequenceRunning;
                    if (PlateUnitVM != null)
                    {
                        PlateUnitVM.IsPlateValveControlEnabled = m_isDeviceConnected && m_isPlateSealed && !m_deviceService.IsSequenceRunning && !(m_deviceService.ErrorCount > 0);
                        PlateUnitVM.IsPressureControlEnabled = m_isDeviceConnected && !m_deviceService.IsSequenceRunning && !(m_deviceService.ErrorCount > 0);
                    }
                }
            }));
        }

        /// <summary>
        /// Resume and suspend both lock every control; only a progress-status, connection or
        /// refresh update enables them again.
        /// </summary>
        private void m_deviceService_OnResumeSequence()
        {
            m_currentDispatcher.Invoke(new Action(() =>
            {
                DisableControlsOnRunSequence = false;
                PlateUnitVM.IsPlateValveControlEnabled = false;
                PlateUnitVM.IsPressureControlEnabled = false;
            }));
        }

        private void m_deviceService_OnSuspendSequence(bool isPausedForUserIntervention)
        {
            m_currentDispatcher.Invoke(new Action(() =>
            {
                DisableControlsOnRunSequence = false;
                PlateUnitVM.IsPlateValveControlEnabled = false;
                PlateUnitVM.IsPressureControlEnabled = false;
            }));
        }

        /// <summary>
        /// Sets control availability from the reported running flag alone; the connection, seal and
        /// error conditions are applied again at the next UpdateControlState.
        /// </summary>
        private void m_deviceService_OnRunSequenceProgressStatus(bool isSequenceRunning)
        {
            m_isSequenceRunning = isSequenceRunning;
            m_currentDispatcher.Invoke(new Action(() =>
            {
                DisableControlsOnRunSequence = !isSequenceRunning;

                PlateUnitVM.IsPlateValveControlEnabled = !isSequenceRunning;
                PlateUnitVM.IsPressureControlEnabled = !isSequenceRunning;
            }));
        }

        /// <summary>
        /// Queued asynchronously on the UI thread. While it runs, m_isRefreshing and the plate
        /// unit's IsRefreshing are true, so plate changes caused by applying device values are
        /// ignored by the write handlers instead of being sent back to the device. The finally
        /// block clears both flags even when a read fails, and any exception is otherwise
        /// discarded.
        /// </summary>
        private void m_deviceService_OnRefreshDeviceData()
        {
            m_currentDispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    Notify("IsDualPressureMode");
                    m_isRefreshing = true;

                    if (m_PlateUnitVM != null)
                    {
                        m_PlateUnitVM.IsRefreshing = true;
                    }

                    Int16 HoldingRegister2Value = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_flags0);
                    // Bit 2 of the flags register is read as the plate-sealed state, which gates
                    // valve control in UpdateControlState.
                    m_isPlateSealed = DeviceManagerInterface.DeviceDataUtil.GetBitValue(HoldingRegister2Value, 2);
                    UpdateControlState();

                    // Setpoint registers hold tenths, so a register value of 25 shows as 2.5; the
                    // pressure handler multiplies by 10 on the way back.
                    double pressureX = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_CEPC_C_SETPRES) / 10.0;
                    PlateUnitVM.PressureXControlValue = pressureX;

                    double pressureY = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_CEPC_D_SETPRES) / 10.0;
                    PlateUnitVM.PressureYControlValue = pressureY;

                    // The two valve-state registers are passed together for the plate unit to
                    // decode.
                    Int16 registerValue5 = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_1_16);
                    Int16 registerValue6 = m_deviceService.getHoldingRegister(HoldingRegisters.MBR_FM_17_26);

                    m_PlateUnitVM.UpdateValves(registerValue5, registerValue6);


                }
                catch (Exception ex)
                {

                }
                finally
                {
                    m_isRefreshing = false;
                    if (m_PlateUnitVM != null)
                    {
                        m_PlateUnitVM.IsRefreshing = false;
                    }
                }
            }));



        }

        //start of normal valve control vm code
        void m_PlateUnitVM_OnWellGroupValveChanged(WellGroup wellGroup, bool isOpen)
        {

            // Writes are dropped during a refresh, without a device service, or when the device
            // connection is not open.
            if (m_isRefreshing)
            {
                return;
            }
            if (m_deviceService == null)
            {
                return;
            }
            if (m_deviceService.IsOpen() == false)
            {
                return;
            }
            // Each 16-character string sets one low-order bit to select the well group and puts
            // the requested state in the bit eight places higher. Counting from the right from 0,
            // well group n sets bit n-1 and carries its flag in bit n+7. Example: WG3 open gives
            // "0000010000000100", which as a binary number is 1028. Any other enum value leaves
            // the all-zero string.
            String parameterStr = "0000000000000000";
            String isOpenStr = isOpen ? "1" : "0";

            switch (wellGroup)
            {
                case WellGroup.WG1:
                    parameterStr = "0000000" + isOpenStr + "00000001";
                    break;
                case WellGroup.WG2:
                    parameterStr = "000000" + isOpenStr + "000000010";
                    break;

                case WellGroup.WG3:
                    parameterStr = "00000" + isOpenStr + "0000000100";
                    break;

                case WellGroup.WG4:
                    parameterStr = "0000" + isOpenStr + "00000001000";
                    break;


                case WellGroup.WG5:
                    parameterStr = "000" + isOpenStr + "000000010000";
                    break;

                case WellGroup.WG6:
                    parameterStr = "00" + isOpenStr + "0000000100000";
                    break;

                case WellGroup.WG7:
                    parameterStr = "0" + isOpenStr + "00000001000000";
                    break;

                case WellGroup.WG8:
                    parameterStr = "" + isOpenStr + "000000010000000";
                    break;
            }

            List<Int16> valueList = new List<Int16>();

            //memory location 8 controls valve setting
            Int16 startMemoryLocation = 8;

            valueList.Add(startMemoryLocation);

            valueList.Add(DeviceManagerInterface.DeviceDataUtil.GetShortValue(parameterStr, 2));

            m_deviceService.WriteHoldingRegisters(0, valueList, 2);

            Console.WriteLine(String.Format("Writing command 0 with parameter {0}", parameterStr));
        }

       
        /// <summary>
        /// Same framing as the valve handler, but the flag marks whether the group's pressure is
        /// directed to Y, and the pair goes to location 9.
        /// </summary>
        void m_PlateUnitVM_OnWellGroupValvePressureChanged(WellGroup wellGroup, bool isDirectedTo_Y)
        {
            if (m_isRefreshing)
            {
                return;
            }
            if (m_deviceService == null)
            {
                return;
            }
            if (m_deviceService.IsOpen() == false)
            {
                return;
            }
            String isDirectedTo_YStr = isDirectedTo_Y ? "1" : "0";

            String parameterStr = "0000000000000000";

            // Bit layout matches the valve handler; for example, WG5 directed to Y gives
            // "0001000000010000".
            switch (wellGroup)
            {
                case WellGroup.WG1:
                    parameterStr = "0000000" + isDirectedTo_YStr + "00000001";
                    break;
                case WellGroup.WG2:
                    parameterStr = "000000" + isDirectedTo_YStr + "000000010";
                    break;

                case WellGroup.WG3:
                    parameterStr = "00000" + isDirectedTo_YStr + "0000000100";
                    break;

                case WellGroup.WG4:
                    parameterStr = "0000" + isDirectedTo_YStr + "00000001000";
                    break;
                case WellGroup.WG5:
                    parameterStr = "000" + isDirectedTo_YStr + "000000010000";
                    break;

                case WellGroup.WG6:
                    parameterStr = "00" + isDirectedTo_YStr + "0000000100000";
                    break;

                case WellGroup.WG7:
                    parameterStr = "0" + isDirectedTo_YStr + "00000001000000";
                    break;

                case WellGroup.WG8:
                    parameterStr = "" + isDirectedTo_YStr + "000000010000000";
                    break;
            }

            List<Int16> valueList = new List<Int16>();
            //memory location 9 controls valve pressure setting
            Int16 startMemoryLocation = 9;

            valueList.Add(startMemoryLocation);

            valueList.Add(DeviceManagerInterface.DeviceDataUtil.GetShortValue(parameterStr, 2));

            m_deviceService.WriteHoldingRegisters(0, valueList, 2);

            Console.WriteLine(String.Format("Writing command 0 with parameter {0}", parameterStr));
        }

        /// <summary>
        /// Sends a pressure setpoint in tenths, to location 10 for X and to 11 for any other
        /// Pressure value.
        /// </summary>
        void m_PlateUnitVM_OnPressureValueChanged(Pressure pressure, double value)
        {
            if (m_isRefreshing)
            {
                return;
            }
            if (m_deviceService == null)
            {
                return;
            }
            if (m_deviceService.IsOpen() == false)
            {
                return;
            }
            // The cast truncates toward zero, so 2.57 becomes 25.
            Int16 pressureValue = (Int16)(value * 10);

            List<Int16> valueList = new List<Int16>();
            Int16 memoryLocation = pressure == Pressure.X ? (short)10 : (short)11;

            valueList.Add(memoryLocation);

            valueList.Add(pressureValue);

            m_deviceService.WriteHoldingRegisters(0, valueList, 2);
        }
        #endregion
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Raises PropertyChanged only when a listener is attached. Names are passed as literal
        /// strings, so they must match the property names exactly for bindings to update.
        /// </summary>
        private void Notify(string propertyName)
        {

            if (this.PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
        #endregion
    }
}
