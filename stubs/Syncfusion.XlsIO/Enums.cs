// Stand-in for Syncfusion Essential XlsIO (not served: a paid licence), over ClosedXML: the enums
// its callers name, with only the values they use.
namespace Syncfusion.XlsIO
{
    /// <summary>
    /// File format of a workbook.
    /// </summary>
    public enum ExcelVersion
    {
        Xlsx
    }

    /// <summary>
    /// Horizontal alignment of a cell.
    /// </summary>
    public enum ExcelHAlign
    {
        HAlignLeft,
        HAlignCenter,
        HAlignRight
    }

    /// <summary>
    /// Vertical alignment of a cell.
    /// </summary>
    public enum ExcelVAlign
    {
        VAlignCenter
    }

    /// <summary>
    /// Edge of a cell that a border is drawn on.
    /// </summary>
    public enum ExcelBordersIndex
    {
        EdgeLeft,
        EdgeTop,
        EdgeBottom,
        EdgeRight
    }

    /// <summary>
    /// Line style of a border.
    /// </summary>
    public enum ExcelLineStyle
    {
        Thin
    }

    /// <summary>
    /// Named font colours.
    /// </summary>
    public enum ExcelKnownColors
    {
        Green,
        Red
    }
}
