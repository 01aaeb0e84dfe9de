namespace CommonLibrary
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Windows.Media.Imaging;
    using System.Xml;
    using Ionic.Zip;

    /// <summary>
    /// A class to represent functionality for opening and manipulating Zip Archives.
    /// </summary>
    public class ZipHelper
    {
        private ZipFile mZF;

        /// <summary>
        /// Works with an existing Zip Archive.
        /// </summary>
        /// <param name="filename">Filename or path of Zip Archive.</param>
        public ZipHelper(string filename)
        {
            this.mZF = ZipFile.Read(filename);
        }

        /// <summary>
        /// Work with a that will have contents initialized from a directory supplied.
        ///  </summary> 
        /// <param name="filename">Filename or path of Zip Archive.</param>
        /// <param name="initializeFromDirContents">Directory to initialize Zip contents from.</param>
        public ZipHelper(string filename, string initializeFromDirContents)
        {
            // The false argument leaves the folder's own name out of the entry paths, so entries
            // sit at the archive root. This call throws if an archive already exists at filename.
            System.IO.Compression.ZipFile.CreateFromDirectory(initializeFromDirContents, filename, System.IO.Compression.CompressionLevel.Fastest, false, new FilenameEntryEncoder());
            // The new archive is reopened through DotNetZip so every other member works on the
            // same ZipFile object.
            this.mZF = ZipFile.Read(filename);
            this.mZF.Save();
        }
        
        /// <summary>
        /// Works with a Zip Archive specified as a stream.
        /// </summary>
        /// <param name="stream">Contents of a Zip Archive represented as a stream</param>
        public ZipHelper(Stream stream)
        {
            this.mZF = ZipFile.Read(stream);
        }

        /// <summary>
        /// Adds a file with the content passed in as a byte array.  
        /// </summary>
        /// <param name="ZipFileName">Filename or path of Zip Archive to add file to.</param>
        /// <param name="filename">Filename or path of file stored in Zip Archive to add to.</param>
        /// <param name="stream">Byte array representing the contents of the file to add</param>
        public void AddFile(string ZipFileName, string filename, byte[] stream)
        {
            if (!this.mZF.ContainsEntry(filename))
            {
                this.mZF.AddEntry(filename, stream);
                // Save writes to ZipFileName, which need not be the path the archive was opened
                // from.
                this.mZF.Save(ZipFileName);
            }
            else
            {
                // DotNetZip's AddEntry throws when an entry with that name already exists, so the
                // old entry has to be removed before the new bytes are added.
                this.mZF.RemoveEntry(filename);
                this.mZF.Save(ZipFileName);
                this.mZF.AddEntry(filename, stream);
                this.mZF.Save(ZipFileName);
            }
        }

        /// <summary>
        /// Appends a file with the content passed in as a byte array. 
        /// </summary>
        /// <param name="ZipFileName">Filename or path of Zip Archive to add file to.</param>
        /// <param name="filename">Filename or path of file stored in Zip Archive to add to.</param>
        /// <param name="stream">Byte array representing the contents of the file to add</param>
        public void AppendText(string ZipFileName, string filename, byte[] stream)
        {
            if (this.mZF.ContainsEntry(filename))
            {
                // UpdateEntry replaces the entry's whole content rather than adding to it. When
                // the entry is absent, nothing is changed or saved.
                this.mZF.UpdateEntry(filename, stream);
                this.mZF.Save(ZipFileName);
            }
        }

        /// <summary>
        /// Returns an Image from a Zip Archive as a BitmapImage
        /// </summary>
        /// <param name="pathOfImageFileInZipArchive">Path to the image in Zip Archive e.g. Images\\pic001.jpg</param>
        /// <returns>BitmapImage holding the image specified. Null if the image is not found.</returns>
        public BitmapImage GetImage(string pathOfImageFileInZipArchive)
        {
            BitmapImage bImageToReturn = null;

            if (this.mZF.ContainsEntry(pathOfImageFileInZipArchive))
            {
                MemoryStream mStream = new MemoryStream();
                ZipEntry entry = this.mZF[pathOfImageFileInZipArchive];
                entry.Extract(mStream);

                bImageToReturn = new BitmapImage();
                // The decoder gets its own stream positioned at zero, because Extract leaves
                // mStream positioned at its end.
                using (MemoryStream mStreamLoadImage = new MemoryStream(mStream.ToArray()))
                {
                    bImageToReturn.BeginInit();
                    bImageToReturn.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                    // OnLoad makes EndInit decode the whole stream, so the image stays valid after
                    // the using block disposes the stream.
                    bImageToReturn.CacheOption = BitmapCacheOption.OnLoad;
                    bImageToReturn.StreamSource = mStreamLoadImage;
                    bImageToReturn.EndInit();
                    // A frozen bitmap can be used from threads other than the one that created it.
                    bImageToReturn.Freeze();
                }
            }

            return bImageToReturn;
        }

        /// <summary>
        /// Get a text file out of a Zip Archive as a string
        /// </summary>
        /// <param name="pathOfTextFileInZipArchive">Path to text file e.g. Documents\\Document1.txt</param>
        /// <returns>String holding the contents of the text file.  Null if the text file is not found.</returns>
        public string GetTextFile(string pathOfTextFileInZipArchive)
        {
            string returnString = null;
            var jj = this.mZF.Entries;

            if (this.mZF.ContainsEntry(pathOfTextFileInZipArchive))
            {
                MemoryStream mStream = new MemoryStream();
                ZipEntry entry = this.mZF[pathOfTextFileInZipArchive];
                entry.Extract(mStream);

                // Extract leaves the position at the end, so without this rewind ReadToEnd would
                // return an empty string.
                mStream.Position = 0;
                // With no encoding given, the reader assumes UTF-8 unless a byte order mark says
                // otherwise.
                StreamReader sReader = new StreamReader(mStream);

                returnString = sReader.ReadToEnd();
            }

            return returnString;
        }

        /// <summary>
        /// Gets a Xml Document out of the Zip Archive.
        /// </summary>
        /// <param name="pathOfXmlFileInZipArchive">Path to xml file e.g. Styles\\styles.xml</param>
        /// <returns>Xml Document holding the id xml Document stored in the path parameter</returns>
        public XmlDocument GetXmlDocument(string pathOfXmlFileInZipArchive)
        {
            XmlDocument xDocToReturn = new XmlDocument();
            // With no resolver, DTDs and other external resources referenced by the XML are never
            // fetched.
            xDocToReturn.XmlResolver = null;
            string xmlDocAsString = this.GetTextFile(pathOfXmlFileInZipArchive);

            // When the entry is missing or empty, an empty XmlDocument is returned rather than
            // null.
            if (!string.IsNullOrEmpty(xmlDocAsString))
            {
                xDocToReturn.LoadXml(xmlDocAsString);
            }

            return xDocToReturn;
        }

        /// <summary>
        /// Returns file from Zip Archive as byte array.
        /// </summary>
        /// <param name="pathOfBinaryFileInZipArchive">Path to file e.g. APK\\assets\\example001.txt</param>
        /// <returns>Byte array holding binary contents of the path specified</returns>
        public byte[] GetBinaryFile(string pathOfBinaryFileInZipArchive)
        {
            byte[] bytesToReturn = null;

            if (this.mZF.ContainsEntry(pathOfBinaryFileInZipArchive))
            {
                MemoryStream mStream = new MemoryStream();
                ZipEntry entry = this.mZF[pathOfBinaryFileInZipArchive];
                entry.Extract(mStream);

                mStream.Position = 0;

                bytesToReturn = mStream.ToArray();
            }

            return bytesToReturn;
        }

        public bool ContainsEntry(string pathOfEntry)
        {
            return this.mZF.ContainsEntry(pathOfEntry);
        }

        /// <summary>
        /// Searchs the Zip Archive and returns all files that match the extension specified.
        /// The filenames returned can then be used to pass into the GetXXXX file functions.
        /// </summary>
        /// <param name="extension">Extension to search on e.g. ".png"</param>
        /// <returns>List of filenames that match the search criteria specified in the parameter</returns>
        public List<string> FindFilesEndingWith(string extension)
        {
            List<string> returnStrings = new List<string>();

            foreach (var file in this.mZF.Entries)
            {
                // The match ignores case, so ".PNG" also matches. An extension given without a dot
                // matches any name ending in those letters.
                if (file.FileName.EndsWith(extension, StringComparison.InvariantCultureIgnoreCase))
                {
                    returnStrings.Add(file.FileName);
                }
            }

            return returnStrings;
        }

        public void Dispose()
        {
            this.mZF.Dispose();
        }
    }
}
