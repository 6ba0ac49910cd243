/*
 * Reconciles spreadsheets of bank-side payment transactions against stored order payments for one
 * reconciliation period, and produces the Excel and JSON files that show the outcome. An upload
 * first passes through HandleImportExcel, which marks the period as processing, writes the file
 * under the import folder named after the period id and checks its header row against a template.
 * Hangfire then runs HandleValidateExcel, which parses each row, replaces the period's unconfirmed
 * controls, writes a JSON result file and reopens the period's upload and download flags.
 * ExportExcel and UpdatePaymentTransactionControlByPeriodId both depend on that result file, so an
 * import has to complete before either is useful. The state shared between these steps lives in
 * files under the web root and in the period record's flags.
 */
namespace GALREVAN.OrderService.Business
{
    using GALREVAN.OrderService.Entities;
    using GALREVAN.OrderService.Entities.Enums;
    using System;
    using Microsoft.AspNetCore.Hosting;
    using System.IO;
    using Syncfusion.XlsIO;
    using System.Collections.Generic;
    using Microsoft.AspNetCore.Http;
    using System.Linq;
    using System.Threading.Tasks;
    using GALREVAN.OrderService.Business.Shared;
    using Newtonsoft.Json;
    using System.Globalization;
    using GALREVAN.Framework.Business;
    using GALREVAN.Framework.Hangfire;
    using Hangfire;
    using GALREVAN.Framework.Entities.Metadata;

    /// <summary>
    /// Keeps no per-request state: every method receives the application and period ids, and
    /// anything it needs to pass to a later step goes through the repositories or files on disk.
    /// </summary>
    public class TransactionControlImportExport : ITransactionControlImportExport
    {
        private readonly ITransactionControlPeriodRepository _transactionControlPeriodRepository;
        private readonly IOrderPaymentRepository _orderPaymentRepository;
        private readonly IPaymentTransactionControlRepository _paymentTransactionControlRepository;
        private readonly IWebHostEnvironment _environment;
        /// <summary>
        /// Excel version, file extension and the header row count are set once in the constructor
        /// and read by every workbook open, template path and row count below.
        /// </summary>
        protected ExcelVersion _excelVersion;
        protected string _excelFormat;
        /// <summary>
        /// Number of leading rows that HandleValidateExcel subtracts from the non-blank row count,
        /// so that the header row is not treated as data.
        /// </summary>
        protected int _offsetRowsData;
        /// <summary>
        /// Header cells that ValidateHeaderCell compares, by position, with the template headers
        /// read by GetListHeaderRow; both use the same five cells, A1 to E1.
        /// </summary>
        protected string[] columnHeader = { "A1", "B1", "C1", "D1", "E1" };
        /// <summary>
        /// Base name of the import template; when a transaction control type is given it is
        /// suffixed as "_" plus that type, both for downloads and for header validation.
        /// </summary>
        protected string templateFileName = "Template_import_thong_tin_giao_dich";
        /// <summary>
        /// Base name of the template that ExportExcel copies and fills with the reconciliation
        /// result.
        /// </summary>
        protected string templateExportFileName = "2.Template_doi_soat_giao_dich";

        /// <summary>
        /// Only stores the injected repositories and environment and fixes the xlsx format; nothing
        /// is read from disk until a method is called.
        /// </summary>
        public TransactionControlImportExport(
            ITransactionControlPeriodRepository transactionControlPeriodRepository,
            IOrderPaymentRepository orderPaymentRepository,
            IPaymentTransactionControlRepository paymentTransactionControlRepository,
            IWebHostEnvironment environment)
        {
            this._transactionControlPeriodRepository = transactionControlPeriodRepository;
            this._orderPaymentRepository = orderPaymentRepository;
            this._paymentTransactionControlRepository = paymentTransactionControlRepository;
            this._environment = environment;
            this._excelVersion = ExcelVersion.Xlsx;
            this._excelFormat = "xlsx";
            this._offsetRowsData = 1;
        }

        /// <summary>
        /// Returns the uploaded spreadsheet of a period as an in-memory copy, located through
        /// TransactionControlHelper with the import folder and the xlsx extension.
        /// </summary>
        public virtual async Task<MemoryStream> DownloadImportExcelFile(Guid applicationId, Guid periodId)
        {
            TransactionControlPeriodEntity transactionControlPeriodEntity = await this._transactionControlPeriodRepository.FindAsync(applicationId, periodId);
            if (transactionControlPeriodEntity == null)
            {
                // The exception message is the enum member name itself rather than a sentence,
                // which is the pattern every not-found check in this class follows.
                throw new ArgumentException(nameof(ExceptionMessageType.TransactionControlPeriodNotFound));
            }

            string filePath = TransactionControlHelper.GetTransactionControlPeriodFilePath(
                _environment.WebRootPath,
                ITransactionControlImportExport.ImportFolderName,
                transactionControlPeriodEntity,
                this._excelFormat);

            // FileMode.Open throws when no file has been uploaded for the period yet, so callers
            // see an I/O exception rather than an empty stream.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.ReadWrite))
            {
                // The memory stream is not disposed here; ownership passes to the caller, and
                // after CopyTo its position sits at the end of the copied bytes, so a reader must
                // rewind it first.
                MemoryStream ms = new MemoryStream();
                fileStream.CopyTo(ms);
                fileStream.Close();
                fileStream.Dispose();
                return ms;
            }
        }

