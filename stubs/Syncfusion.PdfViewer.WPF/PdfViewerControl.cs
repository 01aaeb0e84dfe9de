// Replaces Syncfusion.Windows.PdfViewer.PdfViewerControl of Syncfusion.PdfViewer.WPF.dll (no PDF renderer is
// served): a plain stand-in that loads the document from a file or stream, shows its name and page count, and
// hands it to the system's PDF viewer on "Open".
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace Syncfusion.Windows.PdfViewer
{
    public class PdfViewerControl : UserControl
    {
        private readonly TextBlock m_info = new TextBlock { Margin = new Thickness(8), TextWrapping = TextWrapping.Wrap };
        private readonly Button m_open = new Button { Content = "Open", Margin = new Thickness(8), Padding = new Thickness(8, 2, 8, 2), HorizontalAlignment = HorizontalAlignment.Left, IsEnabled = false };
        private byte[] m_document;
        private string m_documentPath;

        public PdfViewerControl()
        {
            var panel = new StackPanel();
            panel.Children.Add(m_info);
            panel.Children.Add(m_open);
            Content = panel;
            m_open.Click += (s, e) => OpenInSystemViewer();
        }

        /// <summary>Number of pages of the loaded document (0 before Load).</summary>
        public int PageCount { get; private set; }

        public void Load(string filePath)
        {
            m_documentPath = filePath;
            Show(File.ReadAllBytes(filePath), Path.GetFileName(filePath));
        }

        public void Load(Stream stream)
        {
            if (stream.CanSeek)
            {
                stream.Position = 0;
            }
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            m_documentPath = null;
            Show(copy.ToArray(), "PDF document");
        }

        private void Show(byte[] document, string name)
        {
            m_document = document;
            // Page objects are "/Type /Page" (not "/Pages") dictionaries.
            string text = Encoding.GetEncoding("ISO-8859-1").GetString(document);
            PageCount = Regex.Matches(text, @"/Type\s*/Page(?![a-zA-Z])").Count;
            m_info.Text = string.Format("{0} ({1} page{2})", name, PageCount, PageCount == 1 ? string.Empty : "s");
            m_open.IsEnabled = true;
        }

        private void OpenInSystemViewer()
        {
            if (m_document == null)
            {
                return;
            }
            string path = m_documentPath;
            if (path == null)
            {
                path = Path.Combine(Path.GetTempPath(), "PdfViewer_" + Guid.NewGuid().ToString("N") + ".pdf");
                File.WriteAllBytes(path, m_document);
            }
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
    }
}
