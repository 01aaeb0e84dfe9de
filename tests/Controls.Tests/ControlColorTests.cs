using System;
using System.IO;
using System.Reflection;
using ConfigAccess;
using Falcon_2Plate_Control;
using Xunit;

namespace Controls.Tests
{
    /// <summary>
    /// The controls read the client's valve colours from the INI settings (UseValvatro2AppColors and
    /// the unit view's constructor go through GetDefaultColor). The controls themselves don't construct
    /// under Mono (PlateInfo holds WPF images), so the reader is called as they call it.
    /// </summary>
    public class ControlColorTests
    {
        private static int ReadColor(Type control, string value)
        {
            string ini = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".ini");
            INIFile iniFile = new INIFile(ini);
            iniFile.IniWriteValue("UserValveColors", "V1", value);
            MethodInfo reader = control.GetMethod("GetDefaultColor", BindingFlags.NonPublic | BindingFlags.Static);
            try
            {
                return (int)reader.Invoke(null, new object[] { iniFile, "UserValveColors", "V1" });
            }
            finally
            {
                File.Delete(ini);
            }
        }

        [Fact]
        public void BothControlsReadTheIniColourAsOpaqueArgb()
        {
            // 0x123456 as the client stores it (R*65536 + G*256 + B).
            Assert.Equal(unchecked((int)0xFF123456), ReadColor(typeof(VALVATRO2PlateControl), "1193046"));
            Assert.Equal(unchecked((int)0xFF123456), ReadColor(typeof(VALVATRO2UnitView), "1193046"));
        }
    }
}
