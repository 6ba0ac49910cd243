/*
 * Starts the order service web API. One PostgreSQL data source backs both the repositories and
 * Hangfire's job storage. The schema script runs before requests are served, and the payment
 * export and reconciliation endpoints are mapped under an application id. Requests pass through an
 * error-mapping middleware before reaching the endpoints, and every file response goes through one
 * helper.
 */
using GALREVAN.Framework.Business;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Business.Payment.Export;
using Hangfire;
using Hangfire.PostgreSql;
using Microsoft.AspNetCore.Mvc;
using Npgsql;

WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
string connectionString = builder.Configuration.GetConnectionString("OrderService");
// Created once and registered as a singleton, so the scoped repositories all share one connection
// pool.
NpgsqlDataSource dataSource = NpgsqlDataSource.Create(connectionString);

builder.Services.AddSingleton(dataSource);
builder.Services.AddScoped<IOrderPaymentRepository, OrderPaymentRepository>();
builder.Services.AddScoped<ITransactionControlPeriodRepository, TransactionControlPeriodRepository>();
builder.Services.AddScoped<IPaymentTransactionControlRepository, PaymentTransactionControlRepository>();
builder.Services.AddScoped<IOrderService, OrderService>();
builder.Services.AddScoped<IPaymentExportService, PaymentExportService>();
builder.Services.AddScoped<IPaymentTransactionControlExportService, PaymentTransactionControlExportService>();
builder.Services.AddScoped<ITransactionControlImportExport, TransactionControlImportExport>();
// Hangfire keeps its jobs in the same database and polls its queue every second; AddHangfireServer
// runs the worker inside this process.
builder.Services.AddHangfire(config => config.UsePostgreSqlStorage(
    options => options.UseNpgsqlConnection(connectionString),
    new PostgreSqlStorageOptions { QueuePollInterval = TimeSpan.FromSeconds(1) }));
builder.Services.AddHangfireServer();

WebApplication app = builder.Build();

// Runs on every start, so the script must succeed against a database that already has its tables.
await using (NpgsqlCommand schema = dataSource.CreateCommand(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "schema.sql"))))
{
    await schema.ExecuteNonQueryAsync();
}

// ArgumentException carries the reason a request is refused; a file not written yet is not found.
app.Use(async (context, next) =>
{
    // Registered before the endpoints, so it wraps them all. Exceptions of other types pass
    // through unchanged.
    try
    {
        await next(context);
    }
    catch (ArgumentException ex)
    {
        // ArgumentNullException and other subclasses of ArgumentException are also caught here.
        context.Response.StatusCode = StatusCodes.Status400BadRequest;
        await context.Response.WriteAsync(ex.Message);
    }
    catch (IOException ex) when (ex is FileNotFoundException || ex is DirectoryNotFoundException)
    {
        // No body is written for a 404.
        context.Response.StatusCode = StatusCodes.Status404NotFound;
    }
});

const string Xlsx = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet";
// The guid route constraints mean a request with a malformed application or period id matches no
// route.
RouteGroupBuilder api = app.MapGroup("/api/applications/{applicationId:guid}");
RouteGroupBuilder period = api.MapGroup("/transaction-control/periods/{periodId:guid}");

// The acting user comes from the X-User-Id header: a plain stand-in for the sign-in service.
static RequestUser Actor(Guid userId) => new RequestUser { UserId = userId };

// The services leave each stream where writing ended; it is rewound before it is sent.
static IResult Download(MemoryStream stream, string contentType, string fileName)
{
    stream.Position = 0;
    return Results.File(stream, contentType, fileName);
}

// Only the date range comes from the query string; the status and transaction id filters stay
// unset.
api.MapGet("/payments/export", async (Guid applicationId, DateTime? fromDate, DateTime? toDate, IPaymentExportService service) =>
    Download(await service.ExportExcelPaymentsAsync(applicationId, new OrderPaymentQueryModel { FromDate = fromDate, ToDate = toDate }), Xlsx, "payments.xlsx"));

api.MapGet("/payments/transaction-control/export", async (Guid applicationId, DateTime? fromDate, DateTime? toDate, IPaymentTransactionControlExportService service) =>
    Download(await service.ExportExcelPaymentsTransactionControlAsync(applicationId, new OrderPaymentQueryModel { FromDate = fromDate, ToDate = toDate }), Xlsx, "payments-transaction-control.xlsx"));

api.MapGet("/transaction-control/template", (Guid applicationId, ITransactionControlImportExport service, string type = null) =>
    Download(service.DownloadTemplateExcel(applicationId, type), Xlsx, "template.xlsx"));

// Without a type, the overload that takes no type is called. The reply is 202 Accepted with no
// body, and antiforgery checks are turned off for this form upload.
period.MapPost("/import", async (Guid applicationId, Guid periodId, IFormFile file, [FromHeader(Name = "X-User-Id")] Guid userId, ITransactionControlImportExport service, string type = null) =>
{
    if (string.IsNullOrEmpty(type))
    {
        await service.ImportExcel(applicationId, periodId, file, Actor(userId));
    }
    else
    {
        await service.ImportExcel(applicationId, periodId, file, type, Actor(userId));
    }

    return Results.Accepted();
}).DisableAntiforgery();

period.MapGet("/import-file", async (Guid applicationId, Guid periodId, ITransactionControlImportExport service) =>
    Download(await service.DownloadImportExcelFile(applicationId, periodId), Xlsx, $"{periodId}.xlsx"));

period.MapGet("/result", async (Guid applicationId, Guid periodId, ITransactionControlImportExport service) =>
    Download(await service.DownloadResultTxtFile(applicationId, periodId), "text/plain", $"{periodId}.txt"));

// The X-User-Id header must parse as a Guid for the handler to run.
period.MapGet("/export", async (Guid applicationId, Guid periodId, [FromHeader(Name = "X-User-Id")] Guid userId, ITransactionControlImportExport service, string type = null) =>
    Download(await service.ExportExcel(applicationId, periodId, type, Actor(userId)), Xlsx, $"{periodId}-export.xlsx"));

// Answers with a text file named the same way as the /result download.
period.MapPost("/refresh", async (Guid applicationId, Guid periodId, ITransactionControlImportExport service, string type = null) =>
    Download(await service.UpdatePaymentTransactionControlByPeriodId(applicationId, periodId, type), "text/plain", $"{periodId}.txt"));

app.Run();
