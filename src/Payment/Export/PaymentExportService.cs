/*
 * Builds an Excel report of payments. It loads every payment that matches the query through the
 * order service, then fills a per-request copy of a template workbook found under the web root.
 * The filled workbook is returned in a memory stream. The title cell gets the selected date range
 * appended, and each payment becomes one row in columns A to G, with its status shown as a
 * Vietnamese label. The scratch copy is deleted on both the success and the failure path.
 */
using Microsoft.AspNetCore.Hosting;
using GALREVAN.OrderService.Entities.Enums;
using Syncfusion.XlsIO;
using System.Threading.Tasks;
using GALREVAN.Framework.Entities.Metadata.Extensions;

namespace GALREVAN.OrderService.Business.Payment.Export
{
    /// <summary>
    /// Service xử lý xuất dữ liệu payment ra Excel
    /// </summary>
    public class PaymentExportService : IPaymentExportService
    {
        /// <summary>
        /// Supplies the payment list. Any filtering carried by the query model happens there, since
        /// this class does none of its own.
        /// </summary>
        private readonly IOrderService _orderService;
        /// <summary>
        /// Its WebRootPath locates the template folder, which holds both the template and the
        /// scratch copies.
        /// </summary>
        private readonly IWebHostEnvironment _environment;

        /// <summary>
        /// Khởi tạo service
        /// </summary>
        /// <param name="orderService">Service quản lý đơn hàng</param>
        /// <param name="environment">Môi trường web</param>
        public PaymentExportService(IOrderService orderService, IWebHostEnvironment environment)
        {
            _orderService = orderService;
            _environment = environment;
        }

