/*
 * Shows a temperature calibration document. The view model supplies a file path, and the embedded
 * viewer loads that file only if it exists; otherwise the viewer stays empty.
 */
namespace InstrumentConfigurationView
{
    using System.IO;
    using System.Windows;
    using InstrumentConfigurationView.Properties;
    using InstrumentConfigurationViewModel;

    public partial class TemperatureCalibrationView : Window
    {
        private TemperatureCalibrationViewModel m_TemperatureCalibrationViewModel;

        public TemperatureCalibrationView()
        {
            this.InitializeComponent();
            this.m_TemperatureCalibrationViewModel = new TemperatureCalibrationViewModel();
            this.DataContext = this.m_TemperatureCalibrationViewModel;
            if (File.Exists(this.m_TemperatureCalibrationViewModel.FileNamePath))
                this.sfpdfviewer.Load(this.m_TemperatureCalibrationViewModel.FileNamePath);
            // This is set in code after InitializeComponent, so it replaces any resize mode given
            // in the markup.
            ResizeMode = ResizeMode.CanResizeWithGrip;
        }
    }
}
