using System;
using System.IO;
using System.Windows;
using System.Windows.Resources;

namespace CommonLibrary
{
    /// <summary>
    /// Reads a resource embedded in the running WPF application (a pack://application URI, for
    /// example the firmware image Resources/ValvatroGen2-MAIN.hex of the client executable).
    /// </summary>
    public static class ResourceHelper
    {
        public static byte[] ReadStreamFromResource(Uri resourceUri)
        {
            StreamResourceInfo info = Application.GetResourceStream(resourceUri);
            using (Stream stream = info.Stream)
            using (MemoryStream buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }
    }
}