        /// <summary>
        /// Xuất danh sách thanh toán ra Excel
        /// </summary>
        public virtual async Task<MemoryStream> ExportExcelPaymentsAsync(Guid applicationId, OrderPaymentQueryModel queryModel)
        {
            // All matching payments are loaded at once into a list, so rows can be addressed by
            // index and the list length decides how many sheet rows are written.
            var payments = (await _orderService.GetAllPaymentsAsync(applicationId, queryModel)).Content.ToList();

            MemoryStream stream = new();
            var webRootPath = _environment.WebRootPath;
            string filePath = Path.Combine(webRootPath, ITransactionControlImportExport.TemplateFolderName, "1.Template_bao_cao_thong_ke_giao_dich.xlsx");
            // A new Guid in each call gives every request its own scratch file name, so concurrent
            // exports do not overwrite each other's copy.
            string tempFileName = Path.Combine(webRootPath, ITransactionControlImportExport.TemplateFolderName, $"1.Template_bao_cao_thong_ke_giao_dich_{Guid.NewGuid()}_virtual.xlsx");

            // The template is copied so the workbook is opened on a scratch file of this request's
            // own and the template itself is never modified.
            File.Copy(filePath, tempFileName, true);

            var engine = new ExcelEngine();
            var excel = engine.Excel;
            excel.DefaultVersion = ExcelVersion.Xlsx;
            // The workbook is read from this stream, so the stream stays open until after SaveAs.
            // It is disposed only during cleanup.
            FileStream fileStreamExcel = new(tempFileName, FileMode.Open);
            IWorkbook workbook = excel.Workbooks.Open(fileStreamExcel);

            try
            {
                IWorksheet worksheet = workbook.Worksheets[0];

                // Created once per workbook and shared by every data cell in columns A to D, F and
                // G.
                IStyle tableRowStyle = CreateStyleTableRow(workbook);

                CreateStyleFontTimesNewRoman(workbook);

                // A1 holds the template's title. Each date bound that is set is appended in local
                // time as dd/MM/yyyy, so with both set the title ends in " Từ ngày …", followed by
                // " Đến ngày …". A null bound is simply left out.
                var range = worksheet.Range["A1"];
                
                if (queryModel.FromDate != null)
                {
                    range.Text += $" Từ ngày {queryModel.FromDate.Value.ToLocalTime().ToString("dd/MM/yyyy")}";
                }
                if (queryModel.ToDate != null)
                {
                    range.Text += $" Đến ngày {queryModel.ToDate.Value.ToLocalTime().ToString("dd/MM/yyyy")}";
                }

                if (payments != null && payments.Any())
                {
                    // Rows 1 and 2 are left as the template has them. Payment i goes to row i + 3,
                    // so the first payment (i = 0) lands in row 3 and the tenth (i = 9) in row 12.
                    int rowIndex = 3;
                    for (int i = 0; i < payments.Count; i++)
                    {
                        var payment = payments[i];
                        worksheet.Range[$"A{i + rowIndex}"].Text = payment.TransactionId;
                        worksheet.Range[$"A{i + rowIndex}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"A{i + rowIndex}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

                        // The order number is read from the payment's metadata under the key
                        // "OrderNumber", not from a property.
                        worksheet.Range[$"B{i + rowIndex}"].Text = payment.GetMetadataValue("OrderNumber");
                        worksheet.Range[$"B{i + rowIndex}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"B{i + rowIndex}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

                        worksheet.Range[$"C{i + rowIndex}"].Text = payment.CustomerName;
                        worksheet.Range[$"C{i + rowIndex}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"C{i + rowIndex}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

                        worksheet.Range[$"D{i + rowIndex}"].Text = payment.Description;
                        worksheet.Range[$"D{i + rowIndex}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"D{i + rowIndex}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

                        // The amount is written as a number rather than text. The "#,##0" format
                        // shows thousands separators and no decimals, so 1234567.8 displays as
                        // 1,234,568.
                        worksheet.Range[$"E{i + rowIndex}"].Number = (double)payment.Amount;
                        worksheet.Range[$"E{i + rowIndex}"].NumberFormat = "#,##0";
                        worksheet.Range[$"E{i + rowIndex}"].CellStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
                        worksheet.Range[$"E{i + rowIndex}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;

                        // The submission time is converted to server local time and written as
                        // text: hour and minute first, then day/month/year.
                        worksheet.Range[$"F{i + rowIndex}"].Text = payment.SubmittedTime.ToLocalTime().ToString("HH:mm, dd/MM/yyyy");
                        worksheet.Range[$"F{i + rowIndex}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"F{i + rowIndex}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;

                        worksheet.Range[$"G{i + rowIndex}"].Text = TranslateStatusToVietnamese(payment.StatusEnumObj);
                        worksheet.Range[$"G{i + rowIndex}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"G{i + rowIndex}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    }
                }
            }
            catch (Exception)
            {
                // The file stream is closed before the scratch file is deleted, because the stream
                // still holds that file open. The exception is then rethrown unchanged.
                engine.Dispose();
                fileStreamExcel.Dispose();
                File.Delete(tempFileName);
                throw;
            }

            // The workbook is saved only after every row is written. The caller owns the returned
            // stream.
            workbook.SaveAs(stream);

            // The same cleanup as the failure path, run after a successful save.
            engine.Dispose();
            fileStreamExcel.Dispose();
            File.Delete(tempFileName);
            return stream;
        }

        /// <summary>
        /// Tạo style cho dòng bảng dữ liệu
        /// </summary>
        private static IStyle CreateStyleTableRow(IWorkbook workbook)
        {
            // Thin borders on all four edges, Times New Roman 11, wrapped text and vertical
            // centring. Every cell that is given this style shares it.
            IStyle tableRowStyle = workbook.Styles.Add("TableRow");
            tableRowStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
            tableRowStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;
            tableRowStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
            tableRowStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
            tableRowStyle.Font.FontName = "Times New Roman";
            tableRowStyle.WrapText = true;
            tableRowStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
            tableRowStyle.Font.Size = 11;
            return tableRowStyle;
        }

        /// <summary>
        /// Tạo style font Times New Roman
        /// </summary>
        private static IStyle CreateStyleFontTimesNewRoman(IWorkbook workbook)
        {
            // A named style that sets only the font name and size.
            IStyle fontStyle = workbook.Styles.Add("FontTimesNewRoman");
            fontStyle.Font.FontName = "Times New Roman";
            fontStyle.Font.Size = 11;
            return fontStyle;
        }

        /// <summary>
        /// Dịch trạng thái thanh toán sang tiếng Việt
        /// </summary>
        private string TranslateStatusToVietnamese(PaymentStatusEnum status)
        {
            // Maps each listed status to a Vietnamese label. Any value not listed falls through to
            // "Không xác định".
            return status switch
            {
                PaymentStatusEnum.Pending => "Tạm hoãn thanh toán",
                PaymentStatusEnum.Paying => "Đang thanh toán",
                PaymentStatusEnum.PaymentFailed => "Thanh toán thất bại",
                PaymentStatusEnum.Paid => "Đã thanh toán",
                PaymentStatusEnum.ReConciled => "Giao dịch đã đối soát",
                _ => "Không xác định"
            };
        }
    }
}
