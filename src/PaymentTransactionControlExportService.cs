/*
 * Builds an Excel reconciliation report that sets each payment beside its matching
 * transaction-control record and returns it as an in-memory xlsx stream. The export method first
 * loads the payments through the order service, then looks up one control record per payment in
 * the repository, and merges each pair into a response model. It then fills a copy of a template
 * workbook from the web root with two rows per payment: the payment's own data above, the control
 * data below. Each compared cell is coloured green when its match flag is true and red otherwise.
 * Helpers build the cell styles and turn payment statuses into display text.
 */
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using Syncfusion.XlsIO;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Stateless apart from its injected services, so one instance can serve many exports; each
    /// call works on its own template copy and its own Excel engine.
    /// </summary>
    public class PaymentTransactionControlExportService : IPaymentTransactionControlExportService
    {
        /// <summary>
        /// Source of the payment list filtered by the caller's query model.
        /// </summary>
        private readonly IOrderService _orderService;
        /// <summary>
        /// Looked up once per payment to find the control record matched by the payment's
        /// transaction control id.
        /// </summary>
        private readonly IPaymentTransactionControlRepository _paymentTransactionControlRepository;
        /// <summary>
        /// Only its web root path is used, to locate the template folder.
        /// </summary>
        private readonly IWebHostEnvironment _environment;

        public PaymentTransactionControlExportService(
            IOrderService orderService,
            IWebHostEnvironment environment,
            IPaymentTransactionControlRepository paymentTransactionControlRepository)
        {
            _orderService = orderService;
            _paymentTransactionControlRepository = paymentTransactionControlRepository;
            _environment = environment;
        }

        /// <summary>
        /// Returns a new stream that the caller owns and must dispose. Rows start at row 3, below
        /// the heading in A1 and what is taken to be the template's column headers in row 2. An
        /// empty payment list still yields the template with only the heading changed.
        /// </summary>
        public virtual async Task<MemoryStream> ExportExcelPaymentsTransactionControlAsync(Guid applicationId, OrderPaymentQueryModel queryModel)
        {
            // The query model both filters the payments here and supplies the date range shown in
            // the heading.
            var paymentResult = await _orderService.GetAllPaymentsAsync(applicationId, queryModel);
            var paymentTransactionControlResponseModel = new List<PaymentTransactionControlResponseModel>();
            // Only the Content of the result is exported.
            var paymentQuery = paymentResult.Content.ToList();
            // Lookups run one after another, awaiting each before the next, so the export makes
            // one repository call per payment.
            foreach (var payment in paymentQuery)
            {
                // The found record may be null; the row code below treats a missing
                // TransactionControl as blank cells and a zero amount.
                var paymentTransactionControl = await _paymentTransactionControlRepository.FindAsync(applicationId, payment.GetTransactionControlId());
                paymentTransactionControlResponseModel.Add(payment.ConvertToPaymentTransactionControlResponseModel(paymentTransactionControl));
            }

            // Filled only after the workbook is saved, past the try block.
            var outputStream = new MemoryStream();
            string folderPathTemplate = _environment.WebRootPath;
            // Fixed template name under the template folder that ITransactionControlImportExport
            // names inside the web root.
            string tempPathSource = Path.Combine(folderPathTemplate, ITransactionControlImportExport.TemplateFolderName, @"2.Template_doi_soat_giao_dich.xlsx");
            // A fresh Guid in the file name keeps each request's working copy distinct.
            string tempPathVirtual = Path.Combine(folderPathTemplate, ITransactionControlImportExport.TemplateFolderName, $"2.Template_doi_soat_giao_dich_{Guid.NewGuid()}_virtual.xlsx");
            // The template is copied and the copy is opened, so edits and the open file handle
            // never touch the source template. Each request copies to a name of its own, so
            // concurrent exports never share a copy.
            File.Copy(tempPathSource, tempPathVirtual, true);
            // The engine is disposed by hand on both the failure and the success path, since no
            // using block wraps it.
            ExcelEngine excelEngine = new ExcelEngine();
            excelEngine.Excel.DefaultVersion = ExcelVersion.Xlsx;
            // Opens the copy just made; the stream stays open until the workbook has been saved.
            var tempFile = new FileStream(tempPathVirtual, FileMode.Open);

            //loaded an excel file
            IWorkbook workbook = excelEngine.Excel.Workbooks.Open(tempFile);

            // Only the sheet-filling code is guarded; on failure the catch block releases the
            // engine and stream and deletes the copy before rethrowing.
            try
            {
                //Accessing first worksheet
                IWorksheet worksheet = workbook.Worksheets[0];

                //Apply styles for cells
                IStyle tableRowStyle = CreateStyleTableRow(workbook);
                // Adds a second named style to the workbook; its returned object is not kept.
                CreateStyleFontTimesNewRoman(workbook);

                // The template's own heading text in A1 is kept and the date range is appended to
                // it.
                var headingRange = worksheet.Range["A1"];
                // Each bound is added only when present, so a query with just a ToDate gets only
                // the "Đến ngày" suffix. Dates are shifted to the server's local time and printed
                // day first.
                if (queryModel.FromDate.HasValue)
                {
                    headingRange.Text = headingRange.Text + " Từ ngày " + queryModel.FromDate.Value.ToLocalTime().ToString("dd/MM/yyyy");
                }
                if (queryModel.ToDate.HasValue)
                {
                    headingRange.Text = headingRange.Text + " Đến ngày " + queryModel.ToDate.Value.ToLocalTime().ToString("dd/MM/yyyy");
                }
                // The list is created in this method and never null, so the Any check alone
                // decides whether any rows are written.
                if (paymentTransactionControlResponseModel != null && paymentTransactionControlResponseModel.Any())
                {
                    // Each payment uses two sheet rows. The row used is i + curentRow = 2i + 3,
                    // and the lower row is 2i + 4: i = 0 writes rows 3 and 4, i = 1 writes rows 5
                    // and 6, so the pairs never overlap.
                    for (int i = 0; i < paymentTransactionControlResponseModel.Count; i++)
                    {
                        var payment = paymentTransactionControlResponseModel[i];
                        var curentRow = i + 3;
                        var curentRow2 = curentRow + 1;
                        // Column A holds the transaction id once, merged over both rows of the
                        // pair.
                        worksheet.Range[$"A{i + curentRow}"].Text = payment?.TransactionId;
                        worksheet.Range[$"A{i + curentRow}:A{i + curentRow2}"].Merge();
                        worksheet.Range[$"A{i + curentRow}:A{i + curentRow2}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"A{i + curentRow}:A{i + curentRow2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

                        //Thông tin giao dịch
                        worksheet.Range[$"B{i + curentRow}"].Text = "Thông tin thanh toán";
                        // Every text cell first takes the shared TableRow style for borders, font
                        // and wrapping; the alignment is then set per cell.
                        worksheet.Range[$"B{i + curentRow}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"B{i + curentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

                        worksheet.Range[$"C{i + curentRow}"].Text = payment?.TransactionId;
                        worksheet.Range[$"C{i + curentRow}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"C{i + curentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                        //so sanh khac nhau
                        worksheet.Range[$"C{i + curentRow}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.TransactionIdMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        worksheet.Range[$"D{i + curentRow}"].Text = payment?.OrderNumber;
                        worksheet.Range[$"D{i + curentRow}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"D{i + curentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                        //so sanh khac nhau
                        worksheet.Range[$"D{i + curentRow}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.OrderNumberMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        worksheet.Range[$"E{i + curentRow}"].Text = payment?.CustomerName;
                        worksheet.Range[$"E{i + curentRow}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"E{i + curentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                        //so sanh khac nhau
                        worksheet.Range[$"E{i + curentRow}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.CustomerNameMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        worksheet.Range[$"F{i + curentRow}"].Text = payment?.Description;
                        worksheet.Range[$"F{i + curentRow}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"F{i + curentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                        //so sanh khac nhau
                        worksheet.Range[$"F{i + curentRow}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.DescriptionMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        // The amount is written as a number, not text, so it stays numeric in
                        // Excel with a thousands-separator format. Column G does not take the
                        // TableRow style; its borders come only from the explicit border lines set
                        // in this loop.
                        worksheet.Range[$"G{i + curentRow}"].Number = (double)payment.Amount.Value;
                        worksheet.Range[$"G{i + curentRow}"].NumberFormat = "#,##0";
                        // Border on the lower row of the pair, drawn while the upper row is being
                        // filled.
                        worksheet.Range[$"G{i + curentRow2}"].CellStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
                        worksheet.Range[$"G{i + curentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                        //so sanh khac nhau
                        worksheet.Range[$"G{i + curentRow}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.AmountMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        // A missing submitted time gives an empty cell; otherwise local time is
                        // shown as hour and minute, then the date.
                        worksheet.Range[$"H{i + curentRow}"].Text = payment?.SubmittedTime == null ? string.Empty : payment?.SubmittedTime.Value.ToLocalTime().ToString("HH:mm, dd/MM/yyyy");
                        worksheet.Range[$"H{i + curentRow}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"H{i + curentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                        //so sanh khac nhau
                        worksheet.Range[$"H{i + curentRow}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.SubmittedTimeMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        // The payment's status is read through .Value, so this row expects the
                        // payment to carry a status.
                        worksheet.Range[$"I{i + curentRow}"].Text = TranslatePaymentStatusToVietnamese(payment.StatusEnumObj.Value);
                        worksheet.Range[$"I{i + curentRow}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"I{i + curentRow}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                        //so sanh khac nhau
                        worksheet.Range[$"I{i + curentRow}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.StatusEnumObjMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        //Thông tin đối soát
                        worksheet.Range[$"B{i + curentRow2}"].Text = "Thông tin đối soát";
                        worksheet.Range[$"B{i + curentRow2}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"B{i + curentRow2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

                        // Each control field is read with null checks, so a payment with no
                        // control record leaves these cells blank.
                        worksheet.Range[$"C{i + curentRow2}"].Text = payment?.TransactionControl?.TransactionId;
                        worksheet.Range[$"C{i + curentRow2}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"C{i + curentRow2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                        //so sanh khac nhau
                        worksheet.Range[$"C{i + curentRow2}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.TransactionIdMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        worksheet.Range[$"D{i + curentRow2}"].Text = payment?.TransactionControl?.OrderNumber;
                        worksheet.Range[$"D{i + curentRow2}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"D{i + curentRow2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                        //so sanh khac nhau
                        worksheet.Range[$"D{i + curentRow2}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.OrderNumberMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        worksheet.Range[$"E{i + curentRow2}"].Text = payment?.TransactionControl?.CustomerName;
                        worksheet.Range[$"E{i + curentRow2}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"E{i + curentRow2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                        //so sanh khac nhau
                        worksheet.Range[$"E{i + curentRow2}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.CustomerNameMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        worksheet.Range[$"F{i + curentRow2}"].Text = payment?.TransactionControl?.Description;
                        worksheet.Range[$"F{i + curentRow2}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"F{i + curentRow2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                        //so sanh khac nhau
                        worksheet.Range[$"F{i + curentRow2}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.DescriptionMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        // A missing control record or amount is written as 0 rather than left
                        // empty.
                        worksheet.Range[$"G{i + curentRow2}"].Number = (double)(payment.TransactionControl?.Amount ?? 0);
                        worksheet.Range[$"G{i + curentRow2}"].NumberFormat = "#,##0";
                        // Second explicit border on the lower G cell, this time along its top
                        // edge.
                        worksheet.Range[$"G{i + curentRow2}"].CellStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
                        worksheet.Range[$"G{i + curentRow2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                        //so sanh khac nhau
                        worksheet.Range[$"G{i + curentRow2}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.AmountMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        // Same local-time format as the upper row, left blank when the control
                        // record or its time is missing.
                        worksheet.Range[$"H{i + curentRow2}"].Text = payment?.TransactionControl?.SubmittedTime == null ? string.Empty : payment?.TransactionControl?.SubmittedTime.Value.ToLocalTime().ToString("HH:mm, dd/MM/yyyy");
                        worksheet.Range[$"H{i + curentRow2}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"H{i + curentRow2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                        //so sanh khac nhau
                        worksheet.Range[$"H{i + curentRow2}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.SubmittedTimeMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                        // A null cell value is written when there is no control record; the status
                        // text is only looked up when a record exists.
                        worksheet.Range[$"I{i + curentRow2}"].Text = payment.TransactionControl == null ? null : TranslatePaymentStatusToVietnamese(payment.TransactionControl.StatusEnumObj);
                        worksheet.Range[$"I{i + curentRow2}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"I{i + curentRow2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                        //so sanh khac nhau
                        worksheet.Range[$"I{i + curentRow2}"].CellStyle.Font.Color = (payment != null && payment.AutoCheckMatchResult?.StatusEnumObjMatch == true) ? ExcelKnownColors.Green : ExcelKnownColors.Red;
                        // Column J gives the overall verdict for the pair, merged over both rows.
                        // Green "Khớp thanh toán" appears only when AutoCheckMatchAll is true;
                        // false or null shows red "Lệch thanh toán".
                        worksheet.Range[$"J{i + curentRow}:J{i + curentRow2}"].Merge();
                        worksheet.Range[$"J{i + curentRow}:J{i + curentRow2}"].Text = payment?.AutoCheckMatchAll == true ? "Khớp thanh toán" : "Lệch thanh toán";
                        worksheet.Range[$"J{i + curentRow}:J{i + curentRow2}"].CellStyle = tableRowStyle;
                        worksheet.Range[$"J{i + curentRow}:J{i + curentRow2}"].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                        worksheet.Range[$"J{i + curentRow}:J{i + curentRow2}"].CellStyle.Font.Color = payment?.AutoCheckMatchAll == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;
                    }
                }
            }
            catch (Exception)
            {
                // Cleanup on failure, in the same order as the success path: engine, then file
                // stream, then the copy. The stream is closed before the file is deleted.
                excelEngine.Dispose();
                tempFile.Dispose();
                File.Delete(tempPathVirtual);
                // Rethrows with the original stack trace, so callers see the real error.
                throw;
            }

            // Saving happens outside the try block, so cleanup here runs only when the save
            // succeeds.
            workbook.SaveAs(outputStream);
            excelEngine.Dispose();
            tempFile.Dispose();
            // The working copy is removed once the workbook is in memory, leaving only the source
            // template in the folder.
            File.Delete(tempPathVirtual);
            return outputStream;
        }

        /// <summary>
        /// Builds the style shared by the table cells: thin borders on all four edges, 11pt Times
        /// New Roman, wrapped text and vertical centring. It is added under the name "TableRow" to
        /// a workbook freshly opened from a copy, once per export.
        /// </summary>
        private static IStyle CreateStyleTableRow(IWorkbook workbook)
        {
            IStyle style = workbook.Styles.Add("TableRow");
            style.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
            style.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
            style.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
            style.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;
            style.Font.FontName = "Times New Roman";
            style.WrapText = true;
            style.VerticalAlignment = ExcelVAlign.VAlignCenter;
            style.Font.Size = 11;
            return style;
        }

        /// <summary>
        /// Registers an 11pt Times New Roman style under the name "FontTimesNewRoman" and returns
        /// it; it sets no borders or alignment.
        /// </summary>
        private static IStyle CreateStyleFontTimesNewRoman(IWorkbook workbook)
        {
            IStyle style = workbook.Styles.Add("FontTimesNewRoman");
            style.Font.FontName = "Times New Roman";
            style.Font.Size = 11;
            return style;
        }

        /// <summary>
        /// Maps each handled status to its display text. Any other enum value, including one added
        /// later, falls to the default text "Không xác định" instead of throwing.
        /// </summary>
        private string TranslatePaymentStatusToVietnamese(PaymentStatusEnum status)
        {
            switch (status)
            {
                case PaymentStatusEnum.Pending:
                    return "Tạm hoãn thanh toán";
                case PaymentStatusEnum.Paying:
                    return "Đang thanh toán";
                case PaymentStatusEnum.PaymentFailed:
                    return "Thanh toán thất bại";
                case PaymentStatusEnum.Paid:
                    return "Đã thanh toán";
                case PaymentStatusEnum.ReConciled:
                    return "Giao dịch đã đối soát";
                default:
                    return "Không xác định";
            }
        }
    }
}
