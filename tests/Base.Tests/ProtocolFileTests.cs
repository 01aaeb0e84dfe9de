/*
 * Checks reading protocol XML from a plain file and plate definition XML from inside an archive.
 * Each test writes its input under a new random folder in the temp directory, reads it back
 * through ProtocolFileAccess, and deletes the folder at the end.
 */
using System.IO;
using System.Xml;
using CommonLibrary;
using ProtocolAccess;
using Xunit;

namespace Base.Tests
{
    public class ProtocolFileTests
    {
        /// <summary>
        /// The root sets the default namespace "Valvatro", while the queries below use the prefix
        /// on:, so the test expects ProtocolFileAccess to bind on: to that namespace itself.
        /// </summary>
        private const string Protocol =
            "<Protocol xmlns=\"Valvatro\"><ProcedureSteps>" +
            "<Step Type=\"Pressure\"><Duration>10</Duration></Step>" +
            "<Step Type=\"Temperature\"><Duration>20</Duration></Step>" +
            "</ProcedureSteps></Protocol>";

        [Fact]
        public void ExportedProtocolIsReadBackByItsPaths()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "protocol.xml");
            File.WriteAllText(file, Protocol);

            XmlNodeList steps = ProtocolFileAccess.ReadXMLFileForMultiple(file, "//on:ProcedureSteps/on:Step");
            Assert.Equal(2, steps.Count);
            Assert.Equal("Temperature", steps[1].Attributes["Type"].Value);
            // The same path as above, but here a single node is expected: the first matching step,
            // whose Duration is 10.
            XmlNode first = ProtocolFileAccess.ReadXMLFile(file, "//on:ProcedureSteps/on:Step");
            Assert.Equal("10", first["Duration"].InnerText);
            // A missing protocol file is expected to give null, whereas a missing plate archive
            // below is expected to throw FileNotFoundException.
            Assert.Null(ProtocolFileAccess.ReadXMLFile(Path.Combine(dir, "missing.xml"), "//on:Step"));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void PlateDefinitionIsReadFromInsideItsArchive()
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            string content = Path.Combine(dir, "content");
            Directory.CreateDirectory(content);
            File.WriteAllText(Path.Combine(content, "PlateDefinition.xml"), "<PlateDefinition Name=\"Plate A\"/>");
            string archive = Path.Combine(dir, "PlateA.PlateDefinition");
            // The ZipHelper object is not kept: the test relies on construction alone writing the
            // content folder into the archive file.
            new ZipHelper(archive, content);

            XmlDocument doc = ProtocolFileAccess.ReadPlateDefinitionDocument(archive, "PlateDefinition.xml");
            Assert.Equal("Plate A", doc.DocumentElement.GetAttribute("Name"));
            Assert.Throws<FileNotFoundException>(() => ProtocolFileAccess.ReadPlateDefinitionDocument(Path.Combine(dir, "none"), "PlateDefinition.xml"));
            Directory.Delete(dir, true);
        }
    }
}
