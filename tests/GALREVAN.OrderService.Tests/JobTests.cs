/*
 * Drives the order service's payment exports, import template, transaction-control import, result
 * and refresh endpoints over HTTP, through a client from the shared WebApplicationFactory of the
 * "app" collection. Each test seeds payments and periods with helpers on the factory, calls an
 * endpoint, then checks the downloaded workbook with ClosedXML, the JSON reply, or rows read back
 * by SQL. The SQL reads filter by the per-test applicationId, so counts and flags come only from
 * that test's own data. Import tests wait for the background import through ImportAndWaitAsync
 * before asserting, and most export tests end by downloading the same file eight times at once.
 */
using System.Net;
using ClosedXML.Excel;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Xunit;

namespace GALREVAN.OrderService.Tests
{
    /// <summary>
    /// Each job through HTTP on the program as it is joined, with its data under a fresh application.
    /// </summary>
    [Collection("app")]
    public class JobTests
    {
        /// <summary>
        /// Compared as ARGB integers, not as Color values, because System.Drawing.Color equality
        /// also compares names; FromArgb(0, 128, 0) and FromArgb(255, 0, 0) have alpha 255,
        /// matching the "#008000" and "#FF0000" font colours as FontColor reads them.
        /// </summary>
        private static readonly int Green = System.Drawing.Color.FromArgb(0, 128, 0).ToArgb();
        private static readonly int Red = System.Drawing.Color.FromArgb(255, 0, 0).ToArgb();
        private readonly WebApplicationFactory<Program> app;
        private readonly HttpClient client;
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own application id,
        /// and every URL and SQL filter below is scoped to it.
        /// </summary>
        private readonly Guid applicationId = Guid.NewGuid();

        public JobTests(WebApplicationFactory<Program> app)
        {
            this.app = app;
            this.client = app.CreateClient();
            // Every request of this instance carries the same random user id.
            this.client.DefaultRequestHeaders.Add("X-User-Id", Guid.NewGuid().ToString());
        }

        private string Api => $"/api/applications/{applicationId}";

        private string Period(Guid periodId) => $"{Api}/transaction-control/periods/{periodId}";

        /// <summary>
        /// Reads a cell's font colour as an ARGB integer, for comparison with Green and Red.
        /// </summary>
        private static int FontColor(IXLWorksheet sheet, string cell) => sheet.Cell(cell).Style.Font.FontColor.Color.ToArgb();

        /// <summary>
        /// PostgreSQL's count(*) is a bigint; the ::int cast lets the result be read as int.
        /// </summary>
        private Task<int> CountRecordsAsync(Guid periodId) =>
            app.QueryAsync<int>("SELECT count(*)::int FROM order_form_payment_transaction_control WHERE application_id = @applicationId AND period_id = @periodId", new { applicationId, periodId });

        private Task<bool> IsErrorUploadFileAsync(Guid periodId) =>
            app.QueryAsync<bool>("SELECT is_error_upload_file FROM transaction_control_period WHERE id = @periodId", new { periodId });

        private async Task<List<PaymentTransactionControlResponseModel>> ResultAsync(Guid periodId) =>
            JsonConvert.DeserializeObject<List<PaymentTransactionControlResponseModel>>(await client.GetStringAsync($"{Period(periodId)}/result"));

        /// <summary>
        /// Sends eight GETs in parallel and requires each one to answer 200, so a download that
        /// fails when several run at once breaks the test.
        /// </summary>
        private async Task AssertConcurrentDownloadsSucceedAsync(string url)
        {
            HttpResponseMessage[] responses = await Task.WhenAll(Enumerable.Range(0, 8).Select(_ => client.GetAsync(url)));
            Assert.All(responses, response => Assert.Equal(HttpStatusCode.OK, response.StatusCode));
        }

