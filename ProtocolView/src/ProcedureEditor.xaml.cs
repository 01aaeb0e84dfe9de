/*
 * Code-behind for a WPF editor that lists the ProcedureStep items of a loaded protocol in
 * lvProcedureStepGrid and binds the whole control to a ProcedureEditorViewModel. Selection changes
 * are passed to the view model so it can update its panels. Mouse handlers on the list share the
 * drag fields: the press records a start point and a pending item, the move starts a drag past the
 * system threshold, and the drop reorders steps and moves them into or out of groups and repeat
 * controls. Key filters keep the time and temperature up/down boxes numeric. The constructor
 * subscribes to application, view-model and list events, and the application's closing-experiment
 * event detaches most of them and drops the references.
 */
namespace ProtocolView
{
    #region Namespace Inclusions

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using ApplicationModel;
    using ClientApplication;
    using CommonUIControl;
    using DeviceManagerInterface;
    using NavigatorInterface;
    using ProtocolViewModel;
    using System.Collections.Specialized;
    using System.Windows.Documents;

    #endregion

    /// <summary>
    /// Interaction logic for ProcedureEditor.xaml
    /// </summary>
    public partial class ProcedureEditor : UserControl, IWindowControl
    {
        /// <summary>
        /// Created in the constructor and set as DataContext; set to null when the experiment
        /// closes, and only the perfusion-off and well-group handlers check it for null before use.
        /// </summary>
        public ProcedureEditorViewModel m_procedureEditorViewModel;

        /// <summary>
        /// Raised when the experiment file of the procedure changes
        /// </summary>
        public event ExperimentFileChanged experimentFileChanged;

        #region DragDrop Variables

        /// <summary>
        /// Start point of the drag operation
        /// </summary>
        private Point m_startPoint;

        /// <summary>
        /// DragAdorner to remove adorner on listitem after operation gets over
        /// </summary>
        private DragAdorner m_adorner;

        /// <summary>
        /// Adorner layer to get adorners of control, of which current instance is dragged
        /// </summary>
        private AdornerLayer m_layer;

        /// <summary>
        /// The _drag is out of scope
        /// </summary>
        private bool _dragIsOutOfScope;

        /// <summary>
        /// The _is dragging
        /// </summary>
        private bool m_isDragging;

        /// <summary>
        /// The to select item on mouse left button up
        /// </summary>
        private object toSelectItemOnMouseLeftButtonUp;

        #endregion

        #region Object lifetime

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcedureEditor"/> class.
        /// </summary>
        public ProcedureEditor()
        {

        }

        /// <summary>
        /// Handles the CollectionChanged event of the ListView items.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="NotifyCollectionChangedEventArgs"/> instance containing the event data.</param>
        private void ListView_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            // Runs on every change to the list view's item collection, which the constructor
            // subscribes to through INotifyCollectionChanged.
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    // If several items arrive at once, only the last ProcedureStep among them is
                    // used; when none of the new items is a ProcedureStep the result is null and
                    // nothing is selected.
                    ProcedureStep new_item = e.NewItems.OfType<ProcedureStep>().LastOrDefault();

                    if (new_item != null)
                    {
                        // The view model is reset for the new step before the selection is set, so
                        // the SelectionChanged handler raised by the assignment below passes the
                        // new step to UpdatePanels on the reset state.
                        m_procedureEditorViewModel.ResetSteps();
                        m_procedureEditorViewModel.ResetAction(new_item);

                        lvProcedureStepGrid.SelectedItem = new_item;

                    }

                    break;

