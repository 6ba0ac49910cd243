/*
 * Gives the integration tests one in-process app, shared by the app collection, plus extension
 * helpers around it. The helpers resolve services, run SQL on the app's own data source, seed
 * payments and periods, and build and post xlsx import files. Seeding writes straight to the
 * tables with raw SQL. ImportAndWaitAsync then polls the period row until the app flags the upload
 * as completed.
 */
using System.Net.Http.Headers;
using ClosedXML.Excel;
using Dapper;
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Entities.Enums;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Npgsql;
using Xunit;

namespace GALREVAN.OrderService.Tests
{
    /// <summary>
    /// The program started in-process once, against the PostgreSQL of its settings.
    /// </summary>
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<WebApplicationFactory<Program>>
    {
    }

    /// <summary>
    /// Writes the payments and periods that the rest of the OrderService would, and reads results.
    /// </summary>
    public static class TestData
    {
        public static readonly DateTime PaidTime = new DateTime(2026, 3, 5, 10, 0, 0);
        public static readonly string[] ImportHeader = { "Mã giao dịch", "Số tiền", "Ngày giao dịch", "Thông tin giao dịch", "Trạng thái" };

        public static T Service<T>(this WebApplicationFactory<Program> app)
        {
            // Each call resolves from a new scope, so scoped services such as repositories are not
            // shared between calls.
            return app.Services.CreateScope().ServiceProvider.GetRequiredService<T>();
        }

        public static async Task<T> QueryAsync<T>(this WebApplicationFactory<Program> app, string sql, object param)
        {
            // This uses the app's registered NpgsqlDataSource, so tests reach the same database as
            // the code under test. QuerySingleAsync throws unless exactly one row comes back,
            // which is why the inserts end with RETURNING.
            await using NpgsqlConnection connection = await app.Services.GetRequiredService<NpgsqlDataSource>().OpenConnectionAsync();
            return await connection.QuerySingleAsync<T>(sql, param);
        }

        public static Task<int> AddPaymentAsync(this WebApplicationFactory<Program> app, Guid applicationId, string transactionId, decimal amount, DateTime submittedTime, PaymentStatusEnum status = PaymentStatusEnum.Paid, string orderNumber = null)
        {
            // The metadata is always a one-item JSON list keyed OrderNumber, holding a null value
            // when no order number is given.
            string metadata = JsonConvert.SerializeObject(new List<MetadataValue> { new MetadataValue { Key = "OrderNumber", Value = orderNumber } });
            // The insert lists no columns, so the values must follow the table's column order.
            // Customer name and description are fixed, and the status is stored as its integer
            // value.
            return app.QueryAsync<int>(
                "INSERT INTO order_form_payment VALUES (@Id, @ApplicationId, @TransactionId, 'Nguyen Van A', 'Thanh toan don hang', @Amount, @SubmittedTime, @Status, @Metadata) RETURNING 1",
                new { Id = Guid.NewGuid(), ApplicationId = applicationId, TransactionId = transactionId, Amount = amount, SubmittedTime = submittedTime, Status = (int)status, Metadata = metadata });
        }

        public static Task<Guid> AddPeriodAsync(this WebApplicationFactory<Program> app, Guid applicationId)
        {
            // Only the id, application, name and March 2026 dates are written, and every upload
            // flag is left to the database.
            return app.QueryAsync<Guid>(
                "INSERT INTO transaction_control_period (id, application_id, name, from_date, to_date) VALUES (@Id, @ApplicationId, 'Kỳ 03/2026', @FromDate, @ToDate) RETURNING id",
                new { Id = Guid.NewGuid(), ApplicationId = applicationId, FromDate = new DateTime(2026, 3, 1), ToDate = new DateTime(2026, 3, 31, 23, 59, 59) });
        }

        public static async Task<XLWorkbook> GetWorkbookAsync(this HttpClient client, string url)
        {
            HttpResponseMessage response = await client.GetAsync(url);
            // This throws on a non-success status before the body is read as a workbook.
            response.EnsureSuccessStatusCode();
            return new XLWorkbook(await response.Content.ReadAsStreamAsync());
        }

        public static byte[] ImportFile(string[] header, params object[][] rows)
        {
            using XLWorkbook workbook = new XLWorkbook();
            IXLWorksheet sheet = workbook.AddWorksheet("Sheet1");
            // Prepending the header makes it row 1 with the data rows after it. ClosedXML cells
            // are 1-based, hence r + 1 and c + 1.
            foreach ((object[] row, int r) in rows.Prepend(header).Select((row, r) => (row, r)))
            {
                for (int c = 0; c < row.Length; c++)
                {
                    // FromObject picks the cell type from the value, so numbers and dates stay
                    // typed instead of becoming text.
                    sheet.Cell(r + 1, c + 1).Value = XLCellValue.FromObject(row[c]);
                }
            }

            using MemoryStream stream = new MemoryStream();
            workbook.SaveAs(stream);
            return stream.ToArray();
        }

        public static Task<HttpResponseMessage> ImportAsync(this HttpClient client, Guid applicationId, Guid periodId, byte[] file)
        {
            MultipartFormDataContent form = new MultipartFormDataContent();
            ByteArrayContent content = new ByteArrayContent(file);
            content.Headers.ContentType = new MediaTypeHeaderValue("application/vnd.openxmlformats-officedocument.spreadsheetml.sheet");
            // The file goes in the form field named file, with the xlsx content type set above.
            form.Add(content, "file", "doi_soat.xlsx");
            return client.PostAsync($"/api/applications/{applicationId}/transaction-control/periods/{periodId}/import", form);
        }

        /// <summary>
        /// Imports the file and waits for the background validation to mark the period completed.
        /// </summary>
        public static async Task ImportAndWaitAsync(this WebApplicationFactory<Program> app, HttpClient client, Guid applicationId, Guid periodId, byte[] file)
        {
            Assert.Equal(System.Net.HttpStatusCode.Accepted, (await client.ImportAsync(applicationId, periodId, file)).StatusCode);
            // COALESCE makes a flag that was never set read as false instead of null.
            Func<Task<bool>> completed = () => app.QueryAsync<bool>("SELECT COALESCE(is_completed_upload_file, false) FROM transaction_control_period WHERE id = @periodId", new { periodId });
            // This polls up to 300 times with 100 ms pauses, about 30 seconds in all. The final
            // assert then fails the test if the period is still not completed.
            for (int i = 0; i < 300 && !await completed(); i++)
            {
                await Task.Delay(100);
            }

            Assert.True(await completed());
        }
    }
}
