// Stand-in of AutoCAD's Autodesk.AutoCAD.DatabaseServices table entity and table styles (acdbmgd):
// a grid of text cells with row heights, column widths and merges, laid out from its position along its direction.
using System.Collections.Generic;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using AcException = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum CellAlignment { TopLeft = 1, TopCenter = 2, TopRight = 3, MiddleLeft = 4, MiddleCenter = 5, MiddleRight = 6, BottomLeft = 7, BottomCenter = 8, BottomRight = 9 }
    public enum RowType { Unknown = 0, DataRow = 1, TitleRow = 2, HeaderRow = 4 }
    public enum RotationAngle { Degrees000 = 0, Degrees090 = 1, Degrees180 = 2, Degrees270 = 3 }

    public partial class TableStyle : DBObject
    {
        /// <summary>
        /// These three setters store nothing in this stub, unlike AutoCAD, whose table style keeps
        /// the line weight, text style and alignment for the given row types.
        /// </summary>
        public void SetGridLineWeight(LineWeight weight, int gridLineTypes, int rowTypes) { }
        public void SetTextStyle(ObjectId textStyle, int rowTypes) { }
        public void SetAlignment(CellAlignment alignment, int rowTypes) { }
    }

    /// <summary>A block of cells; Cell, Row and Column are ranges of one cell, one row, one column.</summary>
    public partial class CellRange
    {
        internal CellRange(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn)
        {
            Table = table; TopRow = topRow; LeftColumn = leftColumn; BottomRow = bottomRow; RightColumn = rightColumn;
        }

        internal Table Table { get; }
        public int TopRow { get; }
        public int LeftColumn { get; }
        public int BottomRow { get; }
        public int RightColumn { get; }

        public static CellRange Create(Table table, int topRow, int leftColumn, int bottomRow, int rightColumn) =>
            new CellRange(table, topRow, leftColumn, bottomRow, rightColumn);

        private IEnumerable<Table.CellData> Data()
        {
            for (int r = TopRow; r <= BottomRow; r++)
                for (int c = LeftColumn; c <= RightColumn; c++)
                    yield return Table.DataAt(r, c);
        }

        public CellAlignment? Alignment
        {
            get => Data().FirstOrDefault()?.Alignment;
            set { foreach (var d in Data()) d.Alignment = value ?? CellAlignment.TopLeft; }
        }

        public double? TextHeight
        {
            get => Data().FirstOrDefault()?.TextHeight;
            set { foreach (var d in Data()) d.TextHeight = value ?? 0; }
        }

        public string Style { get; set; }
    }

    public partial class Cell : CellRange
    {
        internal Cell(Table table, int row, int column) : base(table, row, column, row, column) { }
        public string TextString { get => Table.DataAt(TopRow, LeftColumn).Text; set => Table.DataAt(TopRow, LeftColumn).Text = value ?? ""; }
    }

    public partial class Row : CellRange
    {
        internal Row(Table table, int row) : base(table, row, 0, row, Math.Max(0, table.NumColumns - 1)) { }
    }

    public partial class Column : CellRange
    {
        internal Column(Table table, int column) : base(table, 0, column, Math.Max(0, table.NumRows - 1), column) { }
        public double Width { get => Table.ColumnWidths[LeftColumn]; set => Table.ColumnWidths[LeftColumn] = value; }
    }

    public partial class CellsCollection : CellRange
    {
        internal CellsCollection(Table table) : base(table, 0, 0, Math.Max(0, table.NumRows - 1), Math.Max(0, table.NumColumns - 1)) { }
        public Cell this[int row, int column] => Table.CheckCell(row, column);
    }

    public partial class RowsCollection
    {
        private readonly Table _table;
        internal RowsCollection(Table table) { _table = table; }
        public Row this[int index] => new Row(_table, index);
    }

    public partial class ColumnsCollection
    {
        private readonly Table _table;
        internal ColumnsCollection(Table table) { _table = table; }
        public Column this[int index] => new Column(_table, index);
    }

    public partial class Table : BlockReference
    {
        internal sealed class CellData : ICloneableState
        {
            public string Text = "";
            public CellAlignment Alignment = CellAlignment.TopLeft;
            public double TextHeight;
            public RotationAngle Rotation;
            public object CloneState() => MemberwiseClone();
        }

        private List<List<CellData>> _cells = new List<List<CellData>>();
        internal List<double> RowHeights = new List<double>();
        internal List<double> ColumnWidths = new List<double>();
        private List<int[]> _merges = new List<int[]>();

        public ObjectId TableStyle { get; set; }
        public Vector3d Direction { get; set; } = Vector3d.XAxis;
        public double HorizontalCellMargin { get; set; } = 0.06;
        public double VerticalCellMargin { get; set; } = 0.06;
        public int NumRows => RowHeights.Count;
        public int NumColumns => ColumnWidths.Count;
        public CellsCollection Cells => new CellsCollection(this);
        public RowsCollection Rows => new RowsCollection(this);
        public ColumnsCollection Columns => new ColumnsCollection(this);
        public double Height => RowHeights.Sum();

        public void SetSize(int rows, int columns)
        {
            if (rows < 1 || columns < 1) throw new AcException(ErrorStatus.InvalidInput, "table size");
            while (_cells.Count < rows) { _cells.Add(new List<CellData>()); RowHeights.Add(1); }
            while (_cells.Count > rows) { _cells.RemoveAt(_cells.Count - 1); RowHeights.RemoveAt(RowHeights.Count - 1); }
            while (ColumnWidths.Count < columns) ColumnWidths.Add(2.5);
            while (ColumnWidths.Count > columns) ColumnWidths.RemoveAt(ColumnWidths.Count - 1);
            foreach (var row in _cells)
            {
                while (row.Count < columns) row.Add(new CellData());
                while (row.Count > columns) row.RemoveAt(row.Count - 1);
            }
        }

        internal Cell CheckCell(int row, int column)
        {
            if (row < 0 || row >= NumRows || column < 0 || column >= NumColumns) throw new AcException(ErrorStatus.InvalidInput, $"cell {row},{column}");
            return new Cell(this, row, column);
        }

        internal CellData DataAt(int row, int column)
        {
            CheckCell(row, column);
            return _cells[row][column];
        }

        internal int[] MergeOf(int row, int column) =>
            _merges.FirstOrDefault(m => row >= m[0] && row <= m[2] && column >= m[1] && column <= m[3]);

        public void SetRowHeight(double height) { for (int i = 0; i < NumRows; i++) RowHeights[i] = height; }
        /// <summary>
        /// rowTypes is ignored here and every cell gets the height, unlike AutoCAD, which sets it
        /// only for the given row types.
        /// </summary>
        public void SetTextHeight(double height, int rowTypes) { foreach (var row in _cells) foreach (var c in row) c.TextHeight = height; }
        public void SetTextHeight(int row, int column, double height) => DataAt(row, column).TextHeight = height;
        public void SetTextRotation(int row, int column, RotationAngle angle) => DataAt(row, column).Rotation = angle;

        public void MergeCells(CellRange range)
        {
            if (range.BottomRow >= NumRows || range.RightColumn >= NumColumns) throw new AcException(ErrorStatus.InvalidInput, "merge range");
            _merges.Add(new[] { range.TopRow, range.LeftColumn, range.BottomRow, range.RightColumn });
        }

        public bool CanDeleteRows(int row, int count) => row >= 0 && count > 0 && row + count <= NumRows && count < NumRows;

        public void DeleteRows(int row, int count)
        {
            if (!CanDeleteRows(row, count)) throw new AcException(ErrorStatus.InvalidInput, "delete rows");
            _cells.RemoveRange(row, count);
            RowHeights.RemoveRange(row, count);
            _merges = _merges.Where(m => m[2] < row || m[0] >= row + count)
                .Select(m => m[0] >= row + count ? new[] { m[0] - count, m[1], m[2] - count, m[3] } : m).ToList();
        }

        /// <summary>Rows grow to hold their text (height plus the margins).</summary>
        public void GenerateLayout()
        {
            for (int r = 0; r < NumRows; r++)
            {
                double h = _cells[r].Select(c => c.TextHeight > 0 ? c.TextHeight : 0).DefaultIfEmpty(0).Max() + 2 * VerticalCellMargin;
                if (RowHeights[r] < h) RowHeights[r] = h;
            }
        }

        /// <summary>The four corners of a cell (its merge when asked), from the top-left position down the rows.</summary>
        public void GetCellExtents(int row, int column, bool isOuterCell, Point3dCollection points)
        {
            var m = MergeOf(row, column) ?? new[] { row, column, row, column };
            double x0 = ColumnWidths.Take(m[1]).Sum(), x1 = ColumnWidths.Take(m[3] + 1).Sum();
            double y0 = RowHeights.Take(m[0]).Sum(), y1 = RowHeights.Take(m[2] + 1).Sum();
            var dir = Direction.GetNormal();
            var down = new Vector3d(dir.Y, -dir.X, 0);
            points.Add(Position + dir * x0 + down * y0);
            points.Add(Position + dir * x1 + down * y0);
            points.Add(Position + dir * x1 + down * y1);
            points.Add(Position + dir * x0 + down * y1);
        }

        internal override IEnumerable<Point3d> ExtentPoints()
        {
            if (NumRows == 0) return new Point3d[0];
            var pts = new Point3dCollection();
            GetCellExtents(0, 0, true, pts);
            GetCellExtents(NumRows - 1, NumColumns - 1, true, pts);
            return pts;
        }

        public override void TransformBy(Matrix3d m)
        {
            var tip = (Position + Direction).TransformBy(m);
            Position = Position.TransformBy(m);
            Direction = (tip - Position).GetNormal();
        }

        internal override string Describe() =>
            FormattableString.Invariant($"table {NumRows}x{NumColumns} at {Position}: ") +
            string.Join(" / ", _cells.Select(r => string.Join(" | ", r.Select(c => c.Text))));
    }
}
