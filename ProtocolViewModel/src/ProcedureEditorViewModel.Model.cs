/*
 * Keeps the editable step list of one of the experiment's protocols and converts it to and from
 * that protocol's XML document. Initialize loads the document through LoadProtocol and ReadSteps
 * into ProcedureSteps. The editing commands go through InsertSteps, the group helpers and
 * AfterStepsChanged, which renumber the steps and mark the experiment changed, and SaveProtocol
 * writes the list back as a new document through AppendStepAttributes. UpdatePanels copies the
 * first selected step's values into the panel fields and points the shared plate panel,
 * m_PlateUnitVM, at that step; the handlers for the panel's valve and pressure events then write
 * into that step. Groups are held twice, as GroupName on each step and as lists in GroupList, and
 * one member of each group carries the repeat control and the count.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Xml;
using ApplicationModel;
using CommonLibrary;
using CommonUIControl;
using DeviceManagerInterface;
using Microsoft.Win32;
using ProtocolControlsViewModel;

namespace ProtocolViewModel
{
    /// <summary>
    /// The rest of ProcedureEditorViewModel: fields, construction, the protocol document it edits
    /// (Experiment's run, load-cells, prime or wash protocol, chosen by CurrentProtocol), groups,
    /// the step panels and the commands that have no handler in the other parts.
    /// </summary>
    public partial class ProcedureEditorViewModel : INotifyPropertyChanged
    {
        private const string VALVATRO_NS = "Valvatro";
        private const string XSI_NS = "http://www.w3.org/2001/XMLSchema-instance";

        #region Fields
        /// <summary>
        /// True while a document or a selected step's values are being pushed into properties.
        /// Setters and handlers check it, so those writes neither mark the experiment changed nor
        /// run the repeat-count command.
        /// </summary>
        private bool m_isLoading;
        private bool m_isFloating;
        /// <summary>
        /// Holds one plate unit view model for each perfusion or load-cells step, added by
        /// AddStepViewModel and closed by ClearSteps and OnClosingExperiment. These are separate
        /// from the single m_PlateUnitVM panel that edits the selected step.
        /// </summary>
        private ObservableCollection<PlateUnitViewModel> m_plateUnitViewModelList = new ObservableCollection<PlateUnitViewModel>();
        private readonly object m_stepLoc = new object();
        private string m_comments;
        private string m_insertStepsHeader;
        private string m_protocolName;
        private string m_selectedGasName;
        private bool m_isCopyEnabled;
        private bool m_isToolTipEnabled;
        /// <summary>
        /// True means editing is allowed. Initialize sets it false for the run protocol once its
        /// run is complete or running, and the enable flags set in UpdatePanels and
        /// UpdatePasteEnabled follow it.
        /// </summary>
        private bool m_DisableControlsOnRunSequence = true;
        private Visibility m_commentsVisibility = Visibility.Collapsed;
        private Visibility m_durationVisibility = Visibility.Collapsed;
        private Visibility m_flowControlVisibility = Visibility.Collapsed;
        private Visibility m_gasFlowVisibility = Visibility.Collapsed;
        private Visibility m_incubatorVisibility = Visibility.Collapsed;
        private Visibility m_keepFlowVisibility = Visibility.Collapsed;
        private Visibility m_IsInsertSequenceVisible;
        private Visibility m_IsOkCancelVisible;
        private Visibility m_IsProtocolNameVisible;
        /// <summary>
        /// Maps a group name to its member steps. Keys come from GetGroupName, and each step also
        /// holds the name in GroupName, so the two must be changed together.
        /// </summary>
        private Dictionary<string, List<ProcedureStep>> m_groupList = new Dictionary<string, List<ProcedureStep>>();
        /// <summary>
        /// Holds the clones made at copy time, so later edits of the original steps don't reach
        /// what will be pasted.
        /// </summary>
        private List<ProcedureStep> m_copiedSteps = new List<ProcedureStep>();
        #endregion

        #region Construction
        public ProcedureEditorViewModel(CurrentProtocol protocol, bool isFloating)
        {
            CurrentProtocol = protocol;
            m_isFloating = isFloating;
            m_deviceService = ClientApplication.ClientApplication.Instance().GetDeviceService();

            // Key: the parameter ExecuteAddProcedureStep receives; value: the name shown.
            m_stepTypes = new Dictionary<string, string>();
            // Perfusion and pause use the same text as key and shown name; temperature and gas
            // steps are added under the keys TemperatureSet and GasSet.
            m_stepTypes.Add(TYPE_PERFUSION, TYPE_PERFUSION);
            m_stepTypes.Add("TemperatureSet", TYPE_TEMPERATURE);
            m_stepTypes.Add("GasSet", TYPE_GAS);
            m_stepTypes.Add(TYPE_PAUSE, TYPE_PAUSE);

            m_selectedItems = new List<ProcedureStep>();
            // The run protocol edits the experiment's own StepList collection, so its edits show
            // there at once. Every other protocol starts from an empty collection that Initialize
            // fills from its document.
            ProcedureSteps = (protocol == CurrentProtocol.RunProtocol) ? Experiment.Instance().RunProtocolData.StepList : new ObservableCollection<ProcedureStep>();

            // Only the floating editor shows OK and Cancel, and only the main editor offers
            // inserting a sequence from a file.
            IsOkCancelVisible = isFloating ? Visibility.Visible : Visibility.Collapsed;
            IsInsertSequenceVisible = isFloating ? Visibility.Collapsed : Visibility.Visible;
            IsProtocolNameVisible = Visibility.Visible;
            StepsVisibility = Visibility.Collapsed;
            EditorFrameHeaderVisibility = Visibility.Collapsed;
            PressureVisibility = Visibility.Collapsed;
            InsertStepsHeader = "Append Step";

            // The main editor keeps the experiment's document in step with every edit; the
            // floating editor writes it when OK is pressed (SaveProtocol).
            if (!isFloating)
            {
                experimentFileViewModelChanged += SaveProtocol;
            }
        }

        /// <summary>
        /// Loads the protocol document of CurrentProtocol into the steps and sets up the plate
        /// panel. Called on creation and each time the editor becomes active.
        /// </summary>
        public void Initialize()
        {
            // Raised for the whole load so the values pushed into the panel and the steps don't
            // count as user edits; the finally block lowers it even when loading fails.
            m_isLoading = true;
            try
            {
                // Becomes false, which disables editing, only for the run protocol while its run
                // is complete or a run sequence is running; every other protocol stays editable.
                DisableControlsOnRunSequence = !(CurrentProtocol == CurrentProtocol.RunProtocol &&
                    (Experiment.Instance().IsExperimentRunComplete || Experiment.Instance().IsProcedureModeRunSequenseRunning));
                // The plate panel is created and loaded once. Later calls reuse it and only reload
                // its valve library, which depends on the panel's current access mode.
                if (PlateUnitVM == null)
                {
                    PlateUnitVM = createNewPlateUnitVM();
                    PlateUnitVM.Load();
                }
                LoadValveLibrary(PlateUnitVM);
                // An initial load takes the protocol name from the document's Name attribute and
                // sends no protocol update.
                LoadProtocol(ProtocolDocument, true);
                UpdatePasteEnabled();
            }
            catch (Exception ex)
            {
                // A failure is only written to the console, and the editor keeps whatever was
                // loaded up to that point.
                Console.WriteLine("Error while loading the protocol editor: " + ex.Message);
            }
            finally
            {
                m_isLoading = false;
            }
        }

        public void OnClosingExperiment()
        {
            // Releases what the editor holds on the experiment: the SaveProtocol subscription, the
            // collection handler, the plate panel and its events, and the per-step plate view
            // models. The selection and the copied steps are also dropped, so nothing from the
            // closed experiment can be pasted into the next one.
            experimentFileViewModelChanged -= SaveProtocol;
            if (m_procedureSteps != null)
            {
                m_procedureSteps.CollectionChanged -= ProcedureSteps_CollectionChanged;
            }
            if (m_PlateUnitVM != null)
            {
                UnSubscribePlateUnitEvents();
                m_PlateUnitVM.Close();
                m_PlateUnitVM = null;
            }
            foreach (PlateUnitViewModel vm in m_plateUnitViewModelList)
            {
                vm.Close();
            }
            m_plateUnitViewModelList.Clear();
            m_groupList.Clear();
            m_copiedSteps.Clear();
            m_selectedItems = new List<ProcedureStep>();
            m_procedureStep = null;
        }

        /// <summary>
        /// Builds every plate unit view model here, both the shared panel and the one made for each
        /// perfusion or load-cells step.
        /// </summary>
        private PlateUnitViewModel createNewPlateUnitVM()
        {
            return new PlateUnitViewModel();
        }
        #endregion

        #region Properties
        public Dictionary<string, List<ProcedureStep>> GroupList
        {
            // Returns the live dictionary, not a copy.
            get { return m_groupList; }
        }

        /// <summary>
        /// The well-group access mode of the plate panel, applied to the selected step; the
        /// plate's valves are reloaded from the matching well-group library.
        /// </summary>
        public bool IsUniversalModeSelected
        {
            // Reads false when there is no plate panel, which also makes GetBondedValves read the
            // perfusion library.
            get { return m_PlateUnitVM != null && m_PlateUnitVM.IsUniversalMode; }
            set
            {
                // Writes to the step only when the value differs, and marks the experiment changed
                // only outside loading.
                if (m_procedureStep != null && m_procedureStep.IsUniversalMode != value)
                {
                    m_procedureStep.IsUniversalMode = value;
                    if (!m_isLoading) { Experiment.Instance().IsExperimentFileChanged = true; }
                }
                if (m_PlateUnitVM != null)
                {
                    // Sets the mode on the panel before LoadValveLibrary, which uses it to pick
                    // the universal or perfusion library; syncModel runs after the valves are
                    // reloaded.
                    m_PlateUnitVM.IsUniversalMode = value;
                    LoadValveLibrary(m_PlateUnitVM);
                    if (m_procedureStep != null)
                    {
                        syncModel(m_procedureStep);
                    }
                }
                Notify("IsUniversalModeSelected");
                NotifyProtocolUpdate();
            }
        }

        /// <summary>
        /// The Experiment document this editor reads and writes.
        /// </summary>
        private XmlDocument ProtocolDocument
        {
            get
            {
                // The default branch covers RunProtocol, so any other value also reads and writes
                // the run protocol.
                switch (CurrentProtocol)
                {
                    case CurrentProtocol.LoadCellsProtocol: return Experiment.Instance().LoadCellProtocol;
                    case CurrentProtocol.PrimeProtocol: return Experiment.Instance().PrimeProtocol;
                    case CurrentProtocol.WashProtocol: return Experiment.Instance().WashProtocol;
                    default: return Experiment.Instance().RunProtocol;
                }
            }
            set
            {
                // Assigning replaces the experiment's reference for that protocol; SaveProtocol
                // does this with a new document on every save.
                switch (CurrentProtocol)
                {
                    case CurrentProtocol.LoadCellsProtocol: Experiment.Instance().LoadCellProtocol = value; break;
                    case CurrentProtocol.PrimeProtocol: Experiment.Instance().PrimeProtocol = value; break;
                    case CurrentProtocol.WashProtocol: Experiment.Instance().WashProtocol = value; break;
                    default: Experiment.Instance().RunProtocol = value; break;
                }
            }
        }
        #endregion

        #region Commands
        /// <summary>
        /// Each command is created on first use and then kept. All of their CanExecute methods
        /// return true, so availability rests on the checks inside the Execute methods and on the
        /// enable flags this class sets.
        /// </summary>
        public DelegateCommand CopyCommand
        {
            get { return m_copyCommand ?? (m_copyCommand = new DelegateCommand(ExecuteCopyCommand, CanExecuteCopyCommand)); }
        }
        public DelegateCommand CutCommand
        {
            get { return m_cutCommand ?? (m_cutCommand = new DelegateCommand(ExecuteCutCommand, CanExecuteCutCommand)); }
        }
        public DelegateCommand PasteCommand
        {
            get { return m_pasteCommand ?? (m_pasteCommand = new DelegateCommand(ExecutePasteCommand, CanExecutePasteCommand)); }
        }
        public DelegateCommand GroupCommand
        {
            get { return m_groupCommand ?? (m_groupCommand = new DelegateCommand(ExecuteGroupCommand, CanExecuteGroupCommand)); }
        }
        public DelegateCommand UngroupCommand
        {
            get { return m_ungroupCommand ?? (m_ungroupCommand = new DelegateCommand(ExecuteUngroupCommand, CanExecuteUngroupCommand)); }
        }
        public DelegateCommand InsertSequenceBeforeCommand
        {
            get { return m_insertSequenceBeforeCommand ?? (m_insertSequenceBeforeCommand = new DelegateCommand(ExecuteInsertSequenceBeforeCommand, CanExecuteInsertSequenceBeforeCommand)); }
        }
        public DelegateCommand AddStepCommand
        {
            get { return m_addStepCommand ?? (m_addStepCommand = new DelegateCommand(ExecuteAddProcedureStep, CanExecuteAddProcedureStepCommand)); }
        }
        public DelegateCommand DeleteStepCommand
        {
            get { return m_deleteStepCommand ?? (m_deleteStepCommand = new DelegateCommand(ExecuteDeleteProcedureStep, CanExecuteDeleteProcedureStep)); }
        }
        public DelegateCommand ImportCommand
        {
            get { return m_ImportCommand ?? (m_ImportCommand = new DelegateCommand(ExecuteImportCommand, CanExecuteImportCommand)); }
        }
        public DelegateCommand ExportCommand
        {
            get { return m_ExportCommand ?? (m_ExportCommand = new DelegateCommand(ExecuteExportCommand, CanExecuteExportCommand)); }
        }
        public DelegateCommand RepeatCntValueChangedCommand
        {
            get { return m_RepeatCntValueChangedCommand ?? (m_RepeatCntValueChangedCommand = new DelegateCommand(ExecuteRepeatCntValueChangedCommand, CanExecuteRepeatCntValueChangedCommand)); }
        }
        public DelegateCommand ResetCommand
        {
            get { return m_resetCommand ?? (m_resetCommand = new DelegateCommand(ExecuteResetCommand, CanExecuteResetCommand)); }
        }

        public bool CanExecuteExportCommand(object sender) { return true; }

        public void ExecuteCopyCommand(object sender)
        {
            if (m_selectedItems == null || !m_selectedItems.Any())
                return;
            // Copies are taken in list order, not selection order, so a paste keeps the steps'
            // relative order.
            m_copiedSteps = OrderedSelection().Select(CloneStep).ToList();
            // A selection made of every member of one group is remembered, so Paste rebuilds it as
            // a new group. Any other selection pastes as plain steps, because CloneStep copies no
            // group fields.
            m_isGroupCopied = IsOneWholeGroup(OrderedSelection());
            // Copying clears a pending cut, so the new copies can be pasted any number of times.
            m_isGroupCut = false;
            UpdatePasteEnabled();
        }
        public bool CanExecuteCopyCommand(object sender) { return true; }

        public void ExecuteCutCommand(object sender)
        {
            // Does nothing when deleting is disabled, so a cut never leaves copies without
            // removing the originals.
            if (m_selectedItems == null || !m_selectedItems.Any() || !IsDeleteEnabled)
                return;
            ExecuteCopyCommand(sender);
            // Only a cut whole group becomes single-use; ExecuteCopyCommand has just set the flag
            // back to false.
            m_isGroupCut = m_isGroupCopied;
            // Deletes the current selection, which is the same set of steps that was just copied.
            ExecuteDeleteProcedureStep(sender);
            UpdatePasteEnabled();
        }
        public bool CanExecuteCutCommand(object sender) { return true; }

        /// <summary>
        /// Inserts copies of the copied steps after the last selected step (or at the end). A
        /// whole copied group is pasted as a new group with the same repeat count.
        /// </summary>
        public void ExecutePasteCommand(object sender)
        {
            if (m_copiedSteps.Count == 0)
                return;
            // Clones again, so repeated pastes never insert the same step objects twice.
            List<ProcedureStep> steps = m_copiedSteps.Select(CloneStep).ToList();
            if (m_isGroupCopied)
            {
                // With Group1 and Group2 in use, the pasted group becomes Group3. Its first step
                // gets the repeat control and the count of the first copied step; the other steps
                // get 0.
                string groupName = GetGroupName();
                m_groupList.Add(groupName, new List<ProcedureStep>());
                for (int i = 0; i < steps.Count; i++)
                {
                    steps[i].IsGrouped = true;
                    steps[i].GroupName = groupName;
                    steps[i].IsRepeatControlVisible = (i == 0);
                    steps[i].RepeatCount = (i == 0) ? m_copiedSteps[0].RepeatCount : 0;
                    m_groupList[groupName].Add(steps[i]);
                }
            }
            // Inserts after the last selected step in list order, or appends when nothing is
            // selected.
            InsertSteps(steps, InsertIndexAfterSelection());
            // A cut group empties the copied steps after one paste.
            if (m_isGroupCut)
            {
                // A cut group is pasted once; a copied one as often as asked.
                m_copiedSteps.Clear();
                m_isGroupCut = false;
                UpdatePasteEnabled();
            }
        }
        public bool CanExecutePasteCommand(object sender) { return true; }

        /// <summary>
        /// Groups the selected ungrouped steps; the first of them carries the repeat control.
        /// </summary>
        public void ExecuteGroupCommand(object sender)
        {
            // Needs two or more selected steps, none of them already in a group, so groups are
            // never nested.
            List<ProcedureStep> selected = OrderedSelection();
            if (selected.Count < 2 || selected.Any(s => s.IsGrouped))
                return;
            string groupName = GetGroupName();
            m_groupList.Add(groupName, new List<ProcedureStep>());
            // The members are moved next to the first of them, in their order.
            int index = ProcedureSteps.IndexOf(selected[0]);
            // For example, with steps a b c d e and a, c, e selected: a stays at 0, c moves from 2
            // to 1, and e moves from 4 to 2. The list becomes a c e b d, and the first three form
            // the new group.
            foreach (ProcedureStep step in selected)
            {
                int oldIndex = ProcedureSteps.IndexOf(step);
                if (oldIndex != index)
                    ProcedureSteps.Move(oldIndex, oldIndex > index ? index : index - 1);
                // The next member goes directly after the one just placed.
                index = ProcedureSteps.IndexOf(step) + 1;
                AddItemToExistingGroup(step, groupName);
            }
            // The first member carries the repeat control, starting at a count of 1.
            selected[0].IsRepeatControlVisible = true;
            selected[0].RepeatCount = 1;
            // Every selected step is now grouped, so Group turns off and Ungroup turns on until
            // the selection changes.
            IsGroupEnabled = false;
            IsUnGroupEnabled = true;
            AfterStepsChanged();
        }
        public bool CanExecuteGroupCommand(object sender) { return true; }

        public void ExecuteUngroupCommand(object sender)
        {
            // Every group touched by the selection is dissolved whole, including members that are
            // not selected.
            List<string> groups = OrderedSelection().Where(s => s.IsGrouped).Select(s => s.GroupName).Distinct().ToList();
            foreach (string groupName in groups)
            {
                foreach (ProcedureStep step in ProcedureSteps.Where(s => s.GroupName == groupName).ToList())
                {
                    UngroupStep(step);
                }
                m_groupList.Remove(groupName);
            }
            IsUnGroupEnabled = false;
            // Grouping becomes possible again when more than one step is still selected.
            IsGroupEnabled = OrderedSelection().Count > 1;
            AfterStepsChanged();
        }
        public bool CanExecuteUngroupCommand(object sender) { return true; }

        /// <summary>
        /// Inserts the steps of a protocol XML file before the first selected step.
        /// </summary>
        public void ExecuteInsertSequenceBeforeCommand(object sender)
        {
            OpenFileDialog openFileDialog = new OpenFileDialog();
            openFileDialog.DefaultExt = ".xml";
            openFileDialog.Filter = "xml (*.xml)|*.xml";
            openFileDialog.Title = "Insert protocol XML File";
            // Always-on-top windows are disallowed while the file dialog is open and allowed again
            // once it closes.
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = false;
            // The dialog is owned by the client application's main window.
            bool? result = openFileDialog.ShowDialog(ClientApplication.ClientApplication.Instance().MainWindowRef as Window);
            ClientApplication.ClientApplication.Instance().AllowAlwaysOnTopWindows = true;
            if (result != true || !File.Exists(openFileDialog.FileName))
                return;

            XmlDocument xmlDoc = new XmlDocument();
            // With no resolver, loading doesn't fetch any external DTD or entity the file refers
            // to.
            xmlDoc.XmlResolver = null;
            xmlDoc.Load(openFileDialog.FileName);
            ProcedureStep first = OrderedSelection().FirstOrDefault();
            // With nothing selected, the file's steps go to the start of the list.
            int index = first == null ? 0 : ProcedureSteps.IndexOf(first);
            // ReadSteps registers the file's groups under names after the existing ones, so they
            // don't clash with groups already in the list.
            InsertSteps(ReadSteps(xmlDoc), index);
        }
        public bool CanExecuteInsertSequenceBeforeCommand(object sender) { return true; }

        /// <summary>
        /// Removes every step of the protocol, after the user agrees.
        /// </summary>
        public void ExecuteResetCommand(object sender)
        {
            // An empty list returns without asking.
            if (ProcedureSteps.Count == 0)
                return;
            if (ValvatroMessageBox.Show("This will remove all steps of the protocol. Would you like to proceed?", "VALVATRO2", Buttons.YesNo, Icons.Question) != ValvatroDialogResult.Yes)
                return;
            // ClearSteps also drops all groups, the selection and the per-step plate view models;
            // the copied steps are kept.
            ClearSteps();
            MakeAllPanelsDisable();
            StepsVisibility = Visibility.Collapsed;
            InsertStepsHeader = "Append Step";
            TotalDuration = string.Empty;
            CurrentTime = string.Empty;
            Experiment.Instance().IsExperimentFileChanged = true;
            NotifyProtocolUpdate();
        }
        public bool CanExecuteResetCommand(object sender) { return true; }
        #endregion

        #region Protocol document
        /// <summary>
        /// Replaces the steps with those of doc (root Protocol in namespace Valvatro, groups as
        /// TStepGroup steps with RepeatCount and StepList). An import (isInitialLoad false) is
        /// written back to the experiment's document at once.
        /// </summary>
        private void LoadProtocol(XmlDocument doc, bool isInitialLoad)
        {
            // The previous flag is restored rather than cleared, because Initialize calls this
            // while it is already loading.
            bool wasLoading = m_isLoading;
            m_isLoading = true;
            try
            {
                // Empties the list first, so a document without a root element leaves an empty
                // protocol.
                ClearSteps();
                if (doc != null && doc.DocumentElement != null)
                {
                    XmlAttribute name = doc.DocumentElement.Attributes["Name"];
                    // Only the initial load takes the name from the document; an import keeps the
                    // name currently shown.
                    if (isInitialLoad && name != null)
                        ProtocolName = name.Value;
                    foreach (ProcedureStep step in ReadSteps(doc))
                    {
                        AddStepViewModel(step);
                        ProcedureSteps.Add(step);
                    }
                }
                // Renumbers the steps 1, 2, and so on, because NewStep gives every step the number
                // 1.
                ResetSteps();
                bool hasSteps = ProcedureSteps.Count > 0;
                StepsVisibility = hasSteps ? Visibility.Visible : Visibility.Collapsed;
                InsertStepsHeader = hasSteps ? "Insert Step" : "Append Step";
                // No step is selected after a load, so copying is off and the step panels are
                // hidden.
                IsCopyEnabled = false;
                MakeAllPanelsDisable();
                if (hasSteps)
                    SetTotalDurationToDurationControl();
                else
                {
                    TotalDuration = string.Empty;
                    CurrentTime = string.Empty;
                }
            }
            finally
            {
                m_isLoading = wasLoading;
            }
            // Runs after the finally block, when the loading flag is back to its earlier value.
            if (!isInitialLoad)
            {
                NotifyProtocolUpdate();
            }
        }

        /// <summary>
        /// The steps of a protocol document, groups registered in GroupList.
        /// </summary>
        private List<ProcedureStep> ReadSteps(XmlDocument doc)
        {
            List<ProcedureStep> steps = new List<ProcedureStep>();
            XmlNamespaceManager manager = GetNamespaceManager(doc);
            // Reads only the top-level Step elements under the Protocol root; a group's children
            // come from its StepList.
            foreach (XmlNode stepNode in doc.SelectNodes("on:Protocol/on:Step", manager))
            {
                if (StepTypeName(stepNode) == StepType.TStepGroup.ToString())
                {
                    XmlNode repeatNode = stepNode.SelectSingleNode("on:RepeatCount", manager);
                    int repeatCount;
                    // A missing or non-numeric RepeatCount counts as 1.
                    if (repeatNode == null || !int.TryParse(repeatNode.InnerText, out repeatCount))
                        repeatCount = 1;
                    // For example, a TStepGroup with RepeatCount 3 and two children gives two
                    // steps in a new group such as Group1. The first step gets the repeat control
                    // and count 3; the second gets 0.
                    string groupName = GetGroupName();
                    List<ProcedureStep> group = new List<ProcedureStep>();
                    m_groupList.Add(groupName, group);
                    foreach (XmlNode childNode in stepNode.SelectNodes("on:StepList/on:Step", manager))
                    {
                        ProcedureStep step = NewStep(childNode, manager);
                        step.IsGrouped = true;
                        step.GroupName = groupName;
                        step.IsRepeatControlVisible = group.Count == 0;
                        step.RepeatCount = group.Count == 0 ? repeatCount : 0;
                        group.Add(step);
                        steps.Add(step);
                    }
                }
                else
                {
                    steps.Add(NewStep(stepNode, manager));
                }
            }
            return steps;
        }

        private ProcedureStep NewStep(XmlNode stepNode, XmlNamespaceManager manager)
        {
            // Step number 1 is a placeholder until ResetSteps numbers the list. LoadDefaultValues
            // fills the other values from the element, and the action text is then built from
            // them.
            ProcedureStep step = new ProcedureStep { Step = "1", Action = string.Empty, IsRepeatEnabled = true };
            LoadDefaultValues(step, stepNode, manager);
            step.Action = GetAction(step);
            return step;
        }

        private static string StepTypeName(XmlNode stepNode)
        {
            // Looks up the attribute by its qualified name xsi:type, then by a plain type
            // attribute. If neither exists it returns an empty string, which matches no StepType
            // name.
            XmlAttribute type = stepNode.Attributes["xsi:type"] ?? stepNode.Attributes["type"];
            return type != null ? type.Value : string.Empty;
        }

        private static XmlNamespaceManager GetNamespaceManager(XmlDocument doc)
        {
            // XPath needs a prefix even for a document's default namespace, so on stands for
            // Valvatro in every query here; xsi is added for the type attribute.
            XmlNamespaceManager manager = new XmlNamespaceManager(doc.NameTable);
            manager.AddNamespace("on", VALVATRO_NS);
            manager.AddNamespace("xsi", XSI_NS);
            return manager;
        }

        /// <summary>
        /// Marks the valve of a ValveSetConfig/ValveConfig entry active, with its pressure line.
        /// </summary>
        private void ActivateValves(XmlNode valveConfig, XmlNode index, ProcedureStep step)
        {
            int valveIndex;
            // The Index text must parse and be a defined WellGroup value; otherwise the entry is
            // ignored.
            if (index == null || !int.TryParse(index.InnerText, out valveIndex) || !Enum.IsDefined(typeof(WellGroup), valveIndex))
                return;
            ValveConfig valve = step.getValve((WellGroup)valveIndex);
            valve.IsvalActive = true;
            XmlNode secondaryPressure = valveConfig.SelectSingleNode("on:SecondaryPressure", GetNamespaceManager(valveConfig.OwnerDocument));
            // Only the text true, in any letter case, puts the valve on the Y line; a missing or
            // different value leaves it on X.
            valve.IsSecondaryPressure = secondaryPressure != null && string.Equals(secondaryPressure.InnerText, "true", StringComparison.InvariantCultureIgnoreCase);
        }

        /// <summary>
        /// Writes the step's type and settings into element, in the element's namespace, the way
        /// LoadDefaultValues and the device read them (durations in seconds).
        /// </summary>
        private void AppendStepAttributes(ProcedureStep step, XmlDocument xmlDoc, XmlElement element)
        {
            string ns = element.NamespaceURI;
            // Creates a child in the step element's namespace; null text leaves an empty container
            // such as PressureConfig or ValveSetConfig.
            Func<XmlNode, string, string, XmlNode> add = (parent, name, text) =>
            {
                XmlNode node = parent.AppendChild(xmlDoc.CreateElement(name, ns));
                if (text != null) node.InnerText = text;
                return node;
            };
            element.SetAttribute("xsi:type", step.TypeOfStep.ToString());

            if (step.TypeOfStep == StepType.TPerfusionStep || step.TypeOfStep == StepType.TLoadCellsStep || step.TypeOfStep == StepType.TPauseStep)
            {
                // Parses the duration text as a TimeSpan and stores it as total seconds, so
                // 01:30:00 is written as 5400; an empty duration is written as 0.
                double seconds = string.IsNullOrEmpty(step.Duration) ? 0 : TimeSpan.Parse(step.Duration).TotalSeconds;
                add(element, "Duration", seconds.ToString(CultureInfo.InvariantCulture));
            }
            if (step.TypeOfStep == StepType.TPerfusionStep || step.TypeOfStep == StepType.TLoadCellsStep)
            {
                XmlNode pressureConfig = add(element, "PressureConfig", null);
                add(pressureConfig, "PressureX", step.PressureX.ToString(CultureInfo.InvariantCulture));
                add(pressureConfig, "PressureY", step.PressureY.ToString(CultureInfo.InvariantCulture));
                // UniversalMode and the other flags here are written in lower case, as true or
                // false.
                add(element, "UniversalMode", step.IsUniversalMode.ToString().ToLower());
                XmlNode valveSet = add(element, "ValveSetConfig", null);
                foreach (WellGroup wg in Enum.GetValues(typeof(WellGroup)))
                {
                    ValveConfig valve = step.getValve(wg);
                    // Lists only open valves, each with its index and pressure line; closed valves
                    // are not written.
                    if (valve.IsvalActive)
                    {
                        XmlNode valveConfig = add(valveSet, "ValveConfig", null);
                        add(valveConfig, "Index", ((int)wg).ToString());
                        add(valveConfig, "SecondaryPressure", valve.IsSecondaryPressure.ToString().ToLower());
                    }
                }
            }
            if (step.TypeOfStep == StepType.TTemperatureSetStep)
            {
                XmlNode temperatureConfig = add(element, "TemperatureConfig", null);
                add(temperatureConfig, "OffOrOn", step.IstemperatureOn.ToString().ToLower());
                add(temperatureConfig, "Temperature", step.Temperature.ToString(CultureInfo.InvariantCulture));
            }
            if (step.TypeOfStep == StepType.TGasFlowSetStep)
            {
                XmlNode gasFlowConfig = add(element, "GasFlowConfig", null);
                add(gasFlowConfig, "OffOrOn", step.IsGasFlowOn.ToString().ToLower());
                // Empty gas settings are written as source A and slow flow.
                add(gasFlowConfig, "AOrB", string.IsNullOrEmpty(step.GasSource) ? "A" : step.GasSource);
                add(gasFlowConfig, "SlowOrFast", string.IsNullOrEmpty(step.GasFlow) ? "Slow" : step.GasFlow);
            }
            if (step.TypeOfStep == StepType.TPauseStep)
            {
                // Written with bool.ToString, so the text is True or False.
                add(element, "KeepFlow", step.IsKeepFlowOn.ToString());
            }
            // A Comment element is written only when there is comment text.
            if (!string.IsNullOrEmpty(step.Comments))
            {
                add(element, "Comment", step.Comments);
            }
        }

        /// <summary>
        /// Writes the steps into the experiment's document for CurrentProtocol, in the layout of
        /// ExecuteExportCommand but in the Valvatro namespace, as the device reads it.
        /// </summary>
        public void SaveProtocol()
        {
            XmlDocument xmlDoc = new XmlDocument();
            // Every save builds a fresh document instead of editing the old one.
            xmlDoc.LoadXml(string.Format("<Protocol xmlns=\"{0}\" xmlns:xsi=\"{1}\" xsi:schemaLocation=\"Valvatro file:X800Protocol.xsd\" />", VALVATRO_NS, XSI_NS));
            XmlElement root = xmlDoc.DocumentElement;
            // Without a protocol name, the enum name is used, for example WashProtocol.
            root.SetAttribute("Name", string.IsNullOrEmpty(ProtocolName) ? CurrentProtocol.ToString() : ProtocolName);
            root.SetAttribute("Version", "1.0");
            // Holds the StepList of the group element being filled; any ungrouped step sets it
            // back to null.
            XmlNode stepList = null;
            foreach (ProcedureStep step in ProcedureSteps)
            {
                XmlNode parent = root;
                if (step.IsGrouped)
                {
                    // A new group element starts at the member that carries the repeat control, or
                    // at a grouped step that follows an ungrouped one. For example, s1, g1a
                    // (holder, count 3), g1b, s2 gives a Step, then a TStepGroup with RepeatCount
                    // 3 whose StepList holds g1a and g1b, then a Step.
                    if (step.IsRepeatControlVisible || stepList == null)
                    {
                        XmlElement group = (XmlElement)root.AppendChild(xmlDoc.CreateElement("Step", VALVATRO_NS));
                        group.SetAttribute("xsi:type", StepType.TStepGroup.ToString());
                        group.AppendChild(xmlDoc.CreateElement("RepeatCount", VALVATRO_NS)).InnerText = GroupRepeatCount(step.GroupName).ToString();
                        stepList = group.AppendChild(xmlDoc.CreateElement("StepList", VALVATRO_NS));
                    }
                    parent = stepList;
                }
                else
                {
                    stepList = null;
                }
                XmlElement stepElement = (XmlElement)parent.AppendChild(xmlDoc.CreateElement("Step", VALVATRO_NS));
                AppendStepAttributes(step, xmlDoc, stepElement);
            }
            // Swaps the experiment's reference, so anything still holding the old XmlDocument
            // keeps the old steps.
            ProtocolDocument = xmlDoc;
        }

        private int GroupRepeatCount(string groupName)
        {
            // The count lives on the member with the repeat control; a group without one is saved
            // with a count of 1.
            ProcedureStep holder = ProcedureSteps.FirstOrDefault(s => s.GroupName == groupName && s.IsRepeatControlVisible);
            return holder != null ? holder.RepeatCount : 1;
        }
        #endregion

        #region Groups and steps
        /// <summary>
        /// A group key not yet in GroupList: Group1, Group2, ...
        /// </summary>
        public string GetGroupName()
        {
            int n = 1;
            // Returns the lowest free number: with Group1 and Group3 in use, the answer is Group2.
            while (m_groupList.ContainsKey("Group" + n))
                n++;
            return "Group" + n;
        }

        private void AddItemToExistingGroup(ProcedureStep step, string groupName)
        {
            step.IsGrouped = true;
            step.GroupName = groupName;
            // A joining member never carries the repeat control; callers that need a holder set
            // one afterwards.
            step.IsRepeatControlVisible = false;
            step.RepeatCount = 0;
            List<ProcedureStep> group;
            // An unknown group name creates a new entry in GroupList.
            if (!m_groupList.TryGetValue(groupName, out group))
            {
                group = new List<ProcedureStep>();
                m_groupList.Add(groupName, group);
            }
            group.Add(step);
        }

        /// <summary>
        /// Hands the repeat control of step's group, with its count, to the next member.
        /// </summary>
        public void SetRepeatControlToNextStep(ProcedureStep step)
        {
            // Takes the first other step of the group in list order, which may come before step.
            // The flag of step itself is left unchanged.
            ProcedureStep next = ProcedureSteps.FirstOrDefault(s => s != step && s.IsGrouped && s.GroupName == step.GroupName);
            if (next != null)
            {
                next.IsRepeatControlVisible = true;
                // The count moves along with the control; with no other member, nothing changes.
                next.RepeatCount = step.RepeatCount;
            }
        }

        /// <summary>
        /// A group left with one step is no group: that step is ungrouped and the group dropped.
        /// </summary>
        public void CheckAndRemoveLastItemFromGroup(string groupName)
        {
            if (string.IsNullOrEmpty(groupName))
                return;
            List<ProcedureStep> members = ProcedureSteps.Where(s => s.IsGrouped && s.GroupName == groupName).ToList();
            // With zero or one members left, the remaining step is ungrouped and the group's key
            // is removed.
            if (members.Count <= 1)
            {
                foreach (ProcedureStep step in members)
                {
                    UngroupStep(step);
                }
                m_groupList.Remove(groupName);
            }
        }

        /// <summary>
        /// Puts the repeat control, with the group's count, on the group's first step in list
        /// order.
        /// </summary>
        public void ResetRepeatControlOfGroup(string groupName)
        {
            List<ProcedureStep> members = ProcedureSteps.Where(s => s.IsGrouped && s.GroupName == groupName).ToList();
            if (members.Count == 0)
                return;
            // Non-holders carry 0, so the maximum is the holder's count; counts 0, 4, 0 give the
            // first member 4.
            int repeatCount = members.Max(s => s.RepeatCount);
            for (int i = 0; i < members.Count; i++)
            {
                members[i].IsRepeatControlVisible = (i == 0);
                members[i].RepeatCount = (i == 0) ? repeatCount : 0;
            }
            UpdateGroupFirstLastProcedureStep();
        }

        /// <summary>
        /// Numbers the steps 1, 2, ... in list order.
        /// </summary>
        public void ResetSteps()
        {
            for (int i = 0; i < ProcedureSteps.Count; i++)
            {
                // Numbers are stored as text.
                ProcedureSteps[i].Step = (i + 1).ToString();
            }
            UpdateGroupFirstLastProcedureStep();
        }

        /// <summary>
        /// Marks where each group's run of steps starts and ends. In the list a, g1, g1, b, the
        /// first g1 step is first in its group and the second is last; ungrouped steps are neither.
        /// </summary>
        private void UpdateGroupFirstLastProcedureStep()
        {
            if (m_procedureSteps == null)
                return;
            for (int i = 0; i < m_procedureSteps.Count; i++)
            {
                ProcedureStep step = m_procedureSteps[i];
                bool sameAsPrevious = i > 0 && m_procedureSteps[i - 1].IsGrouped && m_procedureSteps[i - 1].GroupName == step.GroupName;
                bool sameAsNext = i < m_procedureSteps.Count - 1 && m_procedureSteps[i + 1].IsGrouped && m_procedureSteps[i + 1].GroupName == step.GroupName;
                step.IsFirstInGroup = step.IsGrouped && !sameAsPrevious;
                step.IsLastInGroup = step.IsGrouped && !sameAsNext;
            }
        }

        private void ProcedureSteps_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Subscribes added steps and unsubscribes removed ones, so only listed steps report
            // repeat-count edits.
            if (e.OldItems != null)
            {
                foreach (ProcedureStep step in e.OldItems)
                    step.PropertyChanged -= ProcedureStep_PropertyChanged;
            }
            if (e.NewItems != null)
            {
                foreach (ProcedureStep step in e.NewItems)
                    step.PropertyChanged += ProcedureStep_PropertyChanged;
            }
            UpdateGroupFirstLastProcedureStep();
            // A moved, added or removed step changes the protocol.
            NotifyProtocolUpdate();
        }

        /// <summary>
        /// The repeat count is edited on the step itself (the repeat control of its row).
        /// </summary>
        private void ProcedureStep_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // A repeat-count edit made outside loading runs RepeatCntValueChangedCommand, with the
            // step as its parameter.
            if (e.PropertyName == "RepeatCount" && !m_isLoading)
            {
                RepeatCntValueChangedCommand.Execute(sender);
            }
        }

        private void UngroupStep(ProcedureStep step)
        {
            // Clears every group field on the step; removing it from GroupList is left to the
            // caller.
            step.IsGrouped = false;
            step.GroupName = string.Empty;
            step.IsRepeatControlVisible = false;
            step.RepeatCount = 0;
        }

        private void ClearSteps()
        {
            foreach (PlateUnitViewModel vm in m_plateUnitViewModelList)
            {
                vm.Close();
            }
            m_plateUnitViewModelList.Clear();
            m_groupList.Clear();
            m_selectedItems = new List<ProcedureStep>();
            m_procedureStep = null;
            // Unsubscribes the steps directly, because the reset event that Clear raises carries
            // no old items for the collection handler.
            foreach (ProcedureStep step in ProcedureSteps)
            {
                step.PropertyChanged -= ProcedureStep_PropertyChanged;
            }
            ProcedureSteps.Clear();
        }

        private void AddStepViewModel(ProcedureStep step)
        {
            // Only perfusion and load-cells steps get a plate view model, linked by StepKey, so
            // positions in that list don't match step positions.
            if (step.TypeOfStep == StepType.TPerfusionStep || step.TypeOfStep == StepType.TLoadCellsStep)
            {
                PlateUnitViewModel plateUnitVM = createNewPlateUnitVM();
                plateUnitVM.StepKey = step.StepKey;
                plateUnitVM.Load();
                m_plateUnitViewModelList.Add(plateUnitVM);
            }
        }

        private void InsertSteps(List<ProcedureStep> steps, int index)
        {
            if (steps.Count == 0)
                return;
            // A step pasted after a grouped step joins that group, as an added step does.
            ProcedureStep previous = index > 0 && index <= ProcedureSteps.Count ? ProcedureSteps[index - 1] : null;
            foreach (ProcedureStep step in steps)
            {
                // A step joins a group only when it lands between two members of that group;
                // inserting right after a group's last step leaves it ungrouped. The index moves
                // forward with each insert, so every step of a batch is compared against the same
                // neighbours.
                if (!step.IsGrouped && previous != null && previous.IsGrouped && index < ProcedureSteps.Count
                    && ProcedureSteps[index].IsGrouped && ProcedureSteps[index].GroupName == previous.GroupName)
                {
                    AddItemToExistingGroup(step, previous.GroupName);
                }
                AddStepViewModel(step);
                ProcedureSteps.Insert(index++, step);
            }
            StepsVisibility = Visibility.Visible;
            InsertStepsHeader = "Insert Step";
            AfterStepsChanged();
        }

        private void AfterStepsChanged()
        {
            // Shared end of every structural edit: renumber the steps, recompute the total
            // duration, mark the experiment changed and notify.
            ResetSteps();
            SetTotalDurationToDurationControl();
            Experiment.Instance().IsExperimentFileChanged = true;
            NotifyProtocolUpdate();
        }

        private List<ProcedureStep> OrderedSelection()
        {
            if (m_selectedItems == null)
                return new List<ProcedureStep>();
            // Drops selected steps that are no longer in the list, such as deleted ones, and sorts
            // the rest by their position.
            return m_selectedItems.Where(s => ProcedureSteps.Contains(s)).OrderBy(s => ProcedureSteps.IndexOf(s)).ToList();
        }

        private int InsertIndexAfterSelection()
        {
            ProcedureStep last = OrderedSelection().LastOrDefault();
            // With nothing selected, the index is the end of the list.
            return last == null ? ProcedureSteps.Count : ProcedureSteps.IndexOf(last) + 1;
        }

        private bool IsOneWholeGroup(List<ProcedureStep> steps)
        {
            if (steps.Count == 0 || steps.Any(s => !s.IsGrouped) || steps.Select(s => s.GroupName).Distinct().Count() != 1)
                return false;
            // For example, a group of three with all three selected is whole; two of them selected
            // is not.
            return ProcedureSteps.Count(s => s.IsGrouped && s.GroupName == steps[0].GroupName) == steps.Count;
        }

        private static ProcedureStep CloneStep(ProcedureStep source)
        {
            // The group fields and StepKey are not copied, so a clone is an ungrouped step;
            // IsRepeatEnabled is always set to true.
            ProcedureStep step = new ProcedureStep
            {
                Step = source.Step,
                Type = source.Type,
                TypeOfStep = source.TypeOfStep,
                Action = source.Action,
                Comments = source.Comments,
                Duration = source.Duration,
                IsGasFlowOn = source.IsGasFlowOn,
                GasSource = source.GasSource,
                GasFlow = source.GasFlow,
                IstemperatureOn = source.IstemperatureOn,
                Temperature = source.Temperature,
                IsKeepFlowOn = source.IsKeepFlowOn,
                PressureX = source.PressureX,
                PressureY = source.PressureY,
                IsUniversalMode = source.IsUniversalMode,
                RepeatCount = source.RepeatCount,
                IsRepeatEnabled = true
            };
            // Copies each well group's open state and pressure line into the clone's own valves.
            foreach (WellGroup wg in Enum.GetValues(typeof(WellGroup)))
            {
                step.getValve(wg).IsvalActive = source.getValve(wg).IsvalActive;
                step.getValve(wg).IsSecondaryPressure = source.getValve(wg).IsSecondaryPressure;
            }
            return step;
        }
        #endregion

        #region Panels
        /// <summary>
        /// Shows the panels of the first selected step with its values.
        /// </summary>
        public void UpdatePanels(IEnumerable<ProcedureStep> steps)
        {
            // A null selection counts as empty, which hides the panels.
            m_selectedItems = steps == null ? new List<ProcedureStep>() : steps.ToList();
            // The first step in the order the caller gives drives the panels, which may not be the
            // first in list order.
            ProcedureStep first = m_selectedItems.FirstOrDefault();
            if (first == null)
            {
                MakeAllPanelsDisable();
                return;
            }
            bool wasLoading = m_isLoading;
            // Loading is raised so that pushing the step's values into the panel doesn't mark the
            // experiment changed.
            m_isLoading = true;
            try
            {
                ResetAction(first);
                SetValueToDurationControl(string.IsNullOrEmpty(first.Duration) ? "00:00:00:00" : first.Duration);
                // All panels are shown first, and ControlVisibility then hides the ones the step
                // type doesn't use; in the reverse order every panel would stay visible.
                MakeAllPanelsVisible();
                ControlVisibility(first);
                // The shared plate panel follows only perfusion and load-cells steps: it takes the
                // mode, reloads the library, sets both pressures, then calls syncModel.
                if (m_PlateUnitVM != null && (first.TypeOfStep == StepType.TPerfusionStep || first.TypeOfStep == StepType.TLoadCellsStep))
                {
                    m_PlateUnitVM.IsUniversalMode = first.IsUniversalMode;
                    LoadValveLibrary(m_PlateUnitVM);
                    m_PlateUnitVM.PressureXControlValue = first.PressureX;
                    m_PlateUnitVM.PressureYControlValue = first.PressureY;
                    syncModel(first);
                }
                IsDeleteEnabled = DisableControlsOnRunSequence;
                IsCopyEnabled = true;
                // Group needs several selected steps with none of them grouped; Ungroup needs at
                // least one grouped step. Both, like Delete, also need editing to be allowed.
                IsGroupEnabled = DisableControlsOnRunSequence && m_selectedItems.Count() > 1 && !m_selectedItems.Any(s => s.IsGrouped);
                IsUnGroupEnabled = DisableControlsOnRunSequence && m_selectedItems.Any(s => s.IsGrouped);
                UpdatePasteEnabled();
                // ResetAction wrote these properties' backing fields directly, so bindings learn
                // of the new values only from these notifications.
                foreach (string property in new[] { "Comments", "IsKeepFlowChecked", "IsGasFlowSelected", "IsGasSourceSelected", "IsGasFlowRateSelected",
                    "IsTemperatureSelected", "TempNumericControlValue", "DurationLabel", "IsUniversalModeSelected" })
                {
                    Notify(property);
                }
            }
            finally
            {
                m_isLoading = wasLoading;
            }
        }

        /// <summary>
        /// Takes the panel values from step (without marking the experiment changed) and
        /// refreshes its action text.
        /// </summary>
        public void ResetAction(ProcedureStep step)
        {
            if (step == null)
                return;
            m_procedureStep = step;
            // Sets backing fields rather than properties, so no setter runs and nothing marks the
            // experiment changed.
            m_comments = step.Comments;
            m_isKeepFlowChecked = step.IsKeepFlowOn;
            m_isGasFlowSelected = step.IsGasFlowOn;
            // Source B and flow Fast set their switches to selected; any other value reads as A
            // and slow.
            m_isGasSourceSelected = step.GasSource == "B";
            m_isGasFlowRateSelected = step.GasFlow == "Fast";
            m_IsTemperatureSelected = step.IstemperatureOn;
            m_tempNumericControlValue = step.Temperature;
            // The selected step's action text is rebuilt from its current values.
            step.Action = GetAction(step);
        }

        /// <summary>
        /// The valve or pressure line of valveNo changed: the selected step's action is rebuilt.
        /// </summary>
        private void ResetActionFieldsForPressure(string valveNo)
        {
            if (m_procedureStep != null)
            {
                m_procedureStep.Action = GetAction(m_procedureStep);
            }
        }

        /// <summary>
        /// The action column: open valves per pressure line, the temperature, the gas or keep flow.
        /// </summary>
        private static string GetAction(ProcedureStep step)
        {
            switch (step.TypeOfStep)
            {
                case StepType.TPerfusionStep:
                case StepType.TLoadCellsStep:
                    // Splits open valves by pressure line, so valves 1 and 2 on X with 5 on Y give
                    // "X: 1,2  Y: 5".
                    List<string> x = new List<string>();
                    List<string> y = new List<string>();
                    foreach (WellGroup wg in Enum.GetValues(typeof(WellGroup)))
                    {
                        ValveConfig valve = step.getValve(wg);
                        if (valve.IsvalActive)
                            (valve.IsSecondaryPressure ? y : x).Add(((int)wg).ToString());
                    }
                    return string.Format("X: {0}  Y: {1}", string.Join(",", x), string.Join(",", y));
                case StepType.TTemperatureSetStep:
                    // A temperature of 37 shows as 37.0 C.
                    return step.IstemperatureOn ? step.Temperature.ToString("0.0") + " C" : "Off";
                case StepType.TGasFlowSetStep:
                    return step.IsGasFlowOn ? step.GasSource + ", " + step.GasFlow : "Off";
                case StepType.TPauseStep:
                    // A pause without keep flow has no action text.
                    return step.IsKeepFlowOn ? "Keep flow" : string.Empty;
                default:
                    return string.Empty;
            }
        }

        private void ControlVisibility(ProcedureStep step)
        {
            bool perfusion = step.TypeOfStep == StepType.TPerfusionStep || step.TypeOfStep == StepType.TLoadCellsStep;
            // Duration is shown for perfusion, load-cells and pause steps; pressure only for
            // perfusion and load cells; the flow control panel follows the gas flow panel.
            DurationVisibility = (perfusion || step.TypeOfStep == StepType.TPauseStep) ? Visibility.Visible : Visibility.Collapsed;
            PressureVisibility = perfusion ? Visibility.Visible : Visibility.Collapsed;
            IncubatorVisibility = step.TypeOfStep == StepType.TTemperatureSetStep ? Visibility.Visible : Visibility.Collapsed;
            GasFlowVisibility = step.TypeOfStep == StepType.TGasFlowSetStep ? Visibility.Visible : Visibility.Collapsed;
            FlowControlVisibility = GasFlowVisibility;
            KeepFlowVisibility = step.TypeOfStep == StepType.TPauseStep ? Visibility.Visible : Visibility.Collapsed;
            CommentsVisibility = Visibility.Visible;
        }

        private void MakeAllPanelsVisible()
        {
            StepsVisibility = Visibility.Visible;
            EditorFrameHeaderVisibility = Visibility.Visible;
            InsertStepsHeader = "Insert Step";
            DurationVisibility = Visibility.Visible;
            PressureVisibility = Visibility.Visible;
            IncubatorVisibility = Visibility.Visible;
            GasFlowVisibility = Visibility.Visible;
            FlowControlVisibility = Visibility.Visible;
            KeepFlowVisibility = Visibility.Visible;
            CommentsVisibility = Visibility.Visible;
        }

        /// <summary>
        /// No step selected: the step panels are hidden and the selection commands disabled.
        /// </summary>
        public void MakeAllPanelsDisable()
        {
            // Also forgets the selection, so the commands and panel handlers see no selected step;
            // the step list itself stays visible.
            m_selectedItems = new List<ProcedureStep>();
            m_procedureStep = null;
            EditorFrameHeaderVisibility = Visibility.Collapsed;
            DurationVisibility = Visibility.Collapsed;
            PressureVisibility = Visibility.Collapsed;
            IncubatorVisibility = Visibility.Collapsed;
            GasFlowVisibility = Visibility.Collapsed;
            FlowControlVisibility = Visibility.Collapsed;
            KeepFlowVisibility = Visibility.Collapsed;
            CommentsVisibility = Visibility.Collapsed;
            IsDeleteEnabled = false;
            IsCopyEnabled = false;
            IsGroupEnabled = false;
            IsUnGroupEnabled = false;
        }

        private void UpdatePasteEnabled()
        {
            // Paste needs at least one copied step and editing to be allowed.
            IsPasteEnabled = m_copiedSteps.Count > 0 && DisableControlsOnRunSequence;
        }
        #endregion

        #region Valves
        /// <summary>
        /// The plate definition's well-group library for the access mode (universal or perfusion).
        /// </summary>
        private XmlNode GetValveLibrary(bool universalMode)
        {
            XmlDocument doc = Experiment.Instance().PlateDefinitionDoc;
            if (doc == null)
                return null;
            XmlNamespaceManager ns = GetNamespaceManager(doc);
            // Returns null when there is no plate definition or no Manifold under its root;
            // LoadValveLibrary passes that null on to LoadValves.
            XmlNode manifold = doc.SelectSingleNode("on:PlateDefinition/on:Manifold", ns);
            if (manifold == null)
                return null;
            return manifold.SelectSingleNode(universalMode ? "on:UniversalPressureWellGroups" : "on:PerfusionPressureWellGroups", ns);
        }

        private void LoadValveLibrary(PlateUnitViewModel plateUnitVM)
        {
            if (plateUnitVM != null)
            {
                // The library chosen depends on the panel's own access mode.
                plateUnitVM.LoadValves(GetValveLibrary(plateUnitVM.IsUniversalMode));
            }
        }

        /// <summary>
        /// The valves bonded with valveNo (itself excluded) in the current library.
        /// </summary>
        private List<int> GetBondedValves(string valveNo)
        {
            List<int> valves = new List<int>();
            // Uses the plate panel's mode; without a panel, the perfusion library is read.
            XmlNode library = GetValveLibrary(IsUniversalModeSelected);
            if (library == null)
                return valves;
            XmlNamespaceManager ns = GetNamespaceManager(library.OwnerDocument);
            // Takes the first BondedValves element that lists valveNo and returns its other
            // valves; for a set listing 3 and 4, asking for 3 gives 4. Entries outside the
            // WellGroup range are dropped.
            XmlNode bonded = library.SelectSingleNode(string.Format("on:BondedValves[on:Valve='{0}']", valveNo), ns);
            if (bonded != null)
            {
                foreach (XmlNode valve in bonded.SelectNodes("on:Valve", ns))
                {
                    int index;
                    if (valve.InnerText != valveNo && int.TryParse(valve.InnerText, out index) && Enum.IsDefined(typeof(WellGroup), index))
                        valves.Add(index);
                }
            }
            return valves;
        }

        private bool CheckValveIsBondedValve(string valveNo)
        {
            return GetBondedValves(valveNo).Count > 0;
        }

        /// <summary>
        /// Bonded valves share one pressure line: the partners of valveNo follow its direction.
        /// </summary>
        private void ActivateBondedXYDirectedValues(string valveNo, bool isY)
        {
            if (m_procedureStep == null)
                return;
            // Sets only the partners' line; the line of valveNo itself is left to the caller.
            foreach (int index in GetBondedValves(valveNo))
            {
                m_procedureStep.getValve((WellGroup)index).IsSecondaryPressure = isY;
                ResetActionFieldsForPressure(index.ToString());
            }
        }

        void m_PlateUnitVM_OnWellGroupValveChanged(WellGroup wellGroup, bool isOpen)
        {
            // Returns when nothing is selected or the valve already has that state, so a repeated
            // event changes nothing.
            if (m_procedureStep == null || m_procedureStep.getValve(wellGroup).IsvalActive == isOpen)
                return;
            m_procedureStep.getValve(wellGroup).IsvalActive = isOpen;
            // Bonded valves open and close together.
            foreach (int index in GetBondedValves(((int)wellGroup).ToString()))
            {
                // Partners are set to the same state without checking their previous one.
                m_procedureStep.getValve((WellGroup)index).IsvalActive = isOpen;
            }
            ResetActionFieldsForPressure(((int)wellGroup).ToString());
            syncModel(m_procedureStep);
            // Only edits made outside loading mark the experiment changed.
            if (!m_isLoading)
                Experiment.Instance().IsExperimentFileChanged = true;
            NotifyProtocolUpdate();
        }

        void m_PlateUnitVM_OnPressureValueChanged(Pressure pressure, double value)
        {
            if (m_procedureStep == null)
                return;
            // Any pressure other than X is stored as PressureY.
            if (pressure == Pressure.X)
                m_procedureStep.PressureX = value;
            else
                m_procedureStep.PressureY = value;
            if (!m_isLoading)
                Experiment.Instance().IsExperimentFileChanged = true;
            NotifyProtocolUpdate();
        }

        /// <summary>
        /// Perfusion off: every valve of the selected step is closed.
        /// </summary>
        public void CloseAllValves()
        {
            if (m_procedureStep == null)
                return;
            foreach (WellGroup wg in Enum.GetValues(typeof(WellGroup)))
            {
                // Closes every well group, whatever the access mode.
                m_procedureStep.getValve(wg).IsvalActive = false;
            }
            ResetActionFieldsForPressure(string.Empty);
            syncModel(m_procedureStep);
            if (!m_isLoading)
                Experiment.Instance().IsExperimentFileChanged = true;
            NotifyProtocolUpdate();
        }
        #endregion

        #region INotifyPropertyChanged
        public event PropertyChangedEventHandler PropertyChanged;

        private void Notify(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion
    }
}
