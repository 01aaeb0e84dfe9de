/*
 * Reads each embedded script from the assembly manifest under the name
 * InstrumentScriptHandler.Resources. followed by its file name, and returns its bytes.
 */
using System.IO;

namespace InstrumentScriptHandler.Properties
{
    /// <summary>
    /// The embedded scripts (Resources/*.onixscript, embedded by the project file), as file
    /// resources read into byte arrays.
    /// </summary>
    internal class Resources
    {
        internal static byte[] InstrumentSelfCheck
        {
            get { return GetFile("InstrumentSelfCheck.onixscript"); }
        }

        internal static byte[] ManifoldSelfCheck
        {
            get { return GetFile("ManifoldSelfCheck.onixscript"); }
        }

        internal static byte[] CleaningSequenceScript
        {
            get { return GetFile("CleaningSequenceScript.onixscript"); }
        }

        internal static byte[] DryingSequenceScript
        {
            get { return GetFile("DryingSequenceScript.onixscript"); }
        }

        /// <summary>
        /// Each property read opens the resource again and returns a new array, so a caller may
        /// change the array without affecting later reads.
        /// </summary>
        private static byte[] GetFile(string name)
        {
            using (Stream stream = typeof(Resources).Assembly.GetManifestResourceStream("InstrumentScriptHandler.Resources." + name))
            using (MemoryStream memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                return memory.ToArray();
            }
        }
    }
}
