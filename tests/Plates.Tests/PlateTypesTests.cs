/*
 * Checks how the plate-type view model reads and writes the chosen plate definitions kept under
 * AvailablePlateNames/PlateNames in the user's INI file. Each test first sets that saved list
 * through SavedPlates, then builds and initializes a view model and checks its table rows. The
 * second test also checks the list written back on OK.
 */
using System;
using System.IO;
using System.Linq;
using ConfigAccess;
using PlatesConfigurationView;
using Xunit;

namespace Plates.Tests
{
    public class PlateTypesTests
    {
        private const string FullName = "M04S - Perfusion Plate 4 x 2 Wells";

        static PlateTypesTests()
        {
            // The settings (INI) file goes to a folder of this run, not the user's.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Path.GetTempPath(), "PlatesTests_" + Guid.NewGuid().ToString("N")));
        }

        /// <summary>
        /// Each get or set opens the INI file again, so a read sees what the view model wrote just
        /// before.
        /// </summary>
        private static string SavedPlates
        {
            get { return new INIFile(ConfigTool.GetUserINIPath()).IniReadValue("AvailablePlateNames", "PlateNames", ""); }
            set { new INIFile(ConfigTool.GetUserINIPath()).IniWriteValue("AvailablePlateNames", "PlateNames", value); }
        }

        [Fact]
        public void ShippedDefinitionsAreListedAndAllOfferedAtFirst()
        {
            SavedPlates = "";
            PlateTypesViewModel viewModel = new PlateTypesViewModel();
            viewModel.Initialize();

            Assert.False(viewModel.CheckErrorFlag);
            Assert.Single(viewModel.PlateTypes.Rows);
            Assert.Equal(FullName, viewModel.PlateTypes.Rows[0]["PlateFullName"]);
            // An empty saved list is expected to come back holding every shipped definition.
            // Entries are sorted before comparing, so their saved order doesn't matter.
            Assert.Equal(
                new[] { FullName + "/Basic/M04S-Basic.PlateDefinition", FullName + "/XT/M04S-XT.PlateDefinition" },
                SavedPlates.Split(',').OrderBy(p => p));
        }

        [Fact]
        public void SavedChoiceIsShownCheckedAndSavedAgain()
        {
            // A saved entry is "full name/manifold/file", and several entries are joined with
            // commas.
            SavedPlates = FullName + "/XT/M04S-XT.PlateDefinition";
            PlateTypesViewModel viewModel = new PlateTypesViewModel();
            viewModel.Initialize();

            Assert.Equal(true, viewModel.PlateTypes.Rows[0]["XT"]);
            Assert.Equal(false, viewModel.PlateTypes.Rows[0]["Basic"]);

            // Swapping the two check boxes and pressing OK should leave only the Basic entry
            // saved.
            viewModel.PlateTypes.Rows[0]["Basic"] = true;
            viewModel.PlateTypes.Rows[0]["XT"] = false;
            viewModel.ExecuteOkCommand(null);
            Assert.Equal(FullName + "/Basic/M04S-Basic.PlateDefinition", SavedPlates);
        }
    }
}