        /// <summary>
        /// The third payment is paid a month after the others, outside the 1–31 March range, so it
        /// must not appear: rows 3 and 4 hold the first two payments in paid-time order and row 5
        /// stays empty.
        /// </summary>
        [Fact]
        public async Task ExportPayments_WritesThePaymentsOfTheRange()
        {
            await app.AddPaymentAsync(applicationId, "FT-PAY-1", 1500000, TestData.PaidTime, orderNumber: "DH001");
            await app.AddPaymentAsync(applicationId, "FT-PAY-2", 200000, TestData.PaidTime.AddHours(1), PaymentStatusEnum.ReConciled);
            await app.AddPaymentAsync(applicationId, "FT-PAY-OUT", 300000, TestData.PaidTime.AddMonths(1));

            using XLWorkbook workbook = await client.GetWorkbookAsync($"{Api}/payments/export?fromDate=2026-03-01&toDate=2026-03-31");

            IXLWorksheet sheet = workbook.Worksheet(1);
            // The expected title builds the dates with an unspecified DateTime kind, so
            // ToLocalTime treats them as UTC before formatting as dd/MM/yyyy.
            Assert.EndsWith($" Từ ngày {new DateTime(2026, 3, 1).ToLocalTime():dd/MM/yyyy} Đến ngày {new DateTime(2026, 3, 31).ToLocalTime():dd/MM/yyyy}", sheet.Cell("A1").GetString());
            Assert.Equal(new[] { "FT-PAY-1", "DH001", "Đã thanh toán" }, new[] { sheet.Cell("A3").GetString(), sheet.Cell("B3").GetString(), sheet.Cell("G3").GetString() });
            Assert.Equal(1500000, sheet.Cell("E3").GetDouble());
            Assert.Equal(new[] { "FT-PAY-2", "Giao dịch đã đối soát" }, new[] { sheet.Cell("A4").GetString(), sheet.Cell("G4").GetString() });
            Assert.True(sheet.Cell("A5").IsEmpty());
            await AssertConcurrentDownloadsSucceedAsync($"{Api}/payments/export?fromDate=2026-03-01&toDate=2026-03-31");
        }

        /// <summary>
        /// Each payment takes a pair of rows: FT-CTL-1 in rows 3–4 with its record, FT-CTL-2 in
        /// rows 5–6 without one. The record's id in C4 is green and the verdict in J3 is the match
        /// text; FT-CTL-2 in C5 is red, its record cells C6 and I6 are empty, and J5 holds the
        /// mismatch text.
        /// </summary>
        [Fact]
        public async Task ExportWithRecords_GreenForAMatch_EmptyRecordCellsForAPaymentWithoutRecord()
        {
            await app.AddPaymentAsync(applicationId, "FT-CTL-1", 150000, TestData.PaidTime);
            await app.AddPaymentAsync(applicationId, "FT-CTL-2", 90000, TestData.PaidTime.AddHours(1));
            // The record is saved through the repository rather than by import. Its PeriodId is a
            // fresh Guid with no period row added for it.
            OrderFormPaymentTransactionControlEntity record = new OrderFormPaymentTransactionControlEntity
            {
                TransactionId = "FT-CTL-1",
                PeriodId = Guid.NewGuid(),
                Description = "Thanh toan don hang",
                Amount = 150000,
                SubmittedTime = TestData.PaidTime,
                StatusEnumObj = PaymentStatusEnum.Paid
            };
            // The id is derived with GetTransactionControlId before saving, so it is set when the
            // repository stores the record.
            record.Id = record.GetTransactionControlId();
            await app.Service<IPaymentTransactionControlRepository>().SaveAsync(applicationId, new[] { record });

            using XLWorkbook workbook = await client.GetWorkbookAsync($"{Api}/payments/transaction-control/export?fromDate=2026-03-01&toDate=2026-03-31");

            IXLWorksheet sheet = workbook.Worksheet(1);
            Assert.Equal(new[] { "FT-CTL-1", "Khớp thanh toán", "Đã thanh toán" }, new[] { sheet.Cell("C4").GetString(), sheet.Cell("J3").GetString(), sheet.Cell("I4").GetString() });
            Assert.Equal(Green, FontColor(sheet, "C4"));
            Assert.Equal(new[] { "FT-CTL-2", "", "", "Lệch thanh toán" }, new[] { sheet.Cell("C5").GetString(), sheet.Cell("C6").GetString(), sheet.Cell("I6").GetString(), sheet.Cell("J5").GetString() });
            Assert.Equal(Red, FontColor(sheet, "C5"));
            await AssertConcurrentDownloadsSucceedAsync($"{Api}/payments/transaction-control/export?fromDate=2026-03-01&toDate=2026-03-31");
        }

        [Fact]
        public async Task Template_HoldsTheImportHeader()
        {
            using XLWorkbook workbook = await client.GetWorkbookAsync($"{Api}/transaction-control/template");

            // Only the first five cells of row 1 are compared with ImportHeader.
            Assert.Equal(TestData.ImportHeader, workbook.Worksheet(1).Row(1).Cells(1, 5).Select(c => c.GetString()));
            await AssertConcurrentDownloadsSucceedAsync($"{Api}/transaction-control/template");
        }