                case NotifyCollectionChangedAction.Remove:
                    // After a removal the item just above the removed position is selected; for
                    // example, removing the item at index 3 selects the one now at index 2. Index
                    // 0 is handled separately because there is no item at index -1.
                    if (e.OldStartingIndex != 0)
                    {
                        lvProcedureStepGrid.SelectedItems.Clear();
                        lvProcedureStepGrid.SelectedItem = lvProcedureStepGrid.Items[e.OldStartingIndex - 1];
                    }
                    else if (lvProcedureStepGrid.Items.Count > 0)
                    {
                        // The first item was removed, so the new first item is selected if any
                        // remain; an empty list leaves nothing selected.
                        lvProcedureStepGrid.SelectedItems.Clear();
                        lvProcedureStepGrid.SelectedItem = lvProcedureStepGrid.Items[0] as ProcedureStep; ;
                    }
                    break;
            }
            // Keyboard focus goes back to the list after any kind of collection change, including
            // ones the switch ignores.
            lvProcedureStepGrid.Focus();
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="ProcedureEditor"/> class.
        /// </summary>
        /// <param name="LoadProtocol">The load protocol.</param>
        public ProcedureEditor(CurrentProtocol LoadProtocol, bool IsFloating = false)
        {
            // Must run first so the named XAML elements such as plateUnitView and
            // lvProcedureStepGrid exist before they are used below.
            InitializeComponent();
            plateUnitView.LockMessage = "This protocol is part of an experiment that has already started and can not be modified.";

            // Sets an application-wide flag on the ClientApplication singleton marking an
            // experiment as open.
            ClientApplication.Instance().IsExperimentOpen = true;

            // The view model is built and initialized before it becomes the DataContext, so
            // bindings first read the initialized state.
            m_procedureEditorViewModel = new ProcedureEditorViewModel(LoadProtocol, IsFloating);

            m_procedureEditorViewModel.Initialize();

            DataContext = this.m_procedureEditorViewModel;

            // Forwards view-model change notifications to this control's experimentFileChanged
            // event; the same handler is removed again when the experiment closes.
            m_procedureEditorViewModel.experimentFileViewModelChanged += new ExperimentFileViewModelChanged(m_procedureEditorViewModel_experimentFileViewModelChanged);

            // Starts with the first step selected and the list focused.
            lvProcedureStepGrid.SelectedIndex = 0;
            lvProcedureStepGrid.Focus();

            (lvProcedureStepGrid.Items as INotifyCollectionChanged).CollectionChanged += ListView_CollectionChanged;

            // Drag-Drop Eventsfrom wpf
            this.lvProcedureStepGrid.PreviewMouseLeftButtonDown += ListViewMouseLeftButtonDown;
            // Together with the preview mouse-down handler above, these form the drag-and-drop
            // sequence; all five list handlers here are removed in
            // ProcedureEditor_OnClosingExperiment, while the SelectionChanged and
            // collection-change handlers are not removed there.
            this.lvProcedureStepGrid.PreviewMouseMove += ListViewPreviewMouseMove;
            this.lvProcedureStepGrid.Drop += ListViewDrop;
            this.lvProcedureStepGrid.PreviewMouseLeftButtonUp += ListView_OnPreviewMouseLeftButtonUp;
            this.lvProcedureStepGrid.SizeChanged += ListView_SizeChanged;
            lvProcedureStepGrid.SelectionChanged += lvProcedureStepGrid_SelectionChanged;

            // The handler detaches itself from this application-wide event when it runs.
            ClientApplication.Instance().OnClosingExperiment += ProcedureEditor_OnClosingExperiment;

            this.IsVisibleChanged += UserControl_IsVisibleChanged;
        }

