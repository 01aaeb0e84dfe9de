/*
 * Checks that INIFile values written by one instance are read by another, and that reads of
 * missing keys return the given default.
 */
using System.IO;
using ConfigAccess;
using Xunit;

namespace Base.Tests
{
    public class SettingsTests
    {
        [Fact]
        public void ValuesWrittenAreReadBackAndMissingKeysGiveTheDefault()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");
            INIFile ini = new INIFile(path);
            ini.IniWriteValue("Automation", "WebServicePort", "8888");
            ini.IniWriteValue("GasName", "GasA", "Nitrogen");
            // A second write to the same key replaces the value, so 9001 is read and not 8888.
            ini.IniWriteValue("Automation", "WebServicePort", "9001");

            INIFile reread = new INIFile(path);
            // Section and key are given here in lower case, so lookups are expected to ignore
            // case.
            Assert.Equal("9001", reread.IniReadValue("automation", "webserviceport", ""));
            Assert.Equal("Nitrogen", reread.IniReadValue("GasName", "GasA", ""));
            Assert.Equal("False", reread.IniReadValue("Automation", "IsOCXServerEnabled", "False"));
            Assert.Equal("none", reread.IniReadValue("NoSuchSection", "Key", "none"));

            // Writing null is expected to remove the key. The second instance then returns the
            // default, so its reads must reflect the file as it is now.
            ini.IniWriteValue("GasName", "GasA", null);
            Assert.Equal("gone", reread.IniReadValue("GasName", "GasA", "gone"));
            File.Delete(path);
        }
    }
}
