/*
 * Protocol keeps an observable list of procedure steps and passes changes on to listeners. When
 * steps are added to or removed from the list, it subscribes to or unsubscribes from each step's
 * update event and then forwards the collection change. An update from a single step is passed on
 * through OnProtocolStepUpdate.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;

namespace ApplicationModel
{
    public delegate void ProtocolStepUpdate(ProcedureStep step);
    public delegate void ProtocolStepCollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e);

    public class Protocol : INotifyPropertyChanged
    {
        /// <summary>
        /// Created here, so the constructor can attach its handler before any step is added.
        /// </summary>
        private ObservableCollection<ProcedureStep> m_StepList = new ObservableCollection<ProcedureStep>();
        public ObservableCollection<ProcedureStep> StepList
        {
            get { return m_StepList; }
            set { m_StepList = value; }
        }

        public Protocol()
        {
            m_StepList.CollectionChanged += new System.Collections.Specialized.NotifyCollectionChangedEventHandler(m_StepList_CollectionChanged);
        }

        /// <summary>
        /// Old items are unsubscribed before new items are subscribed, so a Replace moves the
        /// subscription from the removed step to its replacement. Any exception is written to the
        /// console and not rethrown, so the collection change still completes.
        /// </summary>
        void m_StepList_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            try
            {
                if (e.OldItems != null)
                {
                    if (e.OldItems.Count > 0)
                    {
                        foreach (ProcedureStep step in e.OldItems)
                        {
                            // This works with a fresh delegate instance because delegate equality
                            // compares the target and method, not the instance.
                            step.OnUpdateProcedureStep -= new ProcedureStep.UpdateProcedureStep(OnUpdateProcedureStep);
                        }
                    }
                }
                if (e.NewItems != null)
                {
                    if (e.NewItems.Count > 0)
                    {
                        foreach (ProcedureStep step in e.NewItems)
                        {
                            step.OnUpdateProcedureStep += new ProcedureStep.UpdateProcedureStep(OnUpdateProcedureStep);
                        }
                    }
                }
                // The collection change is forwarded only after the step subscriptions are
                // updated, so listeners see steps that are already wired.
                if (OnProtocolStepCollectionChanged != null)
                    OnProtocolStepCollectionChanged(sender, e);
            }
            catch (Exception ex) 
            {
                Console.WriteLine("Error while updating Steps in Protocol.cs : " + ex.Message);
                Console.WriteLine("Error while updating Steps in Protocol.cs Stacktrace: \n" + ex.StackTrace);
            }
        }

        /// <summary>
        /// IF the protocol step's properties are changed, that change should be conveyed, so that UI can be updated
        /// </summary>
        private void OnUpdateProcedureStep(ProcedureStep step)
        {
            if (OnProtocolStepUpdate != null)
                OnProtocolStepUpdate(step);
        }

        public event ProtocolStepUpdate OnProtocolStepUpdate;
        public event ProtocolStepCollectionChanged OnProtocolStepCollectionChanged;

        /// <summary>
        /// Raises the update with a null step, so handlers must accept null as well as a specific
        /// changed step.
        /// </summary>
        public void UpdateProtocol()
        {
            if (OnProtocolStepUpdate != null)
            {
                OnProtocolStepUpdate(null);
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        public void Notify(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

    }
}
