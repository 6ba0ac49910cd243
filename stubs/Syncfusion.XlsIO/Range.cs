// Stand-in for Syncfusion Essential XlsIO (not served: a paid licence), over ClosedXML: worksheets
// and cell ranges, with only the members the OrderService calls.
using System.Globalization;
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    /// <summary>
    /// A worksheet of a workbook.
    /// </summary>
    public interface IWorksheet
    {
        /// <summary>
        /// The sheet's cells; index it with an address such as "A1" or "A3:A4".
        /// </summary>
        IRange Range { get; }

        /// <summary>
        /// One range per row, from column A to the last used column, down to the last used row.
        /// </summary>
        IRange[] Rows { get; }

        /// <summary>
        /// One range per column, from row 1 to the last used row, across to the last used column.
        /// </summary>
        IRange[] Columns { get; }
    }

    /// <summary>
    /// One cell or a block of cells.
    /// </summary>
    public interface IRange
    {
        /// <summary>
        /// The range of the same sheet at the address, e.g. "C5" or "A3:A4".
        /// </summary>
        IRange this[string address] { get; }

        /// <summary>
        /// Gets the top-left cell's shown text; sets a string in every cell.
        /// </summary>
        string Text { get; set; }

        /// <summary>
        /// Gets the top-left cell's raw value as text ("" when empty); sets a string in every cell.
        /// </summary>
        string Value { get; set; }

        /// <summary>
        /// Sets a number in every cell.
        /// </summary>
        double Number { set; }

        /// <summary>
        /// Sets the number format of every cell, e.g. "#,##0".
        /// </summary>
        string NumberFormat { set; }

        /// <summary>
        /// Gets a style whose settings are written to every cell of the range; sets a named style's
        /// settings on every cell.
        /// </summary>
        IStyle CellStyle { get; set; }

        /// <summary>
        /// Address of the top-left cell, e.g. "C5".
        /// </summary>
        string Address { get; }

        /// <summary>
        /// True when no cell of the range holds a value.
        /// </summary>
        bool IsBlank { get; }

        /// <summary>
        /// Merges the cells of the range.
        /// </summary>
        void Merge();
    }

    internal class Worksheet : IWorksheet
    {
        private readonly IXLWorksheet sheet;

        internal Worksheet(IXLWorksheet sheet)
        {
            this.sheet = sheet;
        }

        public IRange Range => new Range(this.sheet.AsRange());

        public IRange[] Rows => this.Lines((last, i) => this.sheet.Range(i, 1, i, last.ColumnNumber), last => last.RowNumber);

        public IRange[] Columns => this.Lines((last, i) => this.sheet.Range(1, i, last.RowNumber, i), last => last.ColumnNumber);

        private IRange[] Lines(Func<IXLAddress, int, IXLRange> line, Func<IXLAddress, int> count)
        {
            IXLCell lastCell = this.sheet.LastCellUsed();
            if (lastCell == null)
            {
                return Array.Empty<IRange>();
            }

            return Enumerable.Range(1, count(lastCell.Address)).Select(i => (IRange)new Range(line(lastCell.Address, i))).ToArray();
        }
    }

    internal class Range : IRange
    {
        private readonly IXLRange range;

        internal Range(IXLRange range)
        {
            this.range = range;
        }

        public IRange this[string address] => new Range(this.range.Worksheet.Range(address));

        public string Text
        {
            get => this.range.FirstCell().GetFormattedString();
            set => this.range.Value = string.IsNullOrEmpty(value) ? Blank.Value : value;
        }

        public string Value
        {
            get => this.range.FirstCell().Value.ToString(CultureInfo.InvariantCulture);
            set => this.Text = value;
        }

        public double Number
        {
            set => this.range.Value = value;
        }

        public string NumberFormat
        {
            set => this.range.Style.NumberFormat.Format = value;
        }

        public IStyle CellStyle
        {
            get => new Style(this.range);
            set => ((Style)value).ApplyTo(this.range);
        }

        public string Address => this.range.FirstCell().Address.ToString();

        public bool IsBlank => !this.range.CellsUsed().Any();

        public void Merge()
        {
            this.range.Merge();
        }
    }
}
