// Replaces Syncfusion.Pdf.PdfDocument of Syncfusion.Pdf.Base: a finished PDF (here a PdfSharpCore document,
// made by Syncfusion.DocToPDFConverter.Base) that is written to a stream or a file.
using System.IO;
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Syncfusion.DocToPDFConverter.Base")]

namespace Syncfusion.Pdf
{
    public class PdfDocument
    {
        private readonly PdfSharpCore.Pdf.PdfDocument m_document;

        internal PdfDocument(PdfSharpCore.Pdf.PdfDocument document)
        {
            m_document = document;
        }

        /// <summary>Writes the PDF to the stream and leaves the stream open.</summary>
        public void Save(Stream stream)
        {
            m_document.Save(stream, false);
        }

        /// <summary>Writes the PDF to the file, replacing it.</summary>
        public void Save(string fileName)
        {
            m_document.Save(fileName);
        }
    }
}
