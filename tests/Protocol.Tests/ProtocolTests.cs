/*
 * Runs the archive reader and the data-table settings view model on temporary or shipped files.
 * One test saves an experiment archive with ExperimentArchive.Save and reads it back through
 * ExperimentFileReader.Read. Another reads a shipped plate definition as a new experiment. A third
 * checks that column choices take effect only on OK. The helpers build XML documents, make a temp
 * folder and pack a minimal plate definition into an archive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;
using ApplicationModel;
using CommonLibrary;
using ProtocolControlsViewModel;
using ProtocolViewModel;
using Xunit;

namespace Protocol.Tests
{
    // Mono has no WPF: Experiment, DynamicTimelineViewModel, ProcedureEditorViewModel, the manual
    // mode and plate view models hold WPF values and do not load. These tests run what does: the
    // reader ProtocolViewControlViewModel opens archives with, and the data-table settings.
    public class ProtocolTests
    {
        static XmlDocument Xml(string text)
        {
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text);
            return doc;
        }

        static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Writes one PlateDefinition.xml into a "plate" subfolder and packs that folder into
        /// P96.PlateDefinition. The ZipHelper built from the folder is disposed at once, and only
        /// the returned path is used afterwards.
        /// </summary>
        static string PlateArchive(string dir)
        {
            string plateDir = Path.Combine(dir, "plate");
            Directory.CreateDirectory(plateDir);
            File.WriteAllText(Path.Combine(plateDir, "PlateDefinition.xml"), "<PlateDefinition xmlns=\"Valvatro\" Name=\"P96\"><Manifold><ManifoldName> Std </ManifoldName></Manifold></PlateDefinition>");
            string plateFile = Path.Combine(dir, "P96.PlateDefinition");
            new ZipHelper(plateFile, plateDir).Dispose();
            return plateFile;
        }

        [Fact]
        public void ExperimentSavedByExperimentArchiveOpensWithItsDocumentsStateAndRunData()
        {
            string dir = NewDir();
            string plateFile = PlateArchive(dir);
            // A Local time written with the "o" format keeps its ticks and offset, so the time
            // read back can be compared with start for equality.
            DateTime start = new DateTime(2024, 3, 5, 14, 2, 9, DateTimeKind.Local);

            // Experiment.xml as Experiment.SaveExperimentFile writes it beside the Wells, before
            // the run; the run's data is written afterwards.
            Dictionary<string, XmlDocument> documents = new Dictionary<string, XmlDocument>();
            documents.Add(ExperimentArchive.ExperimentEntry, Xml("<Experiment xmlns=\"Valvatro\"><Wells /><PlateName>P96</PlateName><ManifoldName>Std</ManifoldName>" +
                "<PlateDefinitionFileName>P96</PlateDefinitionFileName><PlateBarcode>SN-7</PlateBarcode><PlateDescription>d</PlateDescription>" +
                "<DualPressureMode>True</DualPressureMode><AllWellGroupAccessMode>False</AllWellGroupAccessMode><RunComplete>False</RunComplete>" +
                "<RunStartTime>" + start.ToString("o") + "</RunStartTime><RunEndTime>" + start.AddMinutes(5).ToString("o") + "</RunEndTime></Experiment>"));
            documents.Add(ExperimentArchive.RunProtocolEntry, Xml("<Protocol xmlns=\"Valvatro\"><Step><Duration>30</Duration></Step><Step><Duration>5</Duration></Step></Protocol>"));
            // The wash protocol is handed over with no document.
            documents.Add(ExperimentArchive.WashProtocolEntry, null);
            string experimentFile = Path.Combine(dir, "Run1.ValvatroExp");
            // Save takes the plate archive opened as a ZipHelper and the run data text. Its result
            // is disposed at once, and the file is reopened below for reading.
            ExperimentArchive.Save(experimentFile, new ZipHelper(plateFile), documents, "### Valvatro G2 Data\n0\t1\n").Dispose();

            ZipHelper zip = new ZipHelper(experimentFile);
            ExperimentFileContent content = ExperimentFileReader.Read(zip);
            zip.Dispose();

            Assert.Equal("P96", content.PlateName);
            Assert.Equal("Std", content.ManifoldName);
            Assert.Equal("SN-7", content.PlateBarcode);
            Assert.True(content.IsDualPressureMode);
            Assert.False(content.AllWellGroupAccessMode);
            // The saved Experiment.xml says RunComplete False, yet after a save that includes run
            // data the read content is expected to report the run as complete.
            Assert.True(content.IsRunComplete);
            Assert.Equal(start, content.RunStartTime);
            // RunEndTime was written as start plus 5 minutes, so 5 × 60 = 300 seconds.
            Assert.Equal(300, (content.RunEndTime - content.RunStartTime).TotalSeconds);
            Assert.Equal("### Valvatro G2 Data\n0\t1\n", content.RunData);
            // The documents use the default namespace "Valvatro", so XPath needs a prefix bound to
            // it, here "on".
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            ns.AddNamespace("on", "Valvatro");
            Assert.Equal(2, content.RunProtocol.SelectNodes("on:Protocol/on:Step", ns).Count);
            Assert.NotNull(content.PlateDefinitionDoc.SelectSingleNode("on:PlateDefinition/on:Manifold", ns));
            // A protocol the archive lacks opens as an empty protocol, not as no document.
            Assert.NotNull(content.WashProtocol.SelectSingleNode("on:Protocol", ns));
            Assert.Empty(content.WashProtocol.SelectNodes("on:Protocol/on:Step", ns));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PlateDefinitionOpensAsNewExperimentNamedAfterThePlate()
        {
            // a plate definition the client ships, packed beside it (and this test) by the build
            ZipHelper zip = new ZipHelper(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Plates", "M04S-XT.PlateDefinition"));
            ExperimentFileContent content = ExperimentFileReader.Read(zip);
            zip.Dispose();

            // The M04S-XT file is expected to give plate M04S and manifold XT.
            Assert.Equal("M04S", content.PlateName);
            Assert.Equal("XT", content.ManifoldName);
            // the range remote and manual pressure settings are checked against
            Assert.Equal(-5.0, content.PressureMin);
            Assert.Equal(70.0, content.PressureMax);
            Assert.False(content.IsRunComplete);
            // A plate definition carries no run, so the run is not complete and its data is the
            // empty string.
            Assert.Equal(string.Empty, content.RunData);
            // The new experiment document is the root the plate layout adds its Wells to.
            Assert.Equal("Experiment", content.ExperimentFile.DocumentElement.LocalName);
            Assert.Equal("Valvatro", content.ExperimentFile.DocumentElement.NamespaceURI);
        }

        [Fact]
        public void DataTableSettingsApplyOnlyWhenConfirmed()
        {
            // Time starts visible, while Gas and FlowY start hidden.
            DataTableSettingsViewModel settings = new DataTableSettingsViewModel { IsTimeVisible = true, IsGasVisible = false, IsFlowYVisible = false };
            settings.LoadColumnNames();

            // Select All changes only the dialog's pending choices, so the Gas property stays
            // false until OK.
            settings.ExecuteSelectAllCommand(null);
            Assert.False(settings.IsGasVisible);

            // OK applies the pending choices, so every column becomes visible, Time included.
            settings.ExecuteOkCommand(null);
            Assert.True(settings.IsGasVisible);
            Assert.True(settings.IsFlowYVisible);
            Assert.True(settings.IsTimeVisible);
        }
    }
}
