/*
 * Loads a plate definition or experiment archive into the shared Experiment singleton and sets
 * that experiment's save path and run state to match the kind of file opened. Both public loaders
 * read the archive through the private Load. Load copies the parsed documents, protocols, plate
 * settings, images and valve colours, then marks an experiment as open. LoadPlateDefinitionFile
 * disposes its archive once it has been read. LoadExperimentFile hands its archive to
 * Experiment.objValvatroZip, and it stays open there until OnclosingExperiment disposes it and
 * clears the reference.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using ApplicationModel;
using CommonLibrary;
using ConfigAccess;
using DeviceManagerInterface;

namespace ProtocolViewModel
{
    /// <summary>
    /// DataContext of the protocol view: opens the experiment (.ValvatroExp) or the plate
    /// definition (.PlateDefinition) into Experiment, in the format Experiment saves, and
    /// releases it again when the experiment closes.
    /// </summary>
    public class ProtocolViewControlViewModel : INotifyPropertyChanged
    {
        private const string IMAGES = "Images/";
        private const string PLATE_DEFINITION_EXTENSION = ".PlateDefinition";
        /// <summary>
        /// There is one image set per channel; Load numbers the valves 1 to 8 and casts each number
        /// to WellGroup.
        /// </summary>
        private const int CHANNEL_COUNT = 8;

        public ProtocolViewControlViewModel()
        {
        }

        /// <summary>
        /// Starts a new experiment on a plate definition: the selected file when it is one, else
        /// the plate type chosen in the settings ([SelectedPlateType] PlateFileName).
        /// </summary>
        public void LoadPlateDefinitionFile()
        {
            Experiment experiment = Experiment.Instance();
            string file = experiment.SelectedFilePath;
            // The selected file is used only when it ends in the plate extension, in any case. For
            // example, "Plate96.platedefinition" is used as is, while an empty selection or an
            // experiment file falls back to the plate type stored in the user INI file.
            if (string.IsNullOrEmpty(file) || !file.EndsWith(PLATE_DEFINITION_EXTENSION, StringComparison.InvariantCultureIgnoreCase))
            {
                string plateFileName = new INIFile(ConfigTool.GetUserINIPath()).IniReadValue("SelectedPlateType", "PlateFileName", string.Empty);
                // A bare name such as "Plate96" becomes "Plate96.PlateDefinition" and is then
                // joined to the plates folder. An empty INI value leaves just the extension as the
                // file name.
                if (!plateFileName.EndsWith(PLATE_DEFINITION_EXTENSION, StringComparison.InvariantCultureIgnoreCase))
                    plateFileName += PLATE_DEFINITION_EXTENSION;
                file = Path.Combine(ConfigTool.GetPlatesPath(), plateFileName);
            }

            ZipHelper zip = new ZipHelper(file);
            // The try/finally disposes the archive even when Load throws; the exception then
            // propagates, so the Experiment fields below stay unchanged.
            try
            {
                Load(zip);
            }
            finally
            {
                zip.Dispose();
            }
            // These are reached only after a successful load. The plate name is recorded without
            // its extension, and the empty save path and the changed flag mark a new experiment
            // that has no file yet.
            experiment.SelectedPlateDefinitionFileName = Path.GetFileNameWithoutExtension(file);
            experiment.SelectedSaveExperimentFilePath = string.Empty;
            experiment.IsExperimentRunComplete = false;
            experiment.IsExperimentFileChanged = true;
        }

        /// <summary>
        /// Opens the selected experiment archive; it stays open as Experiment.objValvatroZip, the
        /// archive run data is written to.
        /// </summary>
        public void LoadExperimentFile()
        {
            Experiment experiment = Experiment.Instance();
            // The archive is not disposed here, because Experiment keeps it as objValvatroZip once
            // Load returns.
            ZipHelper zip = new ZipHelper(experiment.SelectedFilePath);
            ExperimentFileContent content = Load(zip);
            experiment.objValvatroZip = zip;
            // An archive with no plate definition name keeps the name already held in Experiment.
            if (!string.IsNullOrEmpty(content.PlateDefinitionFileName))
                experiment.SelectedPlateDefinitionFileName = content.PlateDefinitionFileName;
            experiment.PlateBarcode = content.PlateBarcode;
            experiment.PlateDescription = content.PlateDescription;
            if (experiment.IsExperimentBasedOnPrevious)
            {
                // A new experiment on the saved one's plate and protocols: no run yet, and it is
                // saved under a new name.
                experiment.SelectedSaveExperimentFilePath = string.Empty;
                experiment.IsExperimentRunComplete = false;
                experiment.RunDatatxtfileData = string.Empty;
                experiment.IsExperimentFileChanged = true;
            }
            else
            {
                // Keeping the opened path as the save path means saving writes back to the same
                // file; the run state and run data come from the archive.
                experiment.SelectedSaveExperimentFilePath = experiment.SelectedFilePath;
                experiment.IsExperimentRunComplete = content.IsRunComplete;
                experiment.RunStartTime = content.RunStartTime;
                experiment.RunEndTime = content.RunEndTime;
                experiment.RunDatatxtfileData = content.RunData;
                experiment.IsExperimentFileChanged = false;
            }
        }

        /// <summary>
        /// The experiment is closing: the archive opened by LoadExperimentFile is released (the
        /// main window resets the rest of Experiment).
        /// </summary>
        public void OnclosingExperiment()
        {
            Experiment experiment = Experiment.Instance();
            if (experiment.objValvatroZip != null)
            {
                experiment.objValvatroZip.Dispose();
                experiment.objValvatroZip = null;
            }
        }

        /// <summary>
        /// Puts the documents, names, modes, images and colours of the archive into Experiment.
        /// </summary>
        private ExperimentFileContent Load(ZipHelper zip)
        {
            // ExperimentFileReader.Read does the parsing; Load only copies its results into
            // Experiment, field by field.
            Experiment experiment = Experiment.Instance();
            ExperimentFileContent content = ExperimentFileReader.Read(zip);

            experiment.PlateDefinitionDoc = content.PlateDefinitionDoc;
            experiment.ExperimentFile = content.ExperimentFile;
            experiment.RunProtocol = content.RunProtocol;
            experiment.LoadCellProtocol = content.LoadCellProtocol;
            experiment.PrimeProtocol = content.PrimeProtocol;
            experiment.WashProtocol = content.WashProtocol;
            experiment.SelectedPlateName = content.PlateName;
            experiment.SelectedManiFoldName = content.ManifoldName;
            experiment.IsDualPressureMode = content.IsDualPressureMode;
            experiment.AllWellGroupAccessMode = content.AllWellGroupAccessMode;
            // Temperature control counts as on whenever the plate definition document has a root
            // element.
            experiment.IsTemperatureControl = content.PlateDefinitionDoc.DocumentElement != null;
            // The range is copied only when max is strictly greater than min. Equal or reversed
            // values, for example 0 and 0, leave Experiment's current range.
            if (content.PressureMax > content.PressureMin)
            {
                experiment.PressureMin = content.PressureMin;
                experiment.PressureMax = content.PressureMax;
            }

            // Images, named as in the plate definition archive.
            experiment.PlateBackgroundImg = zip.GetImage(IMAGES + "PlateBackground.png");
            experiment.UnitBackgroundImg = zip.GetImage(IMAGES + "UnitBackground.png");
            // PlateConfiguration receives the same image objects as Experiment, not separate
            // loads.
            experiment.PlateConfiguration.PlateBackgroundImg = experiment.PlateBackgroundImg;
            experiment.PlateConfiguration.UnitBackgroundImg = experiment.UnitBackgroundImg;
            List<BitmapImage> wellGroupImgs = new List<BitmapImage>();
            List<BitmapImage> wellGroupPressureImgs = new List<BitmapImage>();
            System.Collections.ObjectModel.ObservableCollection<UnitViewData> unitViews = new System.Collections.ObjectModel.ObservableCollection<UnitViewData>();
            // Entry names are built from the valve number; valve 3, for example, reads
            // "Images/WellGroup3.png", "Images/WellGroupPressure3.png" and
            // "Images/UnitValve3.png".
            for (int valve = 1; valve <= CHANNEL_COUNT; valve++)
            {
                wellGroupImgs.Add(zip.GetImage(string.Format(IMAGES + "WellGroup{0}.png", valve)));
                wellGroupPressureImgs.Add(zip.GetImage(string.Format(IMAGES + "WellGroupPressure{0}.png", valve)));
                UnitViewData unitView = new UnitViewData();
                unitView.UnitWellGroup = (WellGroup)valve;
                unitView.UnitValveImage = zip.GetImage(string.Format(IMAGES + "UnitValve{0}.png", valve));
                // Frames count up from 1 and stop at the first missing entry. A valve with frames
                // _1, _2 and _4 therefore gets two images, and one with no _1 gets none. Negative
                // arrows fill PressureXImages and positive arrows fill PressureYImages.
                for (int frame = 1; zip.ContainsEntry(string.Format(IMAGES + "UnitValveArrowNegative{0}_{1}.png", valve, frame)); frame++)
                    unitView.PressureXImages.Add(zip.GetImage(string.Format(IMAGES + "UnitValveArrowNegative{0}_{1}.png", valve, frame)));
                for (int frame = 1; zip.ContainsEntry(string.Format(IMAGES + "UnitValveArrowPositive{0}_{1}.png", valve, frame)); frame++)
                    unitView.PressureYImages.Add(zip.GetImage(string.Format(IMAGES + "UnitValveArrowPositive{0}_{1}.png", valve, frame)));
                unitViews.Add(unitView);
            }
            experiment.WellGroupImgs = wellGroupImgs;
            experiment.WellGroupPressureImgs = wellGroupPressureImgs;
            experiment.UnitViewCollection = unitViews;

            // Colours saved with the plate (PlateLayoutViewModel.SaveWellColorsToXmlData), else
            // the user's defaults.
            foreach (KeyValuePair<WellGroup, Color> valveColor in PlateLayoutViewModel.ReadValveColors(content.PlateDefinitionDoc))
            {
                // Each colour read from the plate definition is set on its well group.
                experiment.PlateConfiguration.setValveColor(valveColor.Key, valveColor.Value);
            }
            // Well group images are initialised only when none of the 16 well group and pressure
            // images came back null; a single missing one skips the step.
            if (wellGroupImgs.TrueForAll(img => img != null) && wellGroupPressureImgs.TrueForAll(img => img != null))
            {
                experiment.PlateConfiguration.InitializeWellGroupImages();
            }
            // This is set last, so the open flag is raised only when every step above finished
            // without throwing.
            ClientApplication.ClientApplication.Instance().IsExperimentOpen = true;
            return content;
        }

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
