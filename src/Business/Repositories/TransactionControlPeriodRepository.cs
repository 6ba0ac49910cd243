/*
 * Reads reconciliation periods and patches their upload flags and status, always scoped to one
 * application.
 */
using Dapper;
using GALREVAN.OrderService.Entities;
using Npgsql;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Reconciliation periods in the table transaction_control_period.
    /// </summary>
    public class TransactionControlPeriodRepository : PostgreSqlRepository, ITransactionControlPeriodRepository
    {
        /// <summary>
        /// Khởi tạo repository
        /// </summary>
        public TransactionControlPeriodRepository(NpgsqlDataSource dataSource) : base(dataSource)
        {
        }

        /// <summary>
        /// The period, or null when the application has none with that id.
        /// </summary>
        public virtual async Task<TransactionControlPeriodEntity> FindAsync(Guid applicationId, Guid id)
        {
            await using NpgsqlConnection connection = await DataSource.OpenConnectionAsync();
            // Reads only the id, name and date range; the flags and status that PatchUpdateAsync
            // writes are not loaded. Returns null when no row matches.
            return await connection.QuerySingleOrDefaultAsync<TransactionControlPeriodEntity>(
                "SELECT id, name, from_date, to_date FROM transaction_control_period WHERE application_id = @ApplicationId AND id = @Id",
                new { ApplicationId = applicationId, Id = id });
        }

        /// <summary>
        /// Writes the fields that each model sets, and who changed the period and when.
        /// </summary>
        public virtual async Task PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionControlPeriodPatchRequestModel> models, Guid userId)
        {
            await using NpgsqlConnection connection = await DataSource.OpenConnectionAsync();
            // Runs once per model. Each COALESCE keeps the stored value when the model's field is
            // null. For example, a model with only IsErrorUploadFile = true changes just that
            // column, plus updated_by and updated_time, which take the server's local time without
            // time zone. The status is sent as its int value; a null status stays null and is kept
            // as stored. A model whose id is not in the application updates no row and raises no
            // error.
            await connection.ExecuteAsync(
                "UPDATE transaction_control_period SET"
                + " is_completed_upload_file = COALESCE(@IsCompletedUploadFile, is_completed_upload_file),"
                + " is_allow_to_upload_file = COALESCE(@IsAllowToUploadFile, is_allow_to_upload_file),"
                + " is_error_upload_file = COALESCE(@IsErrorUploadFile, is_error_upload_file),"
                + " is_allow_to_download_file = COALESCE(@IsAllowToDownloadFile, is_allow_to_download_file),"
                + " status_enum_obj = COALESCE(@StatusEnumObj, status_enum_obj),"
                + " updated_by = @UserId, updated_time = LOCALTIMESTAMP"
                + " WHERE application_id = @ApplicationId AND id = @Id",
                models.Select(x => new
                {
                    ApplicationId = applicationId,
                    UserId = userId,
                    x.Id,
                    x.IsCompletedUploadFile,
                    x.IsAllowToUploadFile,
                    x.IsErrorUploadFile,
                    x.IsAllowToDownloadFile,
                    StatusEnumObj = (int?)x.StatusEnumObj
                }));
        }
    }
}
