// Stand-in for Syncfusion Essential XlsIO (not served: a paid licence), over ClosedXML: cell styles,
// borders and fonts, with only the members the OrderService calls.
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    /// <summary>
    /// Formatting of cells: a named style of the workbook, or the style of one range.
    /// </summary>
    public interface IStyle
    {
        /// <summary>
        /// The borders, by edge.
        /// </summary>
        IBorders Borders { get; }

        /// <summary>
        /// The font.
        /// </summary>
        IFont Font { get; }

        /// <summary>
        /// Sets whether text wraps within the cell.
        /// </summary>
        bool WrapText { set; }

        /// <summary>
        /// Sets the vertical alignment.
        /// </summary>
        ExcelVAlign VerticalAlignment { set; }

        /// <summary>
        /// Sets the horizontal alignment.
        /// </summary>
        ExcelHAlign HorizontalAlignment { set; }
    }

    /// <summary>
    /// The borders of a style.
    /// </summary>
    public interface IBorders
    {
        /// <summary>
        /// The border on the edge.
        /// </summary>
        IBorder this[ExcelBordersIndex index] { get; }
    }

    /// <summary>
    /// One border of a style.
    /// </summary>
    public interface IBorder
    {
        /// <summary>
        /// Sets the line style of the border.
        /// </summary>
        ExcelLineStyle LineStyle { set; }
    }

    /// <summary>
    /// The font of a style.
    /// </summary>
    public interface IFont
    {
        /// <summary>
        /// Sets the font name.
        /// </summary>
        string FontName { set; }

        /// <summary>
        /// Sets the font size in points.
        /// </summary>
        double Size { set; }

        /// <summary>
        /// Sets the font colour.
        /// </summary>
        ExcelKnownColors Color { set; }
    }

    /// <summary>
    /// Records each setting; a style bound to a range also writes it to the range's cells at once.
    /// </summary>
    internal class Style : IStyle, IBorders, IFont
    {
        private readonly IXLRange range;
        private readonly List<Action<IXLStyle>> settings = new List<Action<IXLStyle>>();

        internal Style(IXLRange range)
        {
            this.range = range;
        }

        public IBorders Borders => this;

        public IFont Font => this;

        public IBorder this[ExcelBordersIndex index] => new Border(this, index);

        public bool WrapText
        {
            set => this.Set(s => s.Alignment.WrapText = value);
        }

        public ExcelVAlign VerticalAlignment
        {
            set => this.Set(s => s.Alignment.Vertical = XLAlignmentVerticalValues.Center);
        }

        public ExcelHAlign HorizontalAlignment
        {
            set => this.Set(s => s.Alignment.Horizontal = value switch
            {
                ExcelHAlign.HAlignLeft => XLAlignmentHorizontalValues.Left,
                ExcelHAlign.HAlignCenter => XLAlignmentHorizontalValues.Center,
                _ => XLAlignmentHorizontalValues.Right
            });
        }

        public string FontName
        {
            set => this.Set(s => s.Font.FontName = value);
        }

        public double Size
        {
            set => this.Set(s => s.Font.FontSize = value);
        }

        public ExcelKnownColors Color
        {
            set => this.Set(s => s.Font.FontColor = value == ExcelKnownColors.Green ? XLColor.FromHtml("#008000") : XLColor.FromHtml("#FF0000"));
        }

        internal void Set(Action<IXLStyle> setting)
        {
            this.settings.Add(setting);
            if (this.range != null)
            {
                setting(this.range.Style);
            }
        }

        internal void ApplyTo(IXLRange target)
        {
            foreach (Action<IXLStyle> setting in this.settings)
            {
                setting(target.Style);
            }
        }
    }

    internal class Border : IBorder
    {
        private readonly Style style;
        private readonly ExcelBordersIndex index;

        internal Border(Style style, ExcelBordersIndex index)
        {
            this.style = style;
            this.index = index;
        }

        public ExcelLineStyle LineStyle
        {
            set => this.style.Set(s =>
            {
                switch (this.index)
                {
                    case ExcelBordersIndex.EdgeLeft: s.Border.LeftBorder = XLBorderStyleValues.Thin; break;
                    case ExcelBordersIndex.EdgeTop: s.Border.TopBorder = XLBorderStyleValues.Thin; break;
                    case ExcelBordersIndex.EdgeBottom: s.Border.BottomBorder = XLBorderStyleValues.Thin; break;
                    default: s.Border.RightBorder = XLBorderStyleValues.Thin; break;
                }
            });
        }
    }
}
