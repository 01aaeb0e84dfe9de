/*
 * Checks the experiment file format and the recent-file list without loading Experiment. The first
 * test zips a plate folder into a plate archive and saves an experiment from it with its XML
 * documents. It then adds run data to the open archive, saves again over the same file, reopens
 * the result and reads each entry back. The second test fills an INI file's RecentFiles section,
 * pushes three paths through SaveRecentFile and reads the first three slots.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;
using ApplicationModel;
using CommonLibrary;
using ConfigAccess;
using Xunit;

namespace Core.Tests
{
    // Experiment itself holds WPF images and brushes, so it does not load under Mono: these tests run
    // the archive and settings logic it saves through (ExperimentArchive, ZipHelper, INIFile).
    public class ExperimentFileTests
    {
        static XmlDocument Xml(string text)
        {
            // LoadXml throws an XmlException on malformed text, so a typo in a test document fails
            // the test at this call.
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(text);
            return doc;
        }

        [Fact]
        public void SavedExperimentKeepsThePlateEntriesAndReadsBackItsOwnAndTheRunData()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string plateDir = Path.Combine(dir, "plate");
            // CreateDirectory builds every missing folder on the path, so this one call creates
            // dir, plate and Images.
            Directory.CreateDirectory(Path.Combine(plateDir, "Images"));
            File.WriteAllText(Path.Combine(plateDir, "PlateDefinition.xml"), "<PlateDefinition xmlns=\"Valvatro\" Name=\"P96\"><Manifold><ManifoldName>Std</ManifoldName></Manifold></PlateDefinition>");
            File.WriteAllBytes(Path.Combine(plateDir, "Images", "Plate.png"), new byte[] { 137, 80, 78, 71, 1, 2, 3 });
            // The plate carries its own RunData.txt, but the final check expects the experiment's
            // run data in its place, not this text.
            File.WriteAllText(Path.Combine(plateDir, "RunData.txt"), "old run");
            string plateFile = Path.Combine(dir, "P96.PlateDefinition");
            // The two-argument ZipHelper packs plateDir into plateFile. It is disposed at once so
            // the archive is closed before the one-argument constructor opens it below.
            new ZipHelper(plateFile, plateDir).Dispose();

            string experimentFile = Path.Combine(dir, "Run1.ValvatroExp");
            Dictionary<string, XmlDocument> documents = new Dictionary<string, XmlDocument>();
            documents.Add(ExperimentArchive.ExperimentEntry, Xml("<Experiment xmlns=\"Valvatro\"><Wells><Well><UnitIndex>1</UnitIndex><WellGroupIndex>3</WellGroupIndex><Contents>Drug X</Contents></Well></Wells></Experiment>"));
            documents.Add(ExperimentArchive.RunProtocolEntry, Xml("<Protocol xmlns=\"Valvatro\"><Step><Duration>30</Duration></Step></Protocol>"));
            // A null document is accepted, and the reopened file is expected to hold no
            // WashProtocol.xml entry for it.
            documents.Add(ExperimentArchive.WashProtocolEntry, null);
            ZipHelper saved = ExperimentArchive.Save(experimentFile, new ZipHelper(plateFile), documents, null);

            // A run adds its data to the open archive as DynamicTimelineViewModel does, then the
            // experiment is saved again over itself.
            saved.AddFile(experimentFile, "/RunData.txt", Encoding.ASCII.GetBytes("### Valvatro G2 Data\r\n"));
            Assert.Equal("### Valvatro G2 Data\r\n", saved.GetTextFile("RunData.txt"));
            // The new run data is built from the entry just read. After this save, RunData.txt
            // holds the header line followed by "0", a tab, "1" and a line feed.
            saved = ExperimentArchive.Save(experimentFile, saved, documents, saved.GetTextFile("RunData.txt") + "0\t1\n");
            saved.Dispose();

            ZipHelper reopened = new ZipHelper(experimentFile);
            XmlNamespaceManager ns = new XmlNamespaceManager(new NameTable());
            // Every element sits in the default namespace Valvatro, and XPath 1.0 names without a
            // prefix match no namespace. The prefix "on" is bound to Valvatro for the queries
            // below.
            ns.AddNamespace("on", "Valvatro");
            Assert.Equal("Std", reopened.GetXmlDocument("PlateDefinition.xml").SelectSingleNode("on:PlateDefinition/on:Manifold/on:ManifoldName", ns).InnerText);
            // Binary entries taken from the plate archive must come through both saves byte for
            // byte.
            Assert.Equal(new byte[] { 137, 80, 78, 71, 1, 2, 3 }, reopened.GetBinaryFile("Images/Plate.png"));
            Assert.Equal("Drug X", reopened.GetXmlDocument("Experiment.xml").SelectSingleNode("on:Experiment/on:Wells/on:Well[on:UnitIndex='1' and on:WellGroupIndex='3']/on:Contents", ns).InnerText);
            Assert.Single(reopened.GetXmlDocument("Protocol.xml").SelectNodes("on:Protocol/on:Step", ns));
            Assert.False(reopened.ContainsEntry("WashProtocol.xml"));
            Assert.Equal("### Valvatro G2 Data\r\n0\t1\n", reopened.GetTextFile("RunData.txt"));
            reopened.Dispose();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void RecentFilesPutTheLatestFirstWithoutRepeats()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");
            INIFile ini = new INIFile(path);
            ini.IniWriteValue("RecentFiles", "File1", "/e/b.ValvatroExp");
            ini.IniWriteValue("RecentFiles", "File2", "/e/a.ValvatroExp");
            // Each call puts its path in File1 and moves the earlier entries down. After c, d and
            // B, the first three slots are expected to read B, d, c.
            ini.IniWriteValue("RecentFiles", "File3", "");

            ExperimentArchive.SaveRecentFile(ini, "/e/c.ValvatroExp");
            ExperimentArchive.SaveRecentFile(ini, "/e/d.ValvatroExp");
            ExperimentArchive.SaveRecentFile(ini, "/e/B.ValvatroExp");

            Assert.Equal("/e/B.ValvatroExp", ini.IniReadValue("RecentFiles", "File1", null));
            Assert.Equal("/e/d.ValvatroExp", ini.IniReadValue("RecentFiles", "File2", null));
            Assert.Equal("/e/c.ValvatroExp", ini.IniReadValue("RecentFiles", "File3", null));
            File.Delete(path);
        }
    }
}
