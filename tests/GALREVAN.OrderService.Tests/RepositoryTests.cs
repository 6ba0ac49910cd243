/*
 * Runs the repositories against the database of the in-process app and checks filtering, partial
 * updates and saving over an existing id. Each test uses a fresh application id, so rows left by
 * other tests in the shared database fall outside its queries.
 */
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace GALREVAN.OrderService.Tests
{
    [Collection("app")]
    public class RepositoryTests
    {
        /// <summary>
        /// This is the shared fixture of the app collection, so the program starts once for every
        /// class in that collection.
        /// </summary>
        private readonly WebApplicationFactory<Program> app;

        public RepositoryTests(WebApplicationFactory<Program> app)
        {
            this.app = app;
        }

        [Fact]
        public async Task ListAllAsync_FiltersByApplicationDatesStatusesAndTransactionId()
        {
            Guid applicationId = Guid.NewGuid();
            DateTime day = TestData.PaidTime;
            // Of the seven payments, every one except IN-1 and IN-2 fails exactly one filter. IN-2
            // is inserted first with a later time, so the expected order IN-1, IN-2 shows that
            // results do not come back in insertion order.
            await app.AddPaymentAsync(applicationId, "IN-2", 2, day.AddHours(2));
            await app.AddPaymentAsync(applicationId, "IN-1", 1, day);
            await app.AddPaymentAsync(applicationId, "BEFORE", 3, day.AddDays(-1));
            await app.AddPaymentAsync(applicationId, "AFTER", 4, day.AddDays(1));
            await app.AddPaymentAsync(applicationId, "FAILED", 5, day, PaymentStatusEnum.PaymentFailed);
            await app.AddPaymentAsync(applicationId, "", 6, day);
            await app.AddPaymentAsync(Guid.NewGuid(), "OTHER-APP", 7, day);
            IOrderPaymentRepository repository = app.Service<IOrderPaymentRepository>();

            IEnumerable<BaseOrderFormPaymentEntity> filtered = await repository.ListAllAsync(applicationId, new OrderPaymentQueryModel
            {
                FromDate = day.Date,
                ToDate = day.Date.AddDays(1).AddTicks(-10),
                StatusEnumObjs = new List<PaymentStatusEnum> { PaymentStatusEnum.Paid },
                RequiredTransactionId = true
            });
            IEnumerable<BaseOrderFormPaymentEntity> all = await repository.ListAllAsync(applicationId, new OrderPaymentQueryModel());

            Assert.Equal(new[] { "IN-1", "IN-2" }, filtered.Select(x => x.TransactionId));
            // An empty query applies only the application filter, so it returns all six rows of
            // this application, including FAILED and the empty id, but not OTHER-APP.
            Assert.Equal(6, all.Count());
        }

        [Fact]
        public async Task PatchUpdateAsync_WritesOnlyTheFieldsThatAreSet()
        {
            Guid applicationId = Guid.NewGuid();
            Guid periodId = await app.AddPeriodAsync(applicationId);
            Guid userId = Guid.NewGuid();
            ITransactionControlPeriodRepository repository = app.Service<ITransactionControlPeriodRepository>();

            // The first patch sets both flags. The second sets only IsAllowToUploadFile, so
            // IsErrorUploadFile must stay true. The third targets another application and must
            // change nothing.
            await repository.PatchUpdateAsync(applicationId, new[] { new TransactionControlPeriodPatchRequestModel { Id = periodId, IsErrorUploadFile = true, IsAllowToUploadFile = false } }, userId);
            await repository.PatchUpdateAsync(applicationId, new[] { new TransactionControlPeriodPatchRequestModel { Id = periodId, IsAllowToUploadFile = true } }, userId);
            await repository.PatchUpdateAsync(Guid.NewGuid(), new[] { new TransactionControlPeriodPatchRequestModel { Id = periodId, IsErrorUploadFile = false } }, userId);

            (bool? IsError, bool? IsAllowToUpload, bool? IsCompleted, Guid? UpdatedBy) period = await app.QueryAsync<(bool?, bool?, bool?, Guid?)>(
                "SELECT is_error_upload_file, is_allow_to_upload_file, is_completed_upload_file, updated_by FROM transaction_control_period WHERE id = @periodId",
                new { periodId });
            // Completion was never set by AddPeriodAsync or by any patch, so it stays null.
            // updated_by holds the patching user.
            Assert.Equal((true, true, null, userId), period);
            Assert.Null(await repository.FindAsync(Guid.NewGuid(), periodId));
        }

        [Fact]
        public async Task SaveAsync_UpdatesTheRecordWithTheSameId()
        {
            Guid applicationId = Guid.NewGuid();
            Guid periodId = Guid.NewGuid();
            IPaymentTransactionControlRepository repository = app.Service<IPaymentTransactionControlRepository>();
            OrderFormPaymentTransactionControlEntity record = new OrderFormPaymentTransactionControlEntity { TransactionId = "FT-SAVE", PeriodId = periodId, Amount = 10, StatusEnumObj = PaymentStatusEnum.Paid };
            // The id comes from GetTransactionControlId, so both saves address one row and the
            // second changes Amount from 10 to 20 instead of adding a row.
            record.Id = record.GetTransactionControlId();

            await repository.SaveAsync(applicationId, new[] { record });
            record.Amount = 20;
            await repository.SaveAsync(applicationId, new[] { record });

            OrderFormPaymentTransactionControlEntity saved = Assert.Single(await repository.GetAllByPeriodAsync(applicationId, periodId));
            Assert.Equal(20, saved.Amount);
            // Lookups are scoped by application, so the correct id under another application finds
            // nothing.
            Assert.Null(await repository.FindAsync(Guid.NewGuid(), record.Id));
        }
    }
}