        /// <summary>
        /// Returns the JSON reconciliation result written by
        /// HandleWriteTransactionControlResultToFile, located through TransactionControlHelper with
        /// the "txt" extension instead of the spreadsheet's.
        /// </summary>
        public virtual async Task<MemoryStream> DownloadResultTxtFile(Guid applicationId, Guid periodId)
        {
            TransactionControlPeriodEntity transactionControlPeriodEntity = await this._transactionControlPeriodRepository.FindAsync(applicationId, periodId);
            if (transactionControlPeriodEntity == null)
            {
                throw new ArgumentException(nameof(ExceptionMessageType.TransactionControlPeriodNotFound));
            }

            string filePath = TransactionControlHelper.GetTransactionControlPeriodFilePath(
                _environment.WebRootPath,
                ITransactionControlImportExport.ImportFolderName,
                transactionControlPeriodEntity,
                "txt");

            // Opened read-only, unlike the spreadsheet download, because the result file is only
            // ever rewritten as a whole.
            using (FileStream fileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
            {
                MemoryStream ms = new MemoryStream();
                fileStream.CopyTo(ms);
                fileStream.Close();
                fileStream.Dispose();
                return ms;
            }
        }

        /// <summary>
        /// Validates and stores the upload synchronously, so a wrong header fails this call with an
        /// exception, then defers row validation to a background job; the call returns before any
        /// row has been checked.
        /// </summary>
        public virtual async Task ImportExcel(Guid applicationId, Guid periodId, IFormFile file, string typeTransactionControl, RequestUser actor)
        {
            HandleImportExcelModel handleImportExcelRes = await this.HandleImportExcel(applicationId, periodId, file, typeTransactionControl, actor);
            // Hangfire serializes the method arguments, so the job receives a snapshot of the
            // period entity and actor as they were at enqueue time, and the file path must still
            // exist when a worker picks the job up.
            BackgroundJob.Enqueue(
                () => HandleValidateExcel(
                    applicationId,
                    handleImportExcelRes.TransactionControlPeriodEntity,
                    handleImportExcelRes.FullPath,
                    typeTransactionControl,
                    actor));
        }

        /// <summary>
        /// Same as the typed overload but with an empty type, which makes the import template name
        /// fall back to the base name with no suffix.
        /// </summary>
        public virtual async Task ImportExcel(Guid applicationId, Guid periodId, IFormFile file, RequestUser actor)
        {
            HandleImportExcelModel handleImportExcelRes = await this.HandleImportExcel(applicationId, periodId, file, string.Empty, actor);
            BackgroundJob.Enqueue(
                () => HandleValidateExcel(
                    applicationId,
                    handleImportExcelRes.TransactionControlPeriodEntity,
                    handleImportExcelRes.FullPath,
                    string.Empty,
                    actor));
        }

        /// <summary>
        /// Recomputes the reconciliation of already stored controls against the payments currently
        /// in the period, rewrites the result file, saves the controls and returns the new file
        /// contents.
        /// </summary>
        public virtual async Task<MemoryStream> UpdatePaymentTransactionControlByPeriodId(Guid applicationId, Guid periodId, string typeTransactionControl)
        {
            // Checked before any query so that an unknown period fails before either repository is
            // read.
            TransactionControlPeriodEntity existPeriod = await this._transactionControlPeriodRepository.FindAsync(applicationId, periodId);
            if (existPeriod == null)
            {
                throw new ArgumentException(nameof(ExceptionMessageType.TransactionControlPeriodNotFound));
            }

            // Lấy dữ liệu thanh toan theo đợt
            IEnumerable<OrderFormPaymentTransactionControlEntity> transactionControls = await this._paymentTransactionControlRepository.GetAllByPeriodAsync(applicationId, periodId);

            // Lấy dữ liệu thanh toan trong period
            IEnumerable<BaseOrderFormPaymentEntity> payments = await this._orderPaymentRepository.ListAllAsync(
                applicationId,
                new OrderPaymentQueryModel()
                {
                    FromDate = existPeriod.FromDate,
                    ToDate = existPeriod.ToDate,
                    StatusEnumObjs = new List<PaymentStatusEnum> { PaymentStatusEnum.Paid, PaymentStatusEnum.ReConciled },
                    RequiredTransactionId = true
                });

            // Passing true skips controls at or past ReConciled when building the file, but the
            // full list is still handed to SaveAsync below, including the Ids the write step may
            // have assigned.
            HandleWriteTransactionControlResultToFile(periodId, transactionControls, payments, true, typeTransactionControl);

            // Must follow the write step, because that step fills empty Ids on the entities in
            // place and the save should carry them.
            await this._paymentTransactionControlRepository.SaveAsync(applicationId, transactionControls);
            // Reads back the file just written, so the returned stream reflects this refresh
            // rather than the previous import.
            MemoryStream memoryStream = await this.DownloadResultTxtFile(applicationId, periodId);
            return memoryStream;
        }

        /// <summary>
        /// Builds a downloadable workbook from the JSON result file: the export template is copied
        /// to a temporary file, filled two rows per transaction, saved to memory and the copy
        /// deleted.
        /// </summary>
        public virtual async Task<MemoryStream> ExportExcel(Guid applicationId, Guid periodId, string typeTransactionControl, RequestUser actor)
        {
            TransactionControlPeriodEntity transactionControlPeriodEntity = await this._transactionControlPeriodRepository.FindAsync(applicationId, periodId);
            if (transactionControlPeriodEntity == null)
            {
                throw new ArgumentException(nameof(ExceptionMessageType.TransactionControlPeriodNotFound));
            }

            string filePath = TransactionControlHelper.GetTransactionControlPeriodFilePath(
                _environment.WebRootPath,
                ITransactionControlImportExport.ImportFolderName,
                transactionControlPeriodEntity,
                "txt");

            // When the helper yields no path the method returns null instead of throwing, so
            // callers must handle a null stream.
            if (!string.IsNullOrEmpty(filePath))
            {
                // The whole JSON result is loaded at once and later deserialized in
                // HandleFillValueExportExcel.
                string fileContent = System.IO.File.ReadAllText(filePath);
                MemoryStream ms = new MemoryStream();
                string webRootPath = this._environment.WebRootPath;
                string fullPath = Path.Combine(webRootPath, ITransactionControlImportExport.TemplateFolderName, this.templateExportFileName + '.' + this._excelFormat);
                // A fresh Guid in the temporary name lets concurrent exports each work on their
                // own copy, so the shared template is never opened for writing.
                string pathTempFile = Path.Combine(webRootPath, ITransactionControlImportExport.TemplateFolderName, this.templateExportFileName + "_" + Guid.NewGuid() + "_virtual" + '.' + this._excelFormat);
                // Overwrite is allowed, although a collision is not expected given the Guid in the
                // name.
                System.IO.File.Copy(fullPath, pathTempFile, true);
                ExcelEngine excelEngine = new ExcelEngine();
                excelEngine.Excel.DefaultVersion = this._excelVersion;
                FileStream fileStream = new FileStream(pathTempFile, FileMode.Open);
                IWorkbook workbook = excelEngine.Excel.Workbooks.Open(fileStream);
                try
                {
                    this.HandleFillValueExportExcel(workbook, fileContent, transactionControlPeriodEntity, typeTransactionControl);
                }
                catch (Exception)
                {
                    excelEngine.Dispose();
                    fileStream.Dispose();
                    System.IO.File.Delete(pathTempFile);
                    throw;
                }

                // The save to memory happens before the file stream is disposed, because the
                // workbook may still read from it.
                workbook.SaveAs(ms);
                excelEngine.Dispose();
                fileStream.Dispose();
                System.IO.File.Delete(pathTempFile);

                return ms;
            }
            return null;
        }

        /// <summary>
        /// Serves the import template for a type by opening a temporary copy with the spreadsheet
        /// engine and re-saving it into memory, leaving the shared template untouched.
        /// </summary>
        public virtual MemoryStream DownloadTemplateExcel(Guid applicationId, string typeTransactionControl)
        {
            string webRootPath = _environment.WebRootPath;
            string fileName = this.templateFileName;
            if (!string.IsNullOrEmpty(typeTransactionControl))
            {
                // For example, a type of "X" selects "Template_import_thong_tin_giao_dich_X.xlsx"
                // in the template folder.
                fileName = fileName + "_" + typeTransactionControl;
            }

            string templateFolder = Path.Combine(webRootPath, ITransactionControlImportExport.TemplateFolderName);
            // Both paths are checked to resolve inside the template folder, so a type containing
            // ".." segments that would leave it throws ArgumentException with FileNotCorrectFormat
            // before any copy happens.
            string pathTempFile = EnsurePathInFolder(templateFolder, Path.Combine(templateFolder, fileName + "_" + Guid.NewGuid() + "_virtual" + '.' + this._excelFormat));
            string templatePath = EnsurePathInFolder(templateFolder, Path.Combine(templateFolder, fileName + '.' + this._excelFormat));
            System.IO.File.Copy(templatePath, pathTempFile, true);
            // File.Copy carries over the source attributes, and clearing them, including
            // read-only, lets the temporary copy be deleted after saving.
            System.IO.File.SetAttributes(pathTempFile, FileAttributes.Normal);
            MemoryStream ms = new MemoryStream();
            ms.Position = 0;
            // The copy is opened through getWorkBook, which disposes the engine itself when
            // opening fails.
            using (FileStream fileStream = new FileStream(pathTempFile, FileMode.Open))
            {
                fileStream.Position = 0;
                ExcelEngine xlsEngine = new ExcelEngine();
                var workbook = this.getWorkBook(xlsEngine, fileStream);
                workbook.SaveAs(ms);
                xlsEngine.Dispose();
                fileStream.Dispose();
                // The temporary copy is deleted inside the using block after its stream is
                // disposed, so only the memory stream outlives the call.
                System.IO.File.Delete(pathTempFile);
            }

            return ms;
        }

        /// <summary>
        /// Background half of an import: reads the stored upload, validates each data row, and only
        /// when every row is valid replaces the period's unconfirmed controls, writes the result
        /// file and saves. In both outcomes it reopens the period's flags and writes the per-row
        /// error messages back into the stored workbook.
        /// </summary>
        [DisableMultipleQueuedItemsFilter]
        public virtual async Task HandleValidateExcel(
            Guid applicationId,
            TransactionControlPeriodEntity transactionControlPeriod,
            string fileImportPath,
            string typeTransactionControl,
            RequestUser actor)
        {
            string webRootPath = this._environment.WebRootPath;
            // The stream stays open for the whole method because the workbook reads from it; it is
            // closed only just before the original file is replaced.
            using (FileStream stream = new FileStream(fileImportPath, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                stream.Position = 0;
                ExcelEngine excelEngine = new ExcelEngine();
                excelEngine.Excel.DefaultVersion = this._excelVersion;
                IWorkbook workbook = excelEngine.Excel.Workbooks.Open(stream);

                // Load the first worksheet from the workbook
                IWorksheet sheet = workbook.Worksheets[0];
                // Starts a patch with only the Id set; the outcome flags are filled in below
                // depending on validation.
                TransactionControlPeriodPatchRequestModel requestUpdatePeriod = new TransactionControlPeriodPatchRequestModel()
                {
                    Id = transactionControlPeriod.Id
                };

                // Counts non-blank rows and removes the header, so a header plus three data rows
                // gives 4 - 1 = 3. HandleValidateCellExcel then reads rows 2 to 4, which assumes
                // the data rows are contiguous with no blank row between them.
                int totalRecords = sheet.Rows.Where(s => !s.IsBlank).Count() - this._offsetRowsData; // 1 dòng dữ liệu mặc định ko lấy, header

                // Also writes each row's error text into column G of this sheet, which is why the
                // workbook is saved back to disk at the end.
                List<OrderFormPaymentTransactionControlEntity> transactionControlsValid = await this.HandleValidateCellExcel(applicationId, sheet, totalRecords, transactionControlPeriod, typeTransactionControl);

                // Validate số dòng sheet vs số lượng dòng hợp lệ
                if (transactionControlsValid.Count == totalRecords)
                {
                    // All or nothing: any invalid row means the count below the total falls into
                    // the else branch, nothing is saved and the stored controls stay as they were.
                    requestUpdatePeriod.IsErrorUploadFile = false;

                    // Tìm records mapping trong khoảng thời gian import
                    IEnumerable<BaseOrderFormPaymentEntity> payments = await this._orderPaymentRepository.ListAllAsync(
                        applicationId,
                        new OrderPaymentQueryModel()
                        {
                            FromDate = transactionControlPeriod.FromDate,
                            ToDate = transactionControlPeriod.ToDate,
                            StatusEnumObjs = new List<PaymentStatusEnum> { PaymentStatusEnum.Paid, PaymentStatusEnum.ReConciled },
                            RequiredTransactionId = true
                        });

                    IEnumerable<OrderFormPaymentTransactionControlEntity> existTransactionControls = await this._paymentTransactionControlRepository.GetAllByPeriodAsync(applicationId, transactionControlPeriod.Id);
                    if (existTransactionControls != null && existTransactionControls.Any())
                    {
                        // Controls whose status is ordered below ReConciled are removed so the new
                        // import replaces them; confirmed controls are kept and merged back below.
                        var existUpdateTransactionControls = existTransactionControls.Where(x => x.StatusEnumObj < PaymentStatusEnum.ReConciled);
                        await this._paymentTransactionControlRepository.DeleteAsync(applicationId, existUpdateTransactionControls.Select(x => x.Id), actor.UserId);
                    }

                    var existConfirmedControls = existTransactionControls.Where(x => x.StatusEnumObj == PaymentStatusEnum.ReConciled);
                    if (existConfirmedControls != null && existConfirmedControls.Any())
                    {
                        foreach (var existTransactionControlConfirmed in existConfirmedControls)
                        {
                            // Appended unless an entry with the same Id is already in the list, so
                            // a confirmed control is never lost from the file or the save.
                            if (!transactionControlsValid.Any(x => x.Id == existTransactionControlConfirmed.Id))
                            {
                                transactionControlsValid.Add(existTransactionControlConfirmed);
                            }
                        }

                        // Sorting by SubmittedTime only happens when confirmed controls were
                        // merged in; otherwise the spreadsheet order is kept.
                        transactionControlsValid = transactionControlsValid.OrderBy(x => x.SubmittedTime).ToList();
                    }

                    // Passing false means confirmed controls are written to the file too, unlike
                    // the refresh path; this call also assigns Ids to new controls before they are
                    // saved.
                    HandleWriteTransactionControlResultToFile(transactionControlPeriod.Id, transactionControlsValid, payments, false, typeTransactionControl);

                    // The list is replaced with what the repository returns after saving.
                    transactionControlsValid = (await this._paymentTransactionControlRepository.SaveAsync(applicationId, transactionControlsValid)).ToList();
                }
                else
                {
                    requestUpdatePeriod.IsErrorUploadFile = true;
                }

                // Set after either outcome, reopening upload and download that HandleImportExcel
                // closed at the start of the import.
                requestUpdatePeriod.IsCompletedUploadFile = true;
                requestUpdatePeriod.IsAllowToUploadFile = true;
                requestUpdatePeriod.IsAllowToDownloadFile = true;

                await this._transactionControlPeriodRepository.PatchUpdateAsync(applicationId, new[] { requestUpdatePeriod }, actor.UserId);

                // The annotated workbook is written to a sibling file with "2" appended because
                // the original is still open for reading. The original stream must be closed
                // before Delete, and the output closed before Move, or the file operations fail on
                // a locked file.
                using (FileStream fileStreamOut = new FileStream(fileImportPath + "2", FileMode.OpenOrCreate, FileAccess.ReadWrite))
                {
                    workbook.SaveAs(fileStreamOut);
                    stream.Close();
                    stream.Dispose();
                    System.IO.File.Delete(fileImportPath);
                    fileStreamOut.Close();
                    fileStreamOut.Dispose();
                    System.IO.File.Move(fileImportPath + "2", fileImportPath);
                    excelEngine.Dispose();
                }
            }
        }

        /// <summary>
        /// Matches each control to a payment by transaction id, builds the response models and
        /// serializes them to {periodId}.txt in the import folder. It also assigns Ids in place to
        /// controls that have none, which is why callers save the controls only after this runs.
        /// </summary>
        protected virtual void HandleWriteTransactionControlResultToFile(
            Guid periodId,
            IEnumerable<OrderFormPaymentTransactionControlEntity> transactionControlsValid,
            IEnumerable<BaseOrderFormPaymentEntity> payments,
            bool isRefreshData,
            string typeTransactionControl)
        {
            List<PaymentTransactionControlResponseModel> paymentTransactionControlResponseModel = new List<PaymentTransactionControlResponseModel>();

            var filePath = Path.Combine(
                this._environment.WebRootPath,
                ITransactionControlImportExport.ImportFolderName,
                $"{periodId}.txt");

            // FirstOrDefault scans all payments for every control, so the cost grows with controls
            // times payments; when two payments share a transaction id, the first in the list is
            // used.
            foreach (var transactionControlValid in transactionControlsValid)
            {
                // Only the refresh path skips controls at or beyond ReConciled, which leaves
                // already confirmed rows out of a recomputed file.
                if (isRefreshData && transactionControlValid.StatusEnumObj >= PaymentStatusEnum.ReConciled)
                {
                    continue;
                }

                BaseOrderFormPaymentEntity payment = payments.FirstOrDefault(x => x.TransactionId == transactionControlValid.TransactionId);
                if (payment != null)
                {
                    // An Id that is already present is kept; only a new control takes the Id
                    // derived from its matched payment.
                    if (transactionControlValid.Id == Guid.Empty)
                    {
                        transactionControlValid.Id = payment.GetTransactionControlId();
                    }

                    paymentTransactionControlResponseModel.Add(payment.ConvertToPaymentTransactionControlResponseModel(transactionControlValid));
                }
                else
                {
                    // Without a matching payment the Id is derived from the control itself, and
                    // the entry carries a default match result, which the export shows in red as a
                    // mismatch.
                    if (transactionControlValid.Id == Guid.Empty)
                    {
                        transactionControlValid.Id = transactionControlValid.GetTransactionControlId();
                    }

                    paymentTransactionControlResponseModel.Add(new PaymentTransactionControlResponseModel()
                    {
                        TransactionControl = transactionControlValid,
                        AutoCheckMatchResult = new PaymentTransactionControlAutoCheckMatchResult()
                    });
                }
            }

            // An empty input still writes a file, containing the JSON "[]", so a later export
            // fills no data rows instead of failing to find the file.
            TransactionControlHelper.WriteTransactionControlResultToFileTxt(filePath, JsonConvert.SerializeObject(paymentTransactionControlResponseModel));
        }

        /// <summary>
        /// Checks columns A to E of each data row, collects every problem for the row rather than
        /// stopping at the first, writes the combined message into column G and returns only the
        /// rows with no problem. Emptiness is tested on the cell Value, while parsing uses the
        /// displayed Text.
        /// </summary>
        protected virtual async Task<List<OrderFormPaymentTransactionControlEntity>> HandleValidateCellExcel(
            Guid applicationId,
            IWorksheet sheet,
            int totalRecords,
            TransactionControlPeriodEntity transactionControlPeriod,
            string typeTransactionControl)
        {
            List<OrderFormPaymentTransactionControlEntity> transactionControls = new List<OrderFormPaymentTransactionControlEntity>();
            for (int i = 0; i < totalRecords; i++)
            {
                string errorMsg = string.Empty;
                bool validRow = true;
                // Row 1 is the header and Excel rows count from 1, so i = 0 reads "A2", "B2" and
                // so on.
                int rowIndex = i + 2;
                // Each row gets a fresh entity with an empty metadata list; a row that fails
                // validation is discarded along with its partially filled fields.
                OrderFormPaymentTransactionControlEntity transactionControl = new OrderFormPaymentTransactionControlEntity() { MetadataContentObjs = new List<MetadataValue>() };

                // Validate giá trị ô mã giao dịch
                var tranxIdCell = sheet.Range["A" + rowIndex];
                if (string.IsNullOrWhiteSpace(tranxIdCell.Value))
                {
                    errorMsg = errorMsg + "Mã giao dịch không được phép bỏ trống " + tranxIdCell.Address + "; ";
                    validRow = false;
                }
                else
                {
                    // The displayed text is stored, so a numeric-looking transaction id keeps the
                    // form shown in the cell.
                    transactionControl.TransactionId = tranxIdCell.Text;
                }

                // Validate giá trị ô số tiền
                var amountCell = sheet.Range["B" + rowIndex];

                if (string.IsNullOrWhiteSpace(amountCell.Value))
                {
                    errorMsg = errorMsg + "Số tiền không được phép bỏ trống " + amountCell.Address + "; ";
                    validRow = false;
                }
                else
                {
                    decimal amount = 0;

                    // Kiểm tra có phải số decimal hợp lệ hay không
                    if (!decimal.TryParse(amountCell.Text, out amount))
                    {
                        // decimal.TryParse with no culture argument uses the server's current
                        // culture, so the accepted thousands and decimal separators depend on
                        // where the job runs.
                        errorMsg = errorMsg + "Số tiền không đúng định dạng " + amountCell.Address + "; ";
                        validRow = false;
                    }
                    else
                    {
                        transactionControl.Amount = amount;
                    }
                }

                // Validate giá trị ô thời gian tranx
                var transactionTimeCell = sheet.Range["C" + rowIndex];
                if (string.IsNullOrWhiteSpace(transactionTimeCell.Value))
                {
                    errorMsg = errorMsg + "Ngày giao dịch không được phép bỏ trống " + transactionTimeCell.Address + "; ";
                    validRow = false;
                }
                else
                {
                    DateTime transactionDate;

                    // Only the exact pattern day/month/year then 24-hour time with seconds is
                    // accepted, using invariant formatting; a cell holding only a date without a
                    // time fails here.
                    if (!DateTime.TryParseExact(transactionTimeCell.Text, "dd/MM/yyyy HH:mm:ss", DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None, out transactionDate))
                    {
                        errorMsg = errorMsg + "Ngày giao dịch không đúng định dạng, vui lòng cung cấp đúng định dạng dd/MM/yyyy HH:mm:ss " + transactionTimeCell.Address + "; ";
                        validRow = false;
                    }
                    else
                    {
                        // The parsed value is used later for ordering the merged controls and is
                        // shown on export after conversion to local time.
                        transactionControl.SubmittedTime = transactionDate;
                    }
                }

                // Validate giá trị ô thông tin giao dịch
                var tranxInfoCell = sheet.Range["D" + rowIndex];
                if (string.IsNullOrWhiteSpace(tranxInfoCell.Value))
                {
                    errorMsg = errorMsg + "Thông tin giao dịch không được phép bỏ trống " + tranxInfoCell.Address + "; ";
                    validRow = false;
                }
                else
                {
                    transactionControl.Description = tranxInfoCell.Text;
                }

                // Validate giá trị ô trạng thái
                var statusCell = sheet.Range["E" + rowIndex];
                if (string.IsNullOrWhiteSpace(statusCell.Value))
                {
                    errorMsg = errorMsg + "Trạng thái không được phép bỏ trống " + statusCell.Address + "; ";
                    validRow = false;
                }
                else if (statusCell.Text.ToLower() == "thành công")
                {
                    // The comparison lowercases the text, so any casing of the success label maps
                    // to Paid, while every other non-empty status, including typos, becomes
                    // PaymentFailed rather than an error.
                    transactionControl.StatusEnumObj = PaymentStatusEnum.Paid;
                }
                else
                {
                    transactionControl.StatusEnumObj = PaymentStatusEnum.PaymentFailed;
                }

                // Written for every row, and an empty string for a valid row, so a message left by
                // an earlier run of the same file is cleared.
                sheet.Range["G" + rowIndex].Value = errorMsg;

                if (validRow)
                {
                    // Only valid data is insert/update
                    transactionControl.PeriodId = transactionControlPeriod.Id;
                    // The period link is set only on rows that will be kept, since invalid rows
                    // never reach the repository.
                    transactionControls.Add(transactionControl);
                }
            }

            return transactionControls;
        }

        /// <summary>
        /// Fills the export template from the JSON result: every entry takes two rows, the
        /// payment's own values on the first and the imported control's values on the second. Each
        /// cell's font is green when its matching flag is true and red when it is false or missing.
        /// </summary>
        protected virtual void HandleFillValueExportExcel(
            IWorkbook workbook,
            string fileContent,
            TransactionControlPeriodEntity period,
            string typeTransactionControl)
        {
            List<PaymentTransactionControlResponseModel> data = JsonConvert.DeserializeObject<List<PaymentTransactionControlResponseModel>>(fileContent);
            var worksheet = workbook.Worksheets[0];

            // Registers a named style on the workbook and applies it to most data cells below; the
            // G amount cells only get their own borders, number format and alignment.
            IStyle primaryTableRowStyle = CreateStyleTableRow(workbook: workbook);

            // Create style font
            CreateStyleFontTimesNewRoman(workbook: workbook);
            // Appends the period name to whatever title text the template already has in A1.
            worksheet.Range["A1"].Text = worksheet.Range["A1"].Text + " " + period.Name;

            if (data != null && data.Any())
            {
                for (int i = 0; i < data.Count; i++)
                {
                    // Start and End Merge row excel
                    PaymentTransactionControlResponseModel item = data[i];
                    // Data starts at row 3, leaving rows 1 and 2 to the template. Because the
                    // cells use i + startMergeRow and i + endMergeRow, entry i occupies rows 2i+3
                    // and 2i+4: i = 0 gives rows 3 and 4, i = 1 gives rows 5 and 6.
                    int startMergeRow = i + 3;
                    int endMergeRow = startMergeRow + 1;

                    // Transaction Id
                    worksheet.Range["A" + (i + startMergeRow).ToString()].Text = item?.TransactionId;
                    // Column A merges the pair of rows so the transaction id appears once for both
                    // the payment and the control line.
                    worksheet.Range["A" + (i + startMergeRow).ToString() + ":" + "A" + (i + endMergeRow).ToString()].Merge();
                    worksheet.Range["A" + (i + startMergeRow).ToString() + ":" + "A" + (i + endMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["A" + (i + startMergeRow).ToString() + ":" + "A" + (i + endMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

                    // Caption thong tin thanh toan
                    worksheet.Range["B" + (i + startMergeRow).ToString()].Text = "Thông tin thanh toán";
                    worksheet.Range["B" + (i + startMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["B" + (i + startMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

                    // Transaction Id - Thông tin thanh toán
                    worksheet.Range["C" + (i + startMergeRow).ToString()].Text = item?.TransactionId;
                    worksheet.Range["C" + (i + startMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["C" + (i + startMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                    IFont fontTransactionId = worksheet.Range["C" + (i + startMergeRow).ToString()].CellStyle.Font;
                    // Comparing against true treats a missing match result like a mismatch, so the
                    // font turns red rather than the line throwing.
                    fontTransactionId.Color = item?.AutoCheckMatchResult?.TransactionIdMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Order Number - Thông tin thanh toán
                    worksheet.Range["D" + (i + startMergeRow).ToString()].Text = item?.OrderNumber;
                    worksheet.Range["D" + (i + startMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["D" + (i + startMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                    IFont fontOrderNumber = worksheet.Range["D" + (i + startMergeRow).ToString()].CellStyle.Font;
                    fontOrderNumber.Color = item?.AutoCheckMatchResult?.OrderNumberMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // CustomerName/OrgName - Thông tin thanh toán
                    worksheet.Range["E" + (i + startMergeRow).ToString()].Text = item?.CustomerName;
                    worksheet.Range["E" + (i + startMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["E" + (i + startMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                    IFont fontCustomerName = worksheet.Range["E" + (i + startMergeRow).ToString()].CellStyle.Font;
                    fontCustomerName.Color = item?.AutoCheckMatchResult?.CustomerNameMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Description - Thông tin thanh toán
                    worksheet.Range["F" + (i + startMergeRow).ToString()].Text = item?.Description;
                    worksheet.Range["F" + (i + startMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["F" + (i + startMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                    IFont fontDescription = worksheet.Range["F" + (i + startMergeRow).ToString()].CellStyle.Font;
                    fontDescription.Color = item?.AutoCheckMatchResult?.DescriptionMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Amount - Thông tin thanh toán
                    worksheet.Range["G" + (i + startMergeRow).ToString()].Number = Convert.ToDouble(item?.Amount);
                    worksheet.Range["G" + (i + startMergeRow).ToString()].NumberFormat = "#,##0";
                    // The G cells do not take the shared row style, so the border between the two
                    // amount cells is set directly on the second row's cell.
                    worksheet.Range["G" + (i + endMergeRow).ToString()].CellStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
                    worksheet.Range["G" + (i + startMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    IFont fontAmount = worksheet.Range["G" + (i + startMergeRow).ToString()].CellStyle.Font;
                    fontAmount.Color = item?.AutoCheckMatchResult?.AmountMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // SubmittedTime/CreatedTime - Thông tin thanh toán
                    worksheet.Range["H" + (i + startMergeRow).ToString()].Text = item?.SubmittedTime?.ToLocalTime().ToString("HH:mm, dd/MM/yyyy") ?? string.Empty;
                    worksheet.Range["H" + (i + startMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["H" + (i + startMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    IFont fontSubmittedTime = worksheet.Range["H" + (i + startMergeRow).ToString()].CellStyle.Font;
                    fontSubmittedTime.Color = item?.AutoCheckMatchResult?.SubmittedTimeMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Status - Thông tin thanh toán
                    worksheet.Range["I" + (i + startMergeRow).ToString()].Text = item.StatusEnumObj == null ? null : this.TranslatePaymentStatusToVietnamese(item.StatusEnumObj.Value);
                    worksheet.Range["I" + (i + startMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["I" + (i + startMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    IFont fontStatusEnumObj = worksheet.Range["I" + (i + startMergeRow).ToString()].CellStyle.Font;
                    fontStatusEnumObj.Color = item?.AutoCheckMatchResult?.StatusEnumObjMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Caption thong tin doi soat
                    worksheet.Range["B" + (i + endMergeRow).ToString()].Text = "Thông tin đối soát";
                    worksheet.Range["B" + (i + endMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["B" + (i + endMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;

                    // Transaction Id - Thông tin đối soát
                    worksheet.Range["C" + (i + endMergeRow).ToString()].Text = item?.TransactionControl?.TransactionId;
                    worksheet.Range["C" + (i + endMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["C" + (i + endMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                    IFont fontTransactionIdControl = worksheet.Range["C" + (i + endMergeRow).ToString()].CellStyle.Font;
                    fontTransactionIdControl.Color = item?.AutoCheckMatchResult?.TransactionIdMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Order Number - Thông tin đối soát
                    worksheet.Range["D" + (i + endMergeRow).ToString()].Text = item?.TransactionControl?.OrderNumber;
                    worksheet.Range["D" + (i + endMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["D" + (i + endMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                    IFont fontOrderNumberControl = worksheet.Range["D" + (i + endMergeRow).ToString()].CellStyle.Font;
                    fontOrderNumberControl.Color = item?.AutoCheckMatchResult?.OrderNumberMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // CustomerName/OrgName - Thông tin đối soát
                    worksheet.Range["E" + (i + endMergeRow).ToString()].Text = item?.TransactionControl?.CustomerName;
                    worksheet.Range["E" + (i + endMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["E" + (i + endMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                    var fontCustomerNameControl = worksheet.Range["E" + (i + endMergeRow).ToString()].CellStyle.Font;
                    fontCustomerNameControl.Color = item?.AutoCheckMatchResult?.CustomerNameMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Description - Thông tin đối soát
                    worksheet.Range["F" + (i + endMergeRow).ToString()].Text = item?.TransactionControl?.Description;
                    worksheet.Range["F" + (i + endMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["F" + (i + endMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignLeft;
                    IFont fontDescriptionControl = worksheet.Range["F" + (i + endMergeRow).ToString()].CellStyle.Font;
                    fontDescriptionControl.Color = item?.AutoCheckMatchResult?.DescriptionMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // Amount - Thông tin đối soát
                    worksheet.Range["G" + (i + endMergeRow).ToString()].Number = Convert.ToDouble(item?.TransactionControl?.Amount ?? 0);
                    worksheet.Range["G" + (i + endMergeRow).ToString()].NumberFormat = "#,##0";
                    worksheet.Range["G" + (i + endMergeRow).ToString()].CellStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
                    worksheet.Range["G" + (i + endMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignRight;
                    IFont fontAmountControl = worksheet.Range["G" + (i + endMergeRow).ToString()].CellStyle.Font;
                    fontAmountControl.Color = item?.AutoCheckMatchResult?.AmountMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // SubmittedTime/CreatedTime - Thông tin đối soát
                    worksheet.Range["H" + (i + endMergeRow).ToString()].Text = item?.TransactionControl?.SubmittedTime?.ToLocalTime().ToString("HH:mm, dd/MM/yyyy") ?? string.Empty;
                    worksheet.Range["H" + (i + endMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["H" + (i + endMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    IFont fontSubmittedTimeControl = worksheet.Range["H" + (i + endMergeRow).ToString()].CellStyle.Font;
                    fontSubmittedTimeControl.Color = item?.AutoCheckMatchResult?.SubmittedTimeMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // StatusEnumObj - Thông tin đối soát
                    worksheet.Range["I" + (i + endMergeRow).ToString()].Text = this.TranslatePaymentStatusToVietnamese(item.TransactionControl.StatusEnumObj);
                    worksheet.Range["I" + (i + endMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["I" + (i + endMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    IFont fontStatusEnumObjControl = worksheet.Range["I" + (i + endMergeRow).ToString()].CellStyle.Font;
                    fontStatusEnumObjControl.Color = item?.AutoCheckMatchResult?.StatusEnumObjMatch == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;

                    // STT thể hiện tình trạng kết quả đối soát dòng thông tin
                    worksheet.Range["J" + (i + startMergeRow).ToString() + ":" + "J" + (i + endMergeRow).ToString()].Merge();
                    worksheet.Range["J" + (i + startMergeRow).ToString() + ":" + "J" + (i + endMergeRow).ToString()].Text = item?.AutoCheckMatchAll == true ? "Khớp thanh toán" : "Lệch thanh toán";
                    worksheet.Range["J" + (i + startMergeRow).ToString() + ":" + "J" + (i + endMergeRow).ToString()].CellStyle = primaryTableRowStyle;
                    worksheet.Range["J" + (i + startMergeRow).ToString() + ":" + "J" + (i + endMergeRow).ToString()].CellStyle.HorizontalAlignment = ExcelHAlign.HAlignCenter;
                    worksheet.Range["J" + (i + startMergeRow).ToString() + ":" + "J" + (i + endMergeRow).ToString()].CellStyle.Font.Color = item?.AutoCheckMatchAll == true ? ExcelKnownColors.Green : ExcelKnownColors.Red;
                }
            }
        }

        /// <summary>
        /// Reads the header texts A1 to E1 from the first sheet of the given template, always
        /// returning five entries in column order for ValidateHeaderCell to compare against.
        /// </summary>
        protected virtual List<string> GetListHeaderRow(string templateFullPath, string typeTransactionControl)
        {
            List<string> listHeaderTemplateColumns = new List<string>();
            using (FileStream fileStreamInput = new FileStream(templateFullPath, FileMode.Open))
            {
                fileStreamInput.Position = 0;
                ExcelEngine excelEngine = new ExcelEngine();
                IWorkbook templatebook = this.getWorkBook(excelEngine, fileStreamInput);
                IWorksheet sheetTemplate = templatebook.Worksheets[0];

                listHeaderTemplateColumns.Add(sheetTemplate.Range["A1"].Value);
                listHeaderTemplateColumns.Add(sheetTemplate.Range["B1"].Value);
                listHeaderTemplateColumns.Add(sheetTemplate.Range["C1"].Value);
                listHeaderTemplateColumns.Add(sheetTemplate.Range["D1"].Value);
                listHeaderTemplateColumns.Add(sheetTemplate.Range["E1"].Value);

                // The engine is disposed before the workbook is closed, and the file stream is
                // released by the using block.
                excelEngine.Dispose();
                templatebook.Close();
            }

            return listHeaderTemplateColumns;
        }

        /// <summary>
        /// Opens a workbook with the class's Excel version; if opening throws, the engine is
        /// disposed before rethrowing, so callers only need to dispose it after a successful open.
        /// </summary>
        protected IWorkbook getWorkBook(ExcelEngine excelEngine, FileStream fileStream)
        {
            IWorkbook workbook = null;
            try
            {
                excelEngine.Excel.DefaultVersion = this._excelVersion;
                workbook = excelEngine.Excel.Workbooks.Open(fileStream);
            }
            catch (Exception)
            {
                excelEngine.Dispose();
                throw;
            }

            return workbook;
        }

        /// <summary>
        /// Resolves both paths and requires the target to lie inside the folder. A trailing
        /// separator is appended so "/web/Template2/x" does not pass as inside "/web/Template", and
        /// "/web/Template/../x.xlsx" resolves outside and throws. The comparison is ordinal and so
        /// case-sensitive, and the original unresolved path is returned.
        /// </summary>
        private static string EnsurePathInFolder(string folder, string path)
        {
            string folderFullPath = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(path).StartsWith(folderFullPath, StringComparison.Ordinal))
            {
                throw new ArgumentException(nameof(ExceptionMessageType.FileNotCorrectFormat));
            }

            return path;
        }

        /// <summary>
        /// Adds a style named "TableRow" with thin borders on all four edges, 12pt Times New Roman,
        /// wrapped text and vertical centering, used for the export's data cells.
        /// </summary>
        protected static IStyle CreateStyleTableRow(IWorkbook workbook)
        {
            IStyle primaryTableRowStyle = workbook.Styles.Add("TableRow");
            primaryTableRowStyle.Borders[ExcelBordersIndex.EdgeBottom].LineStyle = ExcelLineStyle.Thin;
            primaryTableRowStyle.Borders[ExcelBordersIndex.EdgeTop].LineStyle = ExcelLineStyle.Thin;
            primaryTableRowStyle.Borders[ExcelBordersIndex.EdgeLeft].LineStyle = ExcelLineStyle.Thin;
            primaryTableRowStyle.Borders[ExcelBordersIndex.EdgeRight].LineStyle = ExcelLineStyle.Thin;
            primaryTableRowStyle.Font.FontName = "Times New Roman";
            primaryTableRowStyle.Font.Size = 12;
            primaryTableRowStyle.WrapText = true;
            primaryTableRowStyle.VerticalAlignment = ExcelVAlign.VAlignCenter;
            return primaryTableRowStyle;
        }

        /// <summary>
        /// Adds an 11pt Times New Roman named style to the workbook.
        /// </summary>
        protected static IStyle CreateStyleFontTimesNewRoman(IWorkbook workbook)
        {
            IStyle primaryHeaderStyle = workbook.Styles.Add("FontTimesNewRoman");
            primaryHeaderStyle.Font.FontName = "Times New Roman";
            primaryHeaderStyle.Font.Size = 11;
            return primaryHeaderStyle;
        }

        /// <summary>
        /// Accepts a sheet only when its count of non-blank columns equals the template's header
        /// count and each header cell is non-empty and exactly equal to the template text. For
        /// example, an extra filled column F makes six non-blank columns against five and fails at
        /// once.
        /// </summary>
        protected virtual bool ValidateHeaderCell(IWorksheet sheet, int columnCount, List<string> listHeaderTemplateColumns, string typeTransactionControl)
        {
            if (columnCount != sheet.Columns.Where(s => !s.IsBlank).Count())
            {
                return false;
            }

            for (int i = 0; i < columnCount; i++)
            {
                // columnCount comes from GetListHeaderRow and so is five, which stays within the
                // five entries of columnHeader.
                string colFileContent = sheet.Range[this.columnHeader[i] ?? ""].Value;
                if (string.IsNullOrEmpty(colFileContent))
                {
                    return false;
                }

                if (!string.IsNullOrEmpty(colFileContent))
                {
                    string colTemplateFile = listHeaderTemplateColumns[i];
                    // Plain string inequality makes the match case- and whitespace-sensitive, so a
                    // header differing only by a trailing space is rejected.
                    if (colFileContent != colTemplateFile)
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Maps each known payment status to its Vietnamese label for the export's status column;
        /// any other value gets the fallback label.
        /// </summary>
        protected string TranslatePaymentStatusToVietnamese(PaymentStatusEnum status)
        {
            switch (status)
            {
                case PaymentStatusEnum.Pending: return "Tạm hoãn thanh toán";
                case PaymentStatusEnum.Paying: return "Đang thanh toán";
                case PaymentStatusEnum.PaymentFailed: return "Thanh toán thất bại";
                case PaymentStatusEnum.Paid: return "Đã thanh toán";
                case PaymentStatusEnum.ReConciled: return "Giao dịch đã đối soát";
                default: return "Không xác định";
            }
        }

        /// <summary>
        /// Synchronous half of an import: marks the period as processing with uploads and downloads
        /// closed, stores the uploaded file under the period id and checks its header against the
        /// template. A bad file reopens uploads with the error flag and throws; a good one returns
        /// the period and the stored path for the background job.
        /// </summary>
        protected virtual async Task<HandleImportExcelModel> HandleImportExcel(Guid applicationId, Guid periodId, IFormFile file, string typeTransactionControl, RequestUser actor)
        {
            HandleImportExcelModel res = new HandleImportExcelModel();

            TransactionControlPeriodEntity existPeriod = await this._transactionControlPeriodRepository.FindAsync(applicationId, periodId);
            if (existPeriod == null)
            {
                throw new ArgumentException(nameof(ExceptionMessageType.TransactionControlPeriodNotFound));
            }

            // Runs before the file is touched, so the period shows as processing, with uploads and
            // downloads disabled, while the copy and header check take place.
            await this._transactionControlPeriodRepository.PatchUpdateAsync(
                applicationId,
                new[]
                {
                    new TransactionControlPeriodPatchRequestModel()
                    {
                        Id = periodId,
                        IsCompletedUploadFile = false,
                        IsAllowToUploadFile = false,
                        IsErrorUploadFile = false,
                        IsAllowToDownloadFile = false,
                        StatusEnumObj = TransactionControlPeriodStatusEnum.Processing
                    }
                },
                actor.UserId);

            // Create folder ImportFile for temporary (Run only once)
            var webRootPath = this._environment.WebRootPath;
            // Creates the import folder when it does not exist yet, so the first import can write
            // into it.
            if (!Directory.Exists(webRootPath + "//" + ITransactionControlImportExport.ImportFolderName))
            {
                Directory.CreateDirectory(webRootPath + "//" + ITransactionControlImportExport.ImportFolderName);
            }

            // The extension is the text after the last dot: "bank.report.xlsx" gives "xlsx", while
            // a name with no dot yields the whole name, which then becomes the extension of the
            // stored file.
            var fileNameArr = file.FileName.Split(".");

            // Rename file import name to periodId and copy to folder ImportFile
            string importFolder = Path.Combine(this._environment.WebRootPath, ITransactionControlImportExport.ImportFolderName);
            // The stored file is named after the period id, so each new upload for a period
            // replaces the previous one, and the folder check rejects an extension that would
            // resolve outside the import folder.
            string fullPath = EnsurePathInFolder(importFolder, Path.Combine(this._environment.WebRootPath, ITransactionControlImportExport.ImportFolderName, existPeriod.Id + "."
                    + fileNameArr[fileNameArr.Length - 1]));

            string templateName = this.templateFileName;
            if (!string.IsNullOrEmpty(typeTransactionControl))
            {
                templateName = templateName + "_" + typeTransactionControl;
            }

            string templateFileFullPath = EnsurePathInFolder(
                Path.Combine(this._environment.WebRootPath, ITransactionControlImportExport.TemplateFolderName),
                Path.Combine(this._environment.WebRootPath, ITransactionControlImportExport.TemplateFolderName, templateName + "." + this._excelFormat));
            ExcelEngine excelEngine = new ExcelEngine();

            excelEngine.Excel.DefaultVersion = this._excelVersion;
            FileStream fileStream;

            if (System.IO.File.Exists(fullPath))
            {
                // Truncate empties an existing file first, so a shorter new upload does not keep
                // trailing bytes from the previous one.
                fileStream = new FileStream(fullPath, FileMode.Truncate);
            }
            else
            {
                fileStream = new FileStream(fullPath, FileMode.OpenOrCreate);
            }

            // Any exception while copying, opening or comparing headers is turned into an invalid
            // file rather than propagated, so the error path below always runs and updates the
            // period.
            bool isValidFile = true;
            try
            {
                await file.CopyToAsync(fileStream);

                // The copy leaves the stream at its end, so it is rewound before the spreadsheet
                // engine reads it.
                fileStream.Position = 0;
                IWorkbook fileContentWorkbook = excelEngine.Excel.Workbooks.Open(fileStream);

                // Load the first worksheet from the workbook
                IWorksheet fileContentSheet = fileContentWorkbook.Worksheets[0];

                // Get list header value template
                List<string> listHeaderTemplateColumns = this.GetListHeaderRow(templateFileFullPath, typeTransactionControl);

                int columnCount = listHeaderTemplateColumns.Count;
                isValidFile = this.ValidateHeaderCell(fileContentSheet, columnCount, listHeaderTemplateColumns, typeTransactionControl);

                // The workbook is closed before the finally block closes the stream it was read
                // from.
                fileContentWorkbook.Close();
                excelEngine.Dispose();
            }
            catch (Exception)
            {
                excelEngine.Dispose();
                isValidFile = false;
            }
            finally
            {
                fileStream.Close();
                fileStream.Dispose();
            }

            // The error path marks the upload completed with an error and allows a new upload, but
            // keeps downloads disabled; the stored file is left in place.
            if (!isValidFile)
            {
                var requestUpdatePeriod = new TransactionControlPeriodPatchRequestModel()
                {
                    Id = periodId,
                    IsCompletedUploadFile = true,
                    IsAllowToUploadFile = true,
                    IsErrorUploadFile = true,
                    IsAllowToDownloadFile = false
                };
                await this._transactionControlPeriodRepository.PatchUpdateAsync(
                    applicationId,
                    new[] { requestUpdatePeriod },
                    actor.UserId);
                // Thrown after the period update so that the error flags are already saved when
                // the caller receives the exception.
                throw new ArgumentException(nameof(ExceptionMessageType.FileNotCorrectFormat));
            }

            // The period entity and stored path are exactly what ImportExcel passes to the
            // background job.
            res.TransactionControlPeriodEntity = existPeriod;
            res.FullPath = fullPath;
            return res;
        }
    }
}
