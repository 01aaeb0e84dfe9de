using System.Text;

namespace CommonLibrary
{
    /// <summary>
    /// Entry-name encoding for ZipFile.CreateFromDirectory: writes entry paths with forward
    /// slashes, as the zip format asks, whatever the machine's path separator.
    /// </summary>
    public class FilenameEntryEncoder : UTF8Encoding
    {
        public FilenameEntryEncoder()
            : base(true)
        {
        }

        public override byte[] GetBytes(string s)
        {
            return base.GetBytes(s.Replace("\\", "/"));
        }
    }
}
