// Replaces Syncfusion.DocIO.DLS.WordDocument, WSection and the style classes of Syncfusion.DocIO.Base:
// a document of sections (body, header, footer, page setup) and named paragraph styles.
using System;
using System.Collections.Generic;

namespace Syncfusion.DocIO.DLS
{
    public class WordDocument
    {
        private readonly List<WSection> m_sections = new List<WSection>();

        public WordDocument()
        {
            Styles = new StyleCollection();
        }

        public StyleCollection Styles { get; }

        internal IList<WSection> Sections => m_sections;

        public IWSection AddSection()
        {
            WSection section = new WSection(this);
            m_sections.Add(section);
            return section;
        }

        public WParagraphStyle AddParagraphStyle(string name)
        {
            WParagraphStyle style = new WParagraphStyle(this, name);
            Styles.Add(style);
            return style;
        }
    }

    public interface IWSection
    {
        WTextBody Body { get; }
        WHeadersFooters HeadersFooters { get; }
        WPageSetup PageSetup { get; }
    }

    internal class WSection : IWSection
    {
        internal WSection(WordDocument document)
        {
            Body = new WTextBody(document);
            HeadersFooters = new WHeadersFooters(document);
            PageSetup = new WPageSetup();
        }

        public WTextBody Body { get; }
        public WHeadersFooters HeadersFooters { get; }
        public WPageSetup PageSetup { get; }
    }

    public class WHeadersFooters
    {
        internal WHeadersFooters(WordDocument document)
        {
            Header = new HeaderFooter(document);
            Footer = new HeaderFooter(document);
        }

        /// <summary>Printed at the top of every page of the section.</summary>
        public HeaderFooter Header { get; }
        /// <summary>Printed at the bottom of every page of the section.</summary>
        public HeaderFooter Footer { get; }
    }

    public class HeaderFooter : WTextBody
    {
        internal HeaderFooter(WordDocument document) : base(document) { }
    }

    public class WPageSetup
    {
        public bool DifferentFirstPage { get; set; }
        public bool DifferentOddAndEvenPages { get; set; }
    }

    public class StyleCollection
    {
        private readonly List<WParagraphStyle> m_styles = new List<WParagraphStyle>();

        internal void Add(WParagraphStyle style)
        {
            m_styles.Add(style);
        }

        /// <summary>The style with this name, or null.</summary>
        public WParagraphStyle FindByName(string name)
        {
            return m_styles.Find(s => string.Equals(s.Name, name, StringComparison.Ordinal));
        }
    }

    public class WParagraphStyle
    {
        internal WParagraphStyle(WordDocument document, string name)
        {
            Name = name;
            CharacterFormat = new WCharacterFormat(document);
        }

        public string Name { get; }
        public WCharacterFormat CharacterFormat { get; }
    }

    /// <summary>
    /// Font of a run of text. A property never set stays null and is taken from the paragraph's style.
    /// </summary>
    public class WCharacterFormat
    {
        private string m_fontName;
        private float? m_fontSize;
        private System.Drawing.Color? m_textColor;
        private bool? m_bold;

        public WCharacterFormat(WordDocument document) { }

        public string FontName { get => m_fontName; set => m_fontName = value; }
        public float FontSize { get => m_fontSize ?? 10f; set => m_fontSize = value; }
        public System.Drawing.Color TextColor { get => m_textColor ?? System.Drawing.Color.Black; set => m_textColor = value; }
        public bool Bold { get => m_bold ?? false; set => m_bold = value; }

        /// <summary>Takes over every property set on the other format.</summary>
        internal void CopyFrom(WCharacterFormat other)
        {
            if (other.m_fontName != null) m_fontName = other.m_fontName;
            if (other.m_fontSize.HasValue) m_fontSize = other.m_fontSize;
            if (other.m_textColor.HasValue) m_textColor = other.m_textColor;
            if (other.m_bold.HasValue) m_bold = other.m_bold;
        }
    }
}
