// Replaces the enumerations of Syncfusion.DocIO.Base (namespaces Syncfusion.DocIO and Syncfusion.DocIO.DLS)
// that ExperimentReport names: only the members it uses.
namespace Syncfusion.DocIO
{
    /// <summary>Kind of field a paragraph holds; FieldPage shows the number of the page it is printed on.</summary>
    public enum FieldType { FieldPage }
}

namespace Syncfusion.DocIO.DLS
{
    public enum HorizontalAlignment { Left, Center }

    /// <summary>Cleared: no lines; Hairline: the thinnest visible line.</summary>
    public enum BorderStyle { Cleared, Hairline }

    public enum BreakType { LineBreak }

    public enum TabJustification { Centered, Right }

    public enum TabLeader { NoLeader }

    /// <summary>How a table cell takes part in a merge: it opens one or continues the one before it.</summary>
    internal enum CellMerge { None, Start, Continue }
}
