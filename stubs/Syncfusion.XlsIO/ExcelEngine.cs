// Stand-in for Syncfusion Essential XlsIO (not served: a paid licence), over ClosedXML: the engine,
// application and workbook, with only the members the OrderService calls.
using ClosedXML.Excel;

namespace Syncfusion.XlsIO
{
    /// <summary>
    /// Entry point that opens workbooks; disposing it closes every workbook it opened.
    /// </summary>
    public class ExcelEngine : IDisposable
    {
        private readonly Application application = new Application();

        /// <summary>
        /// The application that opens workbooks.
        /// </summary>
        public IApplication Excel => this.application;

        /// <summary>
        /// Closes every workbook opened through this engine.
        /// </summary>
        public void Dispose()
        {
            foreach (Workbook workbook in this.application.Opened)
            {
                workbook.Close();
            }
        }
    }

    /// <summary>
    /// Opens workbooks.
    /// </summary>
    public interface IApplication
    {
        /// <summary>
        /// Format of the workbooks opened and saved.
        /// </summary>
        ExcelVersion DefaultVersion { get; set; }

        /// <summary>
        /// The workbooks collection, which opens files.
        /// </summary>
        IWorkbooks Workbooks { get; }
    }

    /// <summary>
    /// Opens workbooks from streams.
    /// </summary>
    public interface IWorkbooks
    {
        /// <summary>
        /// Reads an xlsx workbook from the stream.
        /// </summary>
        IWorkbook Open(Stream stream);
    }

    /// <summary>
    /// An open workbook.
    /// </summary>
    public interface IWorkbook
    {
        /// <summary>
        /// The worksheets, by zero-based index.
        /// </summary>
        IWorksheets Worksheets { get; }

        /// <summary>
        /// The workbook's named styles.
        /// </summary>
        IStyles Styles { get; }

        /// <summary>
        /// Writes the workbook to the stream as xlsx.
        /// </summary>
        void SaveAs(Stream stream);

        /// <summary>
        /// Releases the workbook; a second call does nothing.
        /// </summary>
        void Close();
    }

    /// <summary>
    /// The worksheets of a workbook.
    /// </summary>
    public interface IWorksheets
    {
        /// <summary>
        /// The worksheet at the zero-based index.
        /// </summary>
        IWorksheet this[int index] { get; }
    }

    /// <summary>
    /// The named styles of a workbook.
    /// </summary>
    public interface IStyles
    {
        /// <summary>
        /// Registers a new named style; a name already added to the workbook throws.
        /// </summary>
        IStyle Add(string name);
    }

    internal class Application : IApplication, IWorkbooks
    {
        internal List<Workbook> Opened { get; } = new List<Workbook>();

        public ExcelVersion DefaultVersion { get; set; }

        public IWorkbooks Workbooks => this;

        public IWorkbook Open(Stream stream)
        {
            Workbook workbook = new Workbook(new XLWorkbook(stream));
            this.Opened.Add(workbook);
            return workbook;
        }
    }

    internal class Workbook : IWorkbook, IWorksheets, IStyles
    {
        private readonly XLWorkbook book;
        private readonly Dictionary<string, Style> styles = new Dictionary<string, Style>();
        private bool closed;

        internal Workbook(XLWorkbook book)
        {
            this.book = book;
        }

        public IWorksheets Worksheets => this;

        public IStyles Styles => this;

        public IWorksheet this[int index] => new Worksheet(this.book.Worksheet(index + 1));

        public IStyle Add(string name)
        {
            Style style = new Style(null);
            this.styles.Add(name, style);
            return style;
        }

        public void SaveAs(Stream stream)
        {
            this.book.SaveAs(stream);
        }

        public void Close()
        {
            if (!this.closed)
            {
                this.closed = true;
                this.book.Dispose();
            }
        }
    }
}
