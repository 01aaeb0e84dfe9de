using System.Windows;
using ApplicationModel;
using DeviceManagerInterface;

namespace ProtocolView
{
    /// <summary>
    /// Modal editor for one of the experiment's manual-mode protocols (wash, load cells, prime).
    /// OK writes the edited steps into the experiment; Cancel leaves it as it was.
    /// </summary>
    public partial class ProcedureEditorFloatingWindowView : Window
    {
        private ProcedureEditor m_procedureEditor;

        public ProcedureEditorFloatingWindowView()
        {
            InitializeComponent();
        }

        public void Initialize(CurrentProtocol protocol)
        {
            m_procedureEditor = new ProcedureEditor(protocol, true);
            editorContainer.Children.Clear();
            editorContainer.Children.Add(m_procedureEditor);
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (m_procedureEditor != null && m_procedureEditor.m_procedureEditorViewModel != null)
            {
                m_procedureEditor.m_procedureEditorViewModel.IsOkClicked = true;
                m_procedureEditor.m_procedureEditorViewModel.SaveProtocol();
                Experiment.Instance().IsExperimentFileChanged = true;
            }
            DialogResult = true;
        }
    }
}