        /// <summary>
        /// The first file row has the id and amount of payment FT-IMP-1, and a time with seconds in
        /// dd/MM/yyyy HH:mm:ss form. The second row has no payment, and its status text must be
        /// stored as PaymentFailed. The result must list both rows: the first fully matched and
        /// carrying the payment's order number DH004, the second failing the transaction id check.
        /// </summary>
        [Fact]
        public async Task ValidImport_SavesTheRecordsAndWritesTheResult()
        {
            await app.AddPaymentAsync(applicationId, "FT-IMP-1", 150000, TestData.PaidTime, orderNumber: "DH004");
            Guid periodId = await app.AddPeriodAsync(applicationId);

            await app.ImportAndWaitAsync(client, applicationId, periodId, TestData.ImportFile(
                TestData.ImportHeader,
                new object[] { "FT-IMP-1", 150000, "05/03/2026 10:00:30", "Thanh toan don hang", "Thành công" },
                new object[] { "FT-IMP-2", 50000, "06/03/2026 09:00:00", "Chuyen khoan", "Thất bại" }));

            Assert.False(await IsErrorUploadFileAsync(periodId));
            Assert.Equal(2, await CountRecordsAsync(periodId));
            List<PaymentTransactionControlResponseModel> result = await ResultAsync(periodId);
            Assert.Equal(2, result.Count);
            Assert.True(result[0].AutoCheckMatchAll);
            Assert.Equal("DH004", result[0].OrderNumber);
            Assert.Equal(("FT-IMP-2", PaymentStatusEnum.PaymentFailed), (result[1].TransactionControl.TransactionId, result[1].TransactionControl.StatusEnumObj));
            Assert.False(result[1].AutoCheckMatchResult.TransactionIdMatch);
        }

        /// <summary>
        /// Each of the first four rows breaks one rule: empty amount, non-numeric amount, a date
        /// not in dd/MM/yyyy HH:mm:ss form, and empty description. One bad row flags the period and
        /// saves nothing, not even the valid FT-ROW-5. The uploaded file returned by import-file
        /// carries each error in column G of its row, ending with the cell address and "; ". For
        /// example, row index 1 lands on sheet row 3, giving "B3". The valid row's G6 stays empty.
        /// </summary>
        [Fact]
        public async Task InvalidRows_FlagThePeriod_SaveNothing_AndReportEachErrorInColumnG()
        {
            Guid periodId = await app.AddPeriodAsync(applicationId);

            await app.ImportAndWaitAsync(client, applicationId, periodId, TestData.ImportFile(
                TestData.ImportHeader,
                new object[] { "FT-ROW-1", null, "05/03/2026 10:00:00", "Thanh toan", "Thành công" },
                new object[] { "FT-ROW-2", "abc", "05/03/2026 10:00:00", "Thanh toan", "Thành công" },
                new object[] { "FT-ROW-3", 1000, "2026-03-05 10:00", "Thanh toan", "Thành công" },
                new object[] { "FT-ROW-4", 1000, "05/03/2026 10:00:00", null, "Thành công" },
                new object[] { "FT-ROW-5", 1000, "05/03/2026 10:00:00", "Thanh toan", "Thành công" }));

            Assert.True(await IsErrorUploadFileAsync(periodId));
            Assert.Equal(0, await CountRecordsAsync(periodId));
            using XLWorkbook workbook = await client.GetWorkbookAsync($"{Period(periodId)}/import-file");
            IXLWorksheet sheet = workbook.Worksheet(1);
            Assert.Equal("Số tiền không được phép bỏ trống B2; ", sheet.Cell("G2").GetString());
            Assert.Equal("Số tiền không đúng định dạng B3; ", sheet.Cell("G3").GetString());
            Assert.Matches("^Ngày giao dịch không đúng định dạng.* C4; $", sheet.Cell("G4").GetString());
            Assert.Equal("Thông tin giao dịch không được phép bỏ trống D5; ", sheet.Cell("G5").GetString());
            Assert.True(sheet.Cell("G6").IsEmpty());
        }

        /// <summary>
        /// FT-PER-1 matches a payment and fills rows 3–4. FT-PER-2 has no payment, yet still gets
        /// rows 5–6: payment cells C5 and I5 are empty, while C6, I6 and G6 hold the record's id,
        /// status text and its amount 70000.
        /// </summary>
        [Fact]
        public async Task ExportPeriod_WritesAPairOfRowsPerRecord_AlsoForARecordWithoutPayment()
        {
            await app.AddPaymentAsync(applicationId, "FT-PER-1", 150000, TestData.PaidTime);
            Guid periodId = await app.AddPeriodAsync(applicationId);
            await app.ImportAndWaitAsync(client, applicationId, periodId, TestData.ImportFile(
                TestData.ImportHeader,
                new object[] { "FT-PER-1", 150000, "05/03/2026 10:00:00", "Thanh toan don hang", "Thành công" },
                new object[] { "FT-PER-2", 70000, "07/03/2026 08:00:00", "Chuyen khoan", "Thành công" }));

            using XLWorkbook workbook = await client.GetWorkbookAsync($"{Period(periodId)}/export");

            IXLWorksheet sheet = workbook.Worksheet(1);
            // The title ends with the period as MM/yyyy, here 03/2026.
            Assert.EndsWith(" Kỳ 03/2026", sheet.Cell("A1").GetString());
            Assert.Equal(new[] { "FT-PER-1", "Khớp thanh toán" }, new[] { sheet.Cell("A3").GetString(), sheet.Cell("J3").GetString() });
            Assert.Equal(new[] { "", "", "FT-PER-2", "Đã thanh toán", "Lệch thanh toán" }, new[] { "C5", "I5", "C6", "I6", "J5" }.Select(c => sheet.Cell(c).GetString()));
            Assert.Equal(70000, sheet.Cell("G6").GetDouble());
            await AssertConcurrentDownloadsSucceedAsync($"{Period(periodId)}/export");
        }

