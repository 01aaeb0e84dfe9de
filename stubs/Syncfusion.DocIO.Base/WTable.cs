// Replaces Syncfusion.DocIO.DLS.IWTable, WTable, WTableRow, WTableCell and RowFormat of Syncfusion.DocIO.Base:
// a table of rows of cells, each cell with its own width, laid out by ResetCells and merged across or down.
using System.Collections.Generic;
using System.Drawing;

namespace Syncfusion.DocIO.DLS
{
    public interface IWTable
    {
        WTableCell this[int row, int column] { get; }
        WTableRow FirstRow { get; }
        void ResetCells(int rowsNum, int columnsNum, RowFormat format, float cellWidth);
        void ApplyHorizontalMerge(int rowIndex, int startCellIndex, int endCellIndex);
        void ApplyVerticalMerge(int columnIndex, int startRowIndex, int endRowIndex);
    }

    internal class WTable : IWTable
    {
        private readonly List<WTableRow> m_rows = new List<WTableRow>();

        public WTable(WordDocument document)
        {
            Document = document;
        }

        internal WordDocument Document { get; }
        internal IList<WTableRow> Rows => m_rows;
        public WTableRow FirstRow => m_rows.Count > 0 ? m_rows[0] : null;

        public WTableCell this[int row, int column] => m_rows[row].Cells[column];

        /// <summary>Drops all rows and lays out rowsNum rows of columnsNum cells of cellWidth points, all in the given row format.</summary>
        public void ResetCells(int rowsNum, int columnsNum, RowFormat format, float cellWidth)
        {
            m_rows.Clear();
            for (int r = 0; r < rowsNum; r++)
            {
                WTableRow row = new WTableRow(format);
                for (int c = 0; c < columnsNum; c++)
                    row.Cells.Add(new WTableCell(Document, cellWidth));
                m_rows.Add(row);
            }
        }

        public void ApplyHorizontalMerge(int rowIndex, int startCellIndex, int endCellIndex)
        {
            List<WTableCell> cells = m_rows[rowIndex].Cells;
            cells[startCellIndex].CellFormat.HorizontalMerge = CellMerge.Start;
            for (int c = startCellIndex + 1; c <= endCellIndex; c++)
                cells[c].CellFormat.HorizontalMerge = CellMerge.Continue;
        }

        public void ApplyVerticalMerge(int columnIndex, int startRowIndex, int endRowIndex)
        {
            m_rows[startRowIndex].Cells[columnIndex].CellFormat.VerticalMerge = CellMerge.Start;
            for (int r = startRowIndex + 1; r <= endRowIndex; r++)
                m_rows[r].Cells[columnIndex].CellFormat.VerticalMerge = CellMerge.Continue;
        }
    }

    public class WTableRow
    {
        internal WTableRow(RowFormat format)
        {
            RowFormat = format;
            Cells = new List<WTableCell>();
        }

        internal RowFormat RowFormat { get; }
        public List<WTableCell> Cells { get; }
    }

    public class WTableCell : WTextBody
    {
        internal WTableCell(WordDocument document, float width) : base(document)
        {
            Width = width;
            CellFormat = new CellFormat();
        }

        /// <summary>Width in points.</summary>
        public float Width { get; set; }
        public CellFormat CellFormat { get; }
    }

    public class CellFormat
    {
        internal CellFormat() { }

        /// <summary>Shading behind the cell; Color.Empty for none.</summary>
        public Color BackColor { get; set; }
        internal CellMerge HorizontalMerge { get; set; }
        internal CellMerge VerticalMerge { get; set; }
    }

    public class RowFormat
    {
        public RowFormat()
        {
            Borders = new Borders();
            Paddings = new Paddings();
        }

        public Borders Borders { get; }
        public Paddings Paddings { get; }
        /// <summary>Set by callers; the cells keep the widths they are given.</summary>
        public bool IsAutoResized { get; set; }
    }

    public class Borders
    {
        public BorderStyle BorderType { get; set; }
    }

    public class Paddings
    {
        /// <summary>Space in points between a cell's left border and its text.</summary>
        public float Left { get; set; }
    }
}
