// Part of the stand-in for Syncfusion.DocIO.Base (assembly attributes): lets the PDF conversion stand-in
// (Syncfusion.DocToPDFConverter.Base) read the document model that this assembly keeps internal.
using System.Runtime.CompilerServices;

[assembly: InternalsVisibleTo("Syncfusion.DocToPDFConverter.Base")]
