// Replaces Syncfusion.DocIO.DLS.WTextBody, WParagraph, WTextRange, WField and the paragraph format classes of
// Syncfusion.DocIO.Base: a text body is a list of paragraphs and tables; a paragraph is a list of items
// (text runs, line breaks, pictures, fields) with alignment, tab stops and a page break after it.
using System.Collections.Generic;
using System.Drawing;

namespace Syncfusion.DocIO.DLS
{
    public class WTextBody
    {
        private readonly List<object> m_items = new List<object>();

        internal WTextBody(WordDocument document)
        {
            Document = document;
        }

        internal WordDocument Document { get; }

        /// <summary>The paragraphs (WParagraph) and tables (WTable) in document order.</summary>
        internal IList<object> ChildEntities => m_items;

        public WParagraph AddParagraph()
        {
            WParagraph paragraph = new WParagraph(Document);
            m_items.Add(paragraph);
            return paragraph;
        }

        public IWTable AddTable()
        {
            WTable table = new WTable(Document);
            m_items.Add(table);
            return table;
        }
    }

    public class WParagraph
    {
        private readonly List<object> m_items = new List<object>();

        internal WParagraph(WordDocument document)
        {
            Document = document;
            ParagraphFormat = new WParagraphFormat();
        }

        internal WordDocument Document { get; }
        public WParagraphFormat ParagraphFormat { get; }
        /// <summary>Name of the applied paragraph style, or null.</summary>
        internal string StyleName { get; private set; }

        /// <summary>The items in order: WTextRange (WField included), WBreak, WPicture.</summary>
        internal IList<object> ChildEntities => m_items;

        public IWTextRange AppendText(string text)
        {
            WTextRange range = new WTextRange(Document, text);
            m_items.Add(range);
            return range;
        }

        /// <summary>
        /// Returns nothing here, as does AppendPicture below; Syncfusion's WParagraph returns the
        /// break and the picture it appends, so code that keeps them to change them later has
        /// nothing to hold on to.
        /// </summary>
        public void AppendBreak(BreakType breakType)
        {
            m_items.Add(new WBreak(breakType));
        }

        public void AppendPicture(Image image)
        {
            m_items.Add(new WPicture(image));
        }

        public IWField AppendField(string fieldName, FieldType fieldType)
        {
            WField field = new WField(Document, fieldName, fieldType);
            m_items.Add(field);
            return field;
        }

        public void ApplyStyle(string styleName)
        {
            StyleName = styleName;
        }
    }

    /// <summary>
    /// Offers only ApplyCharacterFormat here; Syncfusion's IWTextRange also has the Text and
    /// CharacterFormat properties for reading or changing a run after it is appended.
    /// </summary>
    public interface IWTextRange
    {
        void ApplyCharacterFormat(WCharacterFormat format);
    }

    public interface IWField : IWTextRange
    {
    }

    internal class WTextRange : IWTextRange
    {
        public WTextRange(WordDocument document, string text)
        {
            Text = text;
            CharacterFormat = new WCharacterFormat(document);
        }

        internal string Text { get; }
        internal WCharacterFormat CharacterFormat { get; }

        public void ApplyCharacterFormat(WCharacterFormat format)
        {
            CharacterFormat.CopyFrom(format);
        }
    }

    internal class WField : WTextRange, IWField
    {
        public WField(WordDocument document, string fieldName, FieldType fieldType) : base(document, fieldName)
        {
            FieldType = fieldType;
        }

        internal FieldType FieldType { get; }
    }

    internal class WBreak
    {
        public WBreak(BreakType breakType)
        {
            BreakType = breakType;
        }

        internal BreakType BreakType { get; }
    }

    internal class WPicture
    {
        public WPicture(Image image)
        {
            Image = image;
        }

        internal Image Image { get; }
    }

    public class WParagraphFormat
    {
        internal WParagraphFormat()
        {
            Tabs = new TabCollection();
        }

        public HorizontalAlignment HorizontalAlignment { get; set; }
        public bool PageBreakAfter { get; set; }
        public TabCollection Tabs { get; }
    }

    public class TabCollection
    {
        private readonly List<Tab> m_tabs = new List<Tab>();

        internal IList<Tab> Items => m_tabs;

        /// <summary>
        /// Returns nothing here, whereas Syncfusion's TabCollection.AddTab returns the Tab it
        /// creates.
        /// </summary>
        public void AddTab(float position, TabJustification justification, TabLeader leader)
        {
            m_tabs.Add(new Tab(position, justification, leader));
        }
    }

    internal class Tab
    {
        public Tab(float position, TabJustification justification, TabLeader leader)
        {
            Position = position;
            Justification = justification;
            TabLeader = leader;
        }

        internal float Position { get; }
        internal TabJustification Justification { get; }
        internal TabLeader TabLeader { get; }
    }
}
