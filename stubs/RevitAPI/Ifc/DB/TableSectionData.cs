// Stand-in for Revit's API (Autodesk.Revit.DB): one section of a schedule's table: its cells, column widths and row heights.
namespace Autodesk.Revit.DB;

public partial class TableSectionData
{
    private readonly (CellType Type, string Text, ElementId ParamId)[,] _cells;
    private readonly double[] _widths;
    private readonly double[] _heights;

    /// <summary>A section of empty text cells, each column one inch wide and each row a quarter inch high.</summary>
    internal TableSectionData(int rows, int columns)
    {
        _cells = new (CellType, string, ElementId)[rows, columns];
        for (int row = 0; row < rows; row++)
            for (int column = 0; column < columns; column++)
                _cells[row, column] = (CellType.Text, string.Empty, ElementId.InvalidElementId);
        _widths = Enumerable.Repeat(1.0 / 12.0, columns).ToArray();
        _heights = Enumerable.Repeat(1.0 / 48.0, rows).ToArray();
    }

    public int NumberOfRows => _cells.GetLength(0);
    public int NumberOfColumns => _cells.GetLength(1);
    public int FirstRowNumber => 0;
    public int LastRowNumber => NumberOfRows - 1;
    public int FirstColumnNumber => 0;
    public int LastColumnNumber => NumberOfColumns - 1;

    public CellType GetCellType(int row, int column) => Cell(row, column).Type;
    public string GetCellText(int row, int column) => Cell(row, column).Text;
    public ElementId GetCellParamId(int row, int column) => Cell(row, column).ParamId;

    public double GetColumnWidth(int column) => _widths[Column(column)];
    public double GetRowHeight(int row) => _heights[Row(row)];

    private (CellType Type, string Text, ElementId ParamId) Cell(int row, int column) => _cells[Row(row), Column(column)];

    private int Row(int row) => row >= 0 && row < NumberOfRows ? row
        : throw new Autodesk.Revit.Exceptions.ArgumentException($"Row {row} is not in the section.");

    private int Column(int column) => column >= 0 && column < NumberOfColumns ? column
        : throw new Autodesk.Revit.Exceptions.ArgumentException($"Column {column} is not in the section.");
}