        /// <summary>
        /// Both records match after import. Then the payment amount is changed to 160000 directly
        /// in the database, and FT-REF-2's record is set to ReConciled. The refresh reply must hold
        /// only FT-REF-1, now failing the amount check but still matching on description. This
        /// shows refresh compares against current payment rows and drops ReConciled records.
        /// </summary>
        [Fact]
        public async Task Refresh_ComparesWithTheCurrentPayments_AndLeavesReConciledRecordsOut()
        {
            await app.AddPaymentAsync(applicationId, "FT-REF-1", 150000, TestData.PaidTime);
            await app.AddPaymentAsync(applicationId, "FT-REF-2", 80000, TestData.PaidTime.AddHours(1));
            Guid periodId = await app.AddPeriodAsync(applicationId);
            await app.ImportAndWaitAsync(client, applicationId, periodId, TestData.ImportFile(
                TestData.ImportHeader,
                new object[] { "FT-REF-1", 150000, "05/03/2026 10:00:00", "Thanh toan don hang", "Thành công" },
                new object[] { "FT-REF-2", 80000, "05/03/2026 11:00:00", "Thanh toan don hang", "Thành công" }));
            Assert.True((await ResultAsync(periodId))[0].AutoCheckMatchResult.AmountMatch);
            // RETURNING 1 gives the UPDATE a single int result, like the other queries read
            // through QueryAsync.
            await app.QueryAsync<int>("UPDATE order_form_payment SET amount = 160000 WHERE application_id = @applicationId AND transaction_id = 'FT-REF-1' RETURNING 1", new { applicationId });
            await app.QueryAsync<int>(
                "UPDATE order_form_payment_transaction_control SET status_enum_obj = @status WHERE application_id = @applicationId AND transaction_id = 'FT-REF-2' RETURNING 1",
                new { applicationId, status = (int)PaymentStatusEnum.ReConciled });

            HttpResponseMessage response = await client.PostAsync($"{Period(periodId)}/refresh", null);

            PaymentTransactionControlResponseModel item = Assert.Single(JsonConvert.DeserializeObject<List<PaymentTransactionControlResponseModel>>(await response.Content.ReadAsStringAsync()));
            Assert.Equal("FT-REF-1", item.TransactionId);
            Assert.False(item.AutoCheckMatchResult.AmountMatch);
            Assert.True(item.AutoCheckMatchResult.DescriptionMatch);
        }

        /// <summary>
        /// An unknown period answers 400 with "TransactionControlPeriodNotFound". An existing
        /// period with no uploaded file answers 404 on import-file. A header with its first column
        /// renamed, or with a sixth column added, answers 400 with "FileNotCorrectFormat". Even
        /// though both files are rejected, the period ends up flagged with an upload error.
        /// </summary>
        [Fact]
        public async Task Errors_UnknownPeriod_FileNotYetWritten_AndUploadsUnlikeTheTemplate()
        {
            HttpResponseMessage unknown = await client.GetAsync($"{Period(Guid.NewGuid())}/result");
            Assert.Equal((HttpStatusCode.BadRequest, "TransactionControlPeriodNotFound"), (unknown.StatusCode, await unknown.Content.ReadAsStringAsync()));

            Guid periodId = await app.AddPeriodAsync(applicationId);
            Assert.Equal(HttpStatusCode.NotFound, (await client.GetAsync($"{Period(periodId)}/import-file")).StatusCode);

            object[] row = { "FT-ERR-1", 1000, "05/03/2026 10:00:00", "Thanh toan", "Thành công" };
            string[] renamed = TestData.ImportHeader.Select((h, i) => i == 0 ? "Mã GD" : h).ToArray();
            string[] extraColumn = TestData.ImportHeader.Append("Ghi chú").ToArray();
            foreach (string[] header in new[] { renamed, extraColumn })
            {
                HttpResponseMessage response = await client.ImportAsync(applicationId, periodId, TestData.ImportFile(header, row));
                Assert.Equal((HttpStatusCode.BadRequest, "FileNotCorrectFormat"), (response.StatusCode, await response.Content.ReadAsStringAsync()));
            }

            Assert.True(await IsErrorUploadFileAsync(periodId));
        }
    }
}