        void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // ContextIdle priority defers the focus call until pending layout and render work is
            // done, so focus reaches the comments box after the control has appeared.
            if ((bool)e.NewValue == true)
            {
                this.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle,
                    new Action(() => { TxtBoxComments.Focus(); }));
            }
        }

        /// <summary>
        /// Handle ProcedureEditor_Loaded event.
        /// </summary>
        /// <param name="sender">sender of this event</param>
        /// <param name="e">routed event argument</param>
        private void ProcedureEditor_Loaded(object sender, RoutedEventArgs e)
        {
            // Gives the comments box keyboard focus once the control has loaded.
            TxtBoxComments.Focus();
        }

        /// <summary>
        /// Procedure Editor On Closing experiment.
        /// </summary>
        private void ProcedureEditor_OnClosingExperiment()
        {
            // Detaches itself first, so a later closing notification no longer reaches this
            // instance.
            ClientApplication.Instance().OnClosingExperiment -= ProcedureEditor_OnClosingExperiment;
            // Removing a newly built delegate works because delegate equality compares target and
            // method, not the instance.
            m_procedureEditorViewModel.experimentFileViewModelChanged -= new ExperimentFileViewModelChanged(m_procedureEditorViewModel_experimentFileViewModelChanged);

            // Lets the view model do its own closing work while the reference is still valid.
            m_procedureEditorViewModel.OnClosingExperiment();

            this.lvProcedureStepGrid.PreviewMouseLeftButtonDown -= ListViewMouseLeftButtonDown;
            this.lvProcedureStepGrid.PreviewMouseMove -= ListViewPreviewMouseMove;
            this.lvProcedureStepGrid.Drop -= ListViewDrop;
            this.lvProcedureStepGrid.PreviewMouseLeftButtonUp -= ListView_OnPreviewMouseLeftButtonUp;
            this.lvProcedureStepGrid.SizeChanged -= ListView_SizeChanged;

            // After these references are cleared the control must not handle more input, because
            // most handlers here dereference them without checks.
            plateUnitView = null;
            m_procedureEditorViewModel = null;
            lvProcedureStepGrid = null;
            listSteps = null;
        }

        /// <summary>
        /// Raises the experiment file changed event on any changes in the procedure
        /// </summary>
        private void m_procedureEditorViewModel_experimentFileViewModelChanged()
        {
            // The null check covers the case where nobody has subscribed to experimentFileChanged.
            if (this.experimentFileChanged != null)
            {
                this.experimentFileChanged();
            }
        }

        #endregion

        #region Method

        /// <summary>
        /// Handles the SelectionChanged event of the procedure step list.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="System.Windows.Controls.SelectionChangedEventArgs"/> instance containing the event data.</param>
        private void lvProcedureStepGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Gathers all selected steps, since the list allows several, and hands them to the
                // view model, which updates its panels for that set; an empty selection passes an
                // empty list. Any exception from the update is swallowed.
                var stepsToModify = (from item in lvProcedureStepGrid.SelectedItems.OfType<ProcedureStep>()
                                     select item).ToList();

                this.m_procedureEditorViewModel.UpdatePanels(stepsToModify);
            }
            catch (Exception)
            {

                // Bypass the selection changed event
            }
        }

        /// <summary>
        /// Handles the SizeChanged event of the ListView control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.SizeChangedEventArgs"/> instance containing the event data.</param>
        private void ListView_SizeChanged(object sender, SizeChangedEventArgs e)
        {

            // Widens the last grid column so the columns together fill the list's visible width;
            // failures, for example before the template has created a ScrollViewer, are swallowed.
            try
            {
                var listView = sender as ListView;
                // Finds the first ScrollViewer in the list's template, searching depth-first.
                ScrollViewer scrollV = FindVisualChild<ScrollViewer>(listView);
                var scrollVisibility = scrollV.ComputedVerticalScrollBarVisibility;

                // With the list 500 wide and a visible 17-pixel scroll bar this gives 500 - 17 - 4
                // = 479, then 475 after the next line; without a scroll bar it gives 498, then
                // 494.
                var actualWidth = (scrollVisibility == Visibility.Visible) ? listView.ActualWidth - SystemParameters.VerticalScrollBarWidth - 4 : listView.ActualWidth - 2;
                actualWidth -= 4;
                var gridView = listView.View as GridView;

                // Subtracts each column except the last, plus one pixel per column; for example,
                // columns of 100 and 150 take 475 down to 475 - 101 - 151 = 223 for the last
                // column.
                for (int i = 0; i < gridView.Columns.Count - 1; i++)
                {
                    actualWidth -= gridView.Columns[i].ActualWidth + 1;
                }
                gridView.Columns[gridView.Columns.Count - 1].Width = actualWidth;
                // Forces an immediate re-measure so the new column width takes effect at once.
                listView.UpdateLayout();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Handles the Drag and Drop PreviewMouseLeftButtonDown operations.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseButtonEventArgs"/> instance containing the event data.</param>
        private void ListViewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {

            try
            {
                // Every press clears the drag state; it is set again only if the press lands on a
                // row.
                m_isDragging = false;
                toSelectItemOnMouseLeftButtonUp = null;

                // Presses inside a NumericUpDownCtrl are left alone, so that editor keeps its
                // normal mouse behaviour and no drag can start from it.
                NumericUpDownCtrl checkNumericUpDownCtrl = FindAnchestor<NumericUpDownCtrl>((DependencyObject)e.OriginalSource);
                if (checkNumericUpDownCtrl != null)
                    return;

                ListViewItem itemToBeDragged = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
                // A press outside any row clears the selection and disables the view model's
                // panels.
                if (itemToBeDragged == null)
                {
                    lvProcedureStepGrid.SelectedItems.Clear();
                    m_procedureEditorViewModel.MakeAllPanelsDisable();
                    return;
                }

                m_isDragging = true;
                // The start point is measured relative to the list and compared in
                // ListViewPreviewMouseMove against the system drag thresholds.
                m_startPoint = e.GetPosition(lvProcedureStepGrid);

                ProcedureStep selectedStep = lvProcedureStepGrid.ItemContainerGenerator.ItemFromContainer(itemToBeDragged) as ProcedureStep;
                // Pressing an already-selected step marks the event handled, so the ListView does
                // not shrink a multi-selection to this one row and the whole selection can still
                // be dragged. The step is remembered so the button-up handler can select it alone
                // if no drag follows.
                if (lvProcedureStepGrid.SelectedItems.Contains(selectedStep))
                {
                    e.Handled = true;
                    toSelectItemOnMouseLeftButtonUp = selectedStep;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Mouses the left button up.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs"/> instance containing the event data.</param>
        private void ListView_OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            try
            {
                ListView listView = (ListView)sender;

                ListViewItem listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
                // A release outside any row does nothing.
                if (listViewItem == null)
                {
                    return;
                }

                ProcedureStep selectedStep = lvProcedureStepGrid.ItemContainerGenerator.ItemFromContainer(listViewItem) as ProcedureStep;

                // Acts only when the button is released over the same step that was pending from
                // the press.
                if (selectedStep == toSelectItemOnMouseLeftButtonUp)
                {
                    // Setting the pending step as SelectedItem keeps only that row selected;
                    // clearing it first makes the selection change even when it was already the
                    // primary item. For example, with three rows selected, a click on one of them
                    // without dragging leaves just that row selected.
                    if (lvProcedureStepGrid.SelectedItem == toSelectItemOnMouseLeftButtonUp)
                    {
                        lvProcedureStepGrid.SelectedItem = null;
                    }

                    lvProcedureStepGrid.SelectedItem = toSelectItemOnMouseLeftButtonUp;
                    toSelectItemOnMouseLeftButtonUp = null;
                }
            }
            catch (Exception)
            {
                // Bypass the Perform Drag-Drop OnMouseLeftButtonUp event
            }
        }
        #endregion

        #region Perform Drag-Drop Operation

        /// <summary>
        /// Called when [preview key down].
        /// </summary>
        /// <param name="e">The <see cref="System.Windows.Input.KeyEventArgs"/> instance containing the event data.</param>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            // F1 to F8 form one contiguous range in the Key enum, so the range test matches
            // exactly those eight keys. They go to the plate unit view model only when
            // DisableControlsOnRunSequence is true and exactly one perfusion step is selected.
            if (m_procedureEditorViewModel.DisableControlsOnRunSequence && e.Key >= Key.F1 && e.Key <= Key.F8 && lvProcedureStepGrid.SelectedItems.Count == 1)
            {
                ProcedureStep selectedStep = lvProcedureStepGrid.SelectedItems[0] as ProcedureStep;
                if (selectedStep.TypeOfStep == StepType.TPerfusionStep)
                {
                    m_procedureEditorViewModel.PlateUnitVM.SetValueStateOnShortcutKeys(e.Key);
                }
            }
        }

        /// <summary>
        /// Handles the preview mouse move operation
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
        private void ListViewPreviewMouseMove(object sender, MouseEventArgs e)
        {
            try
            {
                // m_isDragging is true only if the current press began on a row outside a
                // NumericUpDownCtrl.
                if (!m_isDragging)
                {
                    return;
                }

                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    Point mousePosition = e.GetPosition(lvProcedureStepGrid);

                    // The drag starts only after the pointer has moved further than the system
                    // minimum drag distance on either axis while the left button is held.
                    if (Math.Abs(mousePosition.X - m_startPoint.X) > SystemParameters.MinimumHorizontalDragDistance ||
                    Math.Abs(mousePosition.Y - m_startPoint.Y) > SystemParameters.MinimumVerticalDragDistance)
                    {
                        BeginDrag(e);
                    }
                }
            }
            catch (Exception)
            {
                // Bypass the Drag-Drop PreviewMouseMove event
            }
        }

        /// <summary>
        /// Begins the drag operation.
        /// </summary>
        /// <param name="e">The <see cref="MouseEventArgs" /> instance containing the event data.</param>
        private void BeginDrag(MouseEventArgs e)
        {
            try
            {
                ListView source = lvProcedureStepGrid;

                // The drag needs at least one selected row and DisableControlsOnRunSequence set to
                // true; otherwise nothing happens.
                if (source.SelectedItems.Count == 0 || !m_procedureEditorViewModel.DisableControlsOnRunSequence)
                {
                    return;
                }

                m_layer = AdornerLayer.GetAdornerLayer(source);

                // Each selected row gets a half-transparent DragAdorner painted with a VisualBrush
                // of that row, and m_adorner keeps only the last one created.
                foreach (object item in source.SelectedItems)
                {
                    ListViewItem ui = source.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;

                    // If a selected item has no generated row container, the method returns before
                    // DoDragDrop is called.
                    if (ui == null)
                    {
                        return;
                    }

                    VisualBrush sourceFromBrush = new VisualBrush(ui);
                    m_adorner = new DragAdorner(ui, ui.RenderSize, sourceFromBrush);
                    m_adorner.Opacity = 0.5;
                    m_layer.Add(m_adorner);
                }
                if (source.SelectedItems.Count == 0)
                {
                    return;
                }
                {
                    // The drag-over, leave and enter handlers are attached only for this drag.
                    // DoDragDrop blocks until the drop or cancel, so they are detached right after
                    // it returns.
                    source.PreviewDragOver += ListViewDragOver;
                    source.DragLeave += ListViewDragLeave;
                    source.DragEnter += ListViewDragEnter;
                    // The selected-items collection is the drag data and Move is the only effect
                    // allowed; a drop back onto the list reaches ListViewDrop.
                    DragDrop.DoDragDrop(this.lvProcedureStepGrid, source.SelectedItems, DragDropEffects.Move);

                    source.PreviewDragOver -= ListViewDragOver;
                    source.DragLeave -= ListViewDragLeave;
                    source.DragEnter -= ListViewDragEnter;
                }

                // After the drag, the last adorner is removed by reference, then the loop removes
                // the first adorner found on each selected row.
                if (m_adorner != null)
                {
                    AdornerLayer.GetAdornerLayer(source).Remove(m_adorner);
                    m_adorner = null;

                    foreach (object item in source.SelectedItems)
                    {
                        ListViewItem ui = source.ItemContainerGenerator.ContainerFromItem(item) as ListViewItem;
                        // The loop stops at the first selected row that has no container or no
                        // adorners.
                        if ((ui == null) || (m_layer.GetAdorners(ui) == null))
                        {
                            break;
                        }

                        DragAdorner adon = m_layer.GetAdorners(ui).FirstOrDefault() as DragAdorner;
                        AdornerLayer.GetAdornerLayer(source).Remove(adon);
                    }
                }
            }
            catch (Exception)
            {
                // Exceptions go on to ListViewPreviewMouseMove, whose catch swallows them.
                throw;
            }
        }

        /// <summary>
        /// Handles the PreviewDragEnter operation.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
        private void ListViewDragEnter(object sender, DragEventArgs e)
        {
            // Sets the effect to None when the data has no "myFormat" entry or when the sender is
            // the event source.
            if (!e.Data.GetDataPresent("myFormat") || sender == e.Source)
            {
                e.Effects = DragDropEffects.None;
            }
        }

        /// <summary>
        /// Handles the PreviewDrop operation.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
        private void ListViewDrop(object sender, DragEventArgs e)
        {
            try
            {
                // A drop with nothing selected is ignored.
                if (lvProcedureStepGrid.SelectedItems.Count == 0)
                {
                    return;
                }

                // The drop target is the row under the pointer; a drop on empty space does
                // nothing.
                ListViewItem listViewItem = FindAnchestor<ListViewItem>((DependencyObject)e.OriginalSource);
                if (listViewItem != null)
                {
                    ProcedureStep itemToBeDropped = lvProcedureStepGrid.ItemContainerGenerator.ItemFromContainer(listViewItem) as ProcedureStep;
                    // This list index is later used as the destination for ProcedureSteps.Move, so
                    // the list order and the view model's step order are taken to be the same.
                    int indexToInsert = lvProcedureStepGrid.Items.IndexOf(itemToBeDropped);

                    // Dropping onto one of the dragged rows is a no-op.
                    if (lvProcedureStepGrid.SelectedItems.Contains(itemToBeDropped))
                    {
                        return;
                    }

                    var firstItem = lvProcedureStepGrid.SelectedItems.OfType<ProcedureStep>().FirstOrDefault();
                    if (firstItem == null)
                    {
                        return;
                    }

                    String firstSelectedGroupName = firstItem.GroupName;
                    // True when the selection holds every grouped step of the first selected
                    // step's group. If group "A" has three grouped steps and all three are
                    // selected, the group moves intact; with only two selected, those two leave
                    // the group below. When the first selected step is ungrouped and no grouped
                    // step shares its group name, both counts are 0 and the flag is true.
                    var Is_ToBeGrouped = lvProcedureStepGrid.SelectedItems.OfType<ProcedureStep>().Count(c => c.IsGrouped == true && c.GroupName == firstSelectedGroupName)
                                         ==
                                         m_procedureEditorViewModel.ProcedureSteps.Count(c => c.GroupName == firstSelectedGroupName && c.IsGrouped == true);

                    string OldGroupName = m_procedureEditorViewModel.GetGroupName();
                    string lastSelectedGroupName = string.Empty;
                    int newStepIndex = indexToInsert;
                    int count = 0;

                    List<ProcedureStep> selectedItemsList;
                    // Step holds a number as a string. The sort order, together with the reverse
                    // loop below, keeps the moved steps in their original relative order. For
                    // example, moving items 0 and 1 to index 3 handles 0 first to give
                    // [1,2,3,0,4], then 1 to give [2,3,0,1,4]. Moving 3 and 4 to index 1 handles 4
                    // first to give [0,4,1,2,3], then 3 to give [0,3,4,1,2].
                    if (indexToInsert > Convert.ToInt32(firstItem.Step))
                    {
                        selectedItemsList = lvProcedureStepGrid.SelectedItems.Cast<ProcedureStep>().OrderByDescending(c => Convert.ToInt32(c.Step)).ToList();
                    }
                    else
                    {
                        selectedItemsList = lvProcedureStepGrid.SelectedItems.Cast<ProcedureStep>().OrderBy(c => Convert.ToInt32(c.Step)).ToList();
                    }

                    for (int idx = selectedItemsList.Count - 1; idx >= 0; idx--)
                    {
                        ProcedureStep selectedItem = selectedItemsList[idx];
                        // IndexOf returns -1 when the target is not in Items, and then no step is
                        // moved.
                        if (indexToInsert >= 0)
                        {
                            int selectedItemIndex;
                            Int32.TryParse(selectedItem.Step, out selectedItemIndex);

                            // A grouped step whose whole group is not being moved leaves its
                            // group: it is taken out of the group list and ungrouped, and its
                            // group name is cleared last.
                            if (selectedItem.IsGrouped && !Is_ToBeGrouped)
                            {
                                List<ProcedureStep> oldGroup;
                                m_procedureEditorViewModel.GroupList.TryGetValue(selectedItem.GroupName, out oldGroup);
                                if (oldGroup != null && oldGroup.Count >= 1)
                                {
                                    oldGroup.Remove(selectedItem);
                                }

                                selectedItem.IsGrouped = false;

                                if (selectedItem.IsRepeatControlVisible)                         // Moved here so that proper oldGroupName is passed
                                {
                                    m_procedureEditorViewModel.SetRepeatControlToNextStep(selectedItem);
                                    // count keeps the repeat count so that it can be given to the
                                    // first step of the target group further below.
                                    count = selectedItem.RepeatCount;
                                    selectedItem.IsRepeatControlVisible = false;
                                    selectedItem.RepeatCount = 0;
                                }

                                // Remembered for CheckAndRemoveLastItemFromGroup after the move.
                                // It is not cleared between iterations, so later steps that stay
                                // grouped pass the last name stored here.
                                lastSelectedGroupName = selectedItem.GroupName;
                                selectedItem.GroupName = string.Empty;
                            }

                            // Dropping onto a grouped step makes the moved step a member of that
                            // group, and a group list entry is created if none exists yet.
                            if (itemToBeDropped.IsGrouped)
                            {
                                selectedItem.IsGrouped = true;
                                selectedItem.GroupName = itemToBeDropped.GroupName;
                                List<ProcedureStep> newGroup;

                                m_procedureEditorViewModel.GroupList.TryGetValue(itemToBeDropped.GroupName, out newGroup);
                                if (newGroup == null)
                                {
                                    newGroup = new List<ProcedureStep>();
                                    newGroup.Add(selectedItem);
                                    m_procedureEditorViewModel.GroupList.Add(itemToBeDropped.GroupName, newGroup);
                                }
                                else
                                {
                                    newGroup.Add(selectedItem);
                                }

                                // If the target holds the repeat control and has a lower step
                                // number than the moved step, the moved step takes over the
                                // control and its count. Otherwise the moved step has no repeat
                                // control, and a group that now has exactly two members gives it
                                // to its first listed member with count.
                                if (itemToBeDropped.IsRepeatControlVisible && Convert.ToInt32(itemToBeDropped.Step) < Convert.ToInt32(selectedItem.Step))
                                {
                                    selectedItem.IsRepeatControlVisible = true;
                                    selectedItem.RepeatCount = count = itemToBeDropped.RepeatCount;
                                    itemToBeDropped.IsRepeatControlVisible = false;
                                    itemToBeDropped.RepeatCount = 0;
                                }
                                else
                                {
                                    selectedItem.IsRepeatControlVisible = false;
                                    selectedItem.RepeatCount = 0;
                                    if (newGroup.Count == 2)
                                    {
                                        var firstGroupStepItem = newGroup.FirstOrDefault();
                                        firstGroupStepItem.IsRepeatControlVisible = true;
                                        firstGroupStepItem.RepeatCount = count;
                                    }
                                }
                            }
                            // Called on every iteration, with an empty name until some step has
                            // left its group.
                            m_procedureEditorViewModel.CheckAndRemoveLastItemFromGroup(lastSelectedGroupName);
                            // The current index is looked up each time because earlier moves shift
                            // positions.
                            int oldIndex = m_procedureEditorViewModel.ProcedureSteps.IndexOf(selectedItem);
                            m_procedureEditorViewModel.ProcedureSteps.Move(oldIndex, indexToInsert);

                            if (itemToBeDropped.IsGrouped)
                            {
                                if (itemToBeDropped.TypeOfStep == StepType.TPerfusionStep || itemToBeDropped.TypeOfStep == StepType.TPauseStep)  // If a grouped step is moved, the total time of the group needs to be calculated again
                                {
                                    m_procedureEditorViewModel.SetTotalDurationToDurationControl();
                                }
                            }
                        }
                    }

                    // Dropping several steps onto an ungrouped step turns on the group command.
                    if (itemToBeDropped != null && !itemToBeDropped.IsGrouped && lvProcedureStepGrid.SelectedItems.Count > 1)
                    {
                        m_procedureEditorViewModel.IsGroupEnabled = true;
                    }

                    // After all moves, the view model is reset with the first selected step as the
                    // current action.
                    m_procedureEditorViewModel.ResetSteps();
                    m_procedureEditorViewModel.ResetAction(firstItem);

                    // count starts at 0 and is only ever copied from a RepeatCount, so for a
                    // grouped target this runs unless a negative repeat count was copied.
                    if (itemToBeDropped.IsGrouped && count >= 0)
                    {
                        m_procedureEditorViewModel.ResetRepeatControlOfGroup(itemToBeDropped.GroupName);
                    }
                    // The ungroup command is turned off after any drop that reaches this point.
                    m_procedureEditorViewModel.IsUnGroupEnabled = false;
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Handles the QueryContinueDrag operation
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
        private void ListViewQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // Once DragLeave has set the flag, the drag is cancelled at the next query.
            if (this._dragIsOutOfScope)
            {
                e.Action = DragAction.Cancel;
                e.Handled = true;
            }
        }

        /// <summary>
        /// Handles the DragLeave operation.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="System.Windows.Input.MouseEventArgs" /> instance containing the event data.</param>
        private void ListViewDragLeave(object sender, DragEventArgs e)
        {
            // The drag counts as out of scope only when the list itself reports the leave and the
            // pointer is outside the list's content bounds.
            if (Object.Equals(e.OriginalSource, lvProcedureStepGrid))
            {
                Point position = e.GetPosition(lvProcedureStepGrid);
                if (!VisualTreeHelper.GetContentBounds(lvProcedureStepGrid).Contains(position))
                {
                    this._dragIsOutOfScope = true;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Handles the PreviewDragOver operation
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="args">The <see cref="System.Windows.Input.MouseEventArgs"/> instance containing the event data.</param>
        private void ListViewDragOver(object sender, DragEventArgs args)
        {
            // Moves every adorner vertically with the pointer and keeps it fixed horizontally;
            // with a press at Y 40 and the pointer now at Y 100, each adorner sits 60 pixels below
            // its row.
            if (m_adorner != null)
            {

                int offsetTop = 0;
                // offsetTop stays 0, so all adorners shift by the same amount and keep the rows'
                // spacing.
                foreach (object dragSource in lvProcedureStepGrid.SelectedItems)
                {
                    ListViewItem ui = lvProcedureStepGrid.ItemContainerGenerator.ContainerFromItem(dragSource) as ListViewItem;
                    DragAdorner adon = m_layer.GetAdorners(ui).FirstOrDefault() as DragAdorner;
                    adon.OffsetLeft = 0;
                    adon.OffsetTop = args.GetPosition(lvProcedureStepGrid).Y - m_startPoint.Y + offsetTop;
                }
            }
        }
        #endregion

        #region Helping Methods

        /// <summary>
        /// Gets the type of the anchestor.
        /// </summary>
        /// <typeparam name="T">control type</typeparam>
        /// <param name="current">The current control.</param>
        /// <returns>selected control</returns>
        private static T FindAnchestor<T>(DependencyObject current) where T : DependencyObject
        {
            // Walks up the visual tree from the hit element and returns it or its nearest ancestor
            // of type T, or null at the root. VisualTreeHelper.GetParent throws for an element
            // that is not a Visual, such as a text Run.
            do
            {
                if (current is T)
                {
                    return (T)current;
                }
                current = VisualTreeHelper.GetParent(current);
            }
            while (current != null);
            return null;
        }

        /// <summary>
        /// Gets the type of the Child List Item.
        /// </summary>
        /// <typeparam name="childItem">control type</typeparam>
        /// <param name="obj">The current control.</param>
        /// <returns>selected control</returns>
        private childItem FindVisualChild<childItem>(DependencyObject obj)
            where childItem : DependencyObject
        {
            // Depth-first search: each child is tested, then searched before its next sibling, and
            // the first match is returned; null means none was found.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(obj, i);

                if (child != null && child is childItem)
                {
                    return (childItem)child;
                }
                else
                {
                    childItem childOfChild = FindVisualChild<childItem>(child);

                    if (childOfChild != null)
                    {
                        return childOfChild;
                    }
                }
            }
            return null;
        }
        #endregion

        #region IWindow Interface implementation

        /// <summary>
        /// Initializes the specified parameter.
        /// </summary>
        /// <param name="parameter">The parameter.</param>
        public void Initialize(params object[] parameter)
        {
            if (parameter != null)
            {
                int length = parameter.Length;
            }
            // Dispatcher.Invoke runs synchronously on the UI thread, so the wait cursor is set
            // before Initialize returns, whatever thread calls it; Execute clears it again.
            this.Dispatcher.Invoke(new Action(() => { this.Cursor = Cursors.Wait; }));
        }

        /// <summary>
        /// Executes the specified command.
        /// </summary>
        /// <param name="command">The command.</param>
        /// <param name="message">The message.</param>
        public void Execute(string command, string message)
        {
            // Only "Active" does work, reinitializing the view model. Every command, including
            // unknown ones, ends by clearing the control's cursor.
            switch (command)
            {
                case "Active":
                    {
                        // Mouse.SetCursor is a temporary override separate from the control's
                        // Cursor property.
                        Mouse.SetCursor(Cursors.Wait);
                        m_procedureEditorViewModel.Initialize();
                        Mouse.SetCursor(Cursors.Hand);
                    }
                    break;
                case "DeActive":
                    break;
                case "Refresh":
                    break;
                default:
                    break;
            }

            // A null Cursor makes the control use its parent's cursor again.
            this.Dispatcher.Invoke(new Action(() => { this.Cursor = null; }));
        }

        /// <summary>
        /// Refreshes this instance.
        /// </summary>
        public void Refresh()
        {

        }

        /// <summary>
        /// called when perfusion off button is pressed
        /// </summary>
        /// <param name="sender">The source of the call</param>
        /// <param name="e">The routed event args</param>
        private void HandlePerfusionOffEvent(object sender, RoutedEventArgs e)
        {
            // The view model is null after the experiment has closed.
            if (m_procedureEditorViewModel != null)
            {
                m_procedureEditorViewModel.CloseAllValves();
            }

            // Marks the routed event handled so it stops routing further.
            e.Handled = true;
        }

        /// <summary>
        /// called when all well group access is requested
        /// </summary>
        /// <param name="sender">The source of the call</param>
        /// <param name="e">The routed event args</param>
        private void HandleAllWellGroupAccessEvent(object sender, RoutedEventArgs e)
        {
            if (m_procedureEditorViewModel != null)
            {
                m_procedureEditorViewModel.IsUniversalModeSelected = m_procedureEditorViewModel.IsUniversalModeSelected;
            }
            e.Handled = true;
        }

        #endregion IWindow Interface implementation

        #region Handle University Behaviour of time UpDown
        /// <summary>
        /// Key filter for the days box. Return and Tab push the typed value into the bound
        /// property, and Up and Down are swallowed. Any other key is blocked unless it is a top-row
        /// or numpad digit, Backspace, Delete, Left or Right, so for example "A" never reaches the
        /// box.
        /// </summary>
        private void DaysUpDownCtrl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                // Sends the typed value to the source at once instead of waiting for the binding's
                // own update trigger.
                System.Windows.Data.BindingExpression be = DaysNumericUpDownCtrl.GetBindingExpression(CommonUIControl.NumericUpDownCtrl.ValueProperty);
                be.UpdateSource();
                return;
            }

            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                e.Handled = true;
                return;
            }

            // D0 to D9 and NumPad0 to NumPad9 are each contiguous ranges in the Key enum, so these
            // tests match exactly the digit keys.
            if (((int)e.Key < (int)Key.D0 || (int)e.Key > (int)Key.D9))
            {
                if (((int)e.Key < (int)Key.NumPad0 || (int)e.Key > (int)Key.NumPad9))
                {
                    if (e.Key != Key.Back && e.Key != Key.Delete && e.Key != Key.Left && e.Key != Key.Right)
                    {
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same key rules as the days box, applied to the hours box.
        /// </summary>
        private void HoursUpDownCtrl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                System.Windows.Data.BindingExpression be = HoursNumericUpDownCtrl.GetBindingExpression(CommonUIControl.NumericUpDownCtrl.ValueProperty);
                be.UpdateSource();
                return;
            }

            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                e.Handled = true;
                return;
            }

            if (((int)e.Key < (int)Key.D0 || (int)e.Key > (int)Key.D9))
            {
                if (((int)e.Key < (int)Key.NumPad0 || (int)e.Key > (int)Key.NumPad9))
                {
                    if (e.Key != Key.Back && e.Key != Key.Delete && e.Key != Key.Left && e.Key != Key.Right)
                    {
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same key rules as the days box, applied to the minutes box.
        /// </summary>
        private void MinutesUpDownCtrl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                System.Windows.Data.BindingExpression be = MinutesNumericUpDownCtrl.GetBindingExpression(CommonUIControl.NumericUpDownCtrl.ValueProperty);
                be.UpdateSource();
                return;
            }

            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                e.Handled = true;
                return;
            }

            if (((int)e.Key < (int)Key.D0 || (int)e.Key > (int)Key.D9))
            {
                if (((int)e.Key < (int)Key.NumPad0 || (int)e.Key > (int)Key.NumPad9))
                {
                    if (e.Key != Key.Back && e.Key != Key.Delete && e.Key != Key.Left && e.Key != Key.Right)
                    {
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same key rules as the days box, applied to the seconds box.
        /// </summary>
        private void SecondsUpDownCtrl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                System.Windows.Data.BindingExpression be = SecondsNumericUpDownCtrl.GetBindingExpression(CommonUIControl.NumericUpDownCtrl.ValueProperty);
                be.UpdateSource();
                return;
            }

            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                e.Handled = true;
                return;
            }

            if (((int)e.Key < (int)Key.D0 || (int)e.Key > (int)Key.D9))
            {
                if (((int)e.Key < (int)Key.NumPad0 || (int)e.Key > (int)Key.NumPad9))
                {
                    if (e.Key != Key.Back && e.Key != Key.Delete && e.Key != Key.Left && e.Key != Key.Right)
                    {
                        e.Handled = true;
                    }
                }
            }
        }

        /// <summary>
        /// Same key rules as the days box, except that Decimal, OemPeriod and OemComma are also
        /// allowed so a fractional temperature can be typed.
        /// </summary>
        private void TemperatureUpDownCtrl_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return || e.Key == Key.Tab)
            {
                System.Windows.Data.BindingExpression be = TemperatureNumericUpDownCtrl.GetBindingExpression(CommonUIControl.NumericUpDownCtrl.ValueProperty);
                be.UpdateSource();
                return;
            }

            if (e.Key == Key.Up || e.Key == Key.Down)
            {
                e.Handled = true;
                return;
            }

            if (((int)e.Key < (int)Key.D0 || (int)e.Key > (int)Key.D9))
            {
                if (((int)e.Key < (int)Key.NumPad0 || (int)e.Key > (int)Key.NumPad9))
                {
                    if (e.Key != Key.Decimal && e.Key != Key.OemPeriod && e.Key != Key.OemComma && e.Key != Key.Back && e.Key != Key.Delete && e.Key != Key.Left && e.Key != Key.Right)
                    {
                        e.Handled = true;
                    }
                }
            }
        }
        #endregion
    }
}
