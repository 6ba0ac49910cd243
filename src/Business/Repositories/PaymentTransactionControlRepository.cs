/*
 * Reads, upserts and deletes reconciliation records in PostgreSQL through Dapper. Every statement
 * filters on application_id, so rows of another application are never read or changed by these
 * methods. Each method opens its own pooled connection and disposes it on return. No method opens
 * a transaction, so each executed statement commits on its own.
 */
using Dapper;
using GALREVAN.OrderService.Entities;
using Npgsql;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Reconciliation records in the table order_form_payment_transaction_control.
    /// </summary>
    public class PaymentTransactionControlRepository : PostgreSqlRepository, IPaymentTransactionControlRepository
    {
        /// <summary>
        /// Shared by both reads. The metadata column is aliased so that underscore matching maps it
        /// to MetadataContentObjs.
        /// </summary>
        private const string SelectColumns = "SELECT id, period_id, transaction_id, order_number, customer_name, description, amount, submitted_time,"
            + " status_enum_obj, metadata_content AS metadata_content_objs FROM order_form_payment_transaction_control";

        /// <summary>
        /// Khởi tạo repository
        /// </summary>
        public PaymentTransactionControlRepository(NpgsqlDataSource dataSource) : base(dataSource)
        {
        }

        /// <summary>
        /// The record, or null when the application has none with that id.
        /// </summary>
        public virtual async Task<OrderFormPaymentTransactionControlEntity> FindAsync(Guid applicationId, Guid id)
        {
            await using NpgsqlConnection connection = await DataSource.OpenConnectionAsync();
            // Returns null when no row matches and throws if more than one row comes back.
            return await connection.QuerySingleOrDefaultAsync<OrderFormPaymentTransactionControlEntity>(
                SelectColumns + " WHERE application_id = @ApplicationId AND id = @Id",
                new { ApplicationId = applicationId, Id = id });
        }

        /// <summary>
        /// The records of the period, ordered by submitted time.
        /// </summary>
        public virtual async Task<IEnumerable<OrderFormPaymentTransactionControlEntity>> GetAllByPeriodAsync(Guid applicationId, Guid periodId)
        {
            await using NpgsqlConnection connection = await DataSource.OpenConnectionAsync();
            return await connection.QueryAsync<OrderFormPaymentTransactionControlEntity>(
                SelectColumns + " WHERE application_id = @ApplicationId AND period_id = @PeriodId ORDER BY submitted_time",
                new { ApplicationId = applicationId, PeriodId = periodId });
        }

        /// <summary>
        /// Inserts each record, or updates the one with its id; returns the saved records.
        /// </summary>
        public virtual async Task<IEnumerable<OrderFormPaymentTransactionControlEntity>> SaveAsync(Guid applicationId, IEnumerable<OrderFormPaymentTransactionControlEntity> records)
        {
            // Materialized once so the input is enumerated a single time and the same list can be
            // returned. The returned records are the ones passed in, not reread from the table.
            List<OrderFormPaymentTransactionControlEntity> saved = records.ToList();
            await using NpgsqlConnection connection = await DataSource.OpenConnectionAsync();
            // Given a sequence of parameter objects, Dapper runs the statement once per element.
            // ON CONFLICT (application_id, id) needs a unique key on those two columns. On a clash
            // it overwrites every other column, so saving a record whose id already exists
            // replaces that row's data.
            await connection.ExecuteAsync(
                "INSERT INTO order_form_payment_transaction_control (id, application_id, period_id, transaction_id, order_number, customer_name,"
                + " description, amount, submitted_time, status_enum_obj, metadata_content)"
                + " VALUES (@Id, @ApplicationId, @PeriodId, @TransactionId, @OrderNumber, @CustomerName, @Description, @Amount, @SubmittedTime,"
                + " @StatusEnumObj, @MetadataContentObjs)"
                + " ON CONFLICT (application_id, id) DO UPDATE SET period_id = excluded.period_id, transaction_id = excluded.transaction_id,"
                + " order_number = excluded.order_number, customer_name = excluded.customer_name, description = excluded.description,"
                + " amount = excluded.amount, submitted_time = excluded.submitted_time, status_enum_obj = excluded.status_enum_obj,"
                + " metadata_content = excluded.metadata_content",
                saved.Select(x =>
                {
                    // The entity's properties supply every named value except ApplicationId, which
                    // the entity lacks and which is added here. MetadataContentObjs goes through
                    // the base class's handler and is stored as JSON text.
                    DynamicParameters parameters = new DynamicParameters(x);
                    parameters.Add("ApplicationId", applicationId);
                    return parameters;
                }));
            return saved;
        }

        /// <summary>
        /// Deletes the records with these ids.
        /// </summary>
        public virtual async Task DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, Guid userId)
        {
            await using NpgsqlConnection connection = await DataSource.OpenConnectionAsync();
            // The ids are turned into an array for ANY. Ids that do not exist are skipped without
            // error, and an empty list deletes nothing.
            await connection.ExecuteAsync(
                "DELETE FROM order_form_payment_transaction_control WHERE application_id = @ApplicationId AND id = ANY(@Ids)",
                new { ApplicationId = applicationId, Ids = ids.ToArray() });
        }
    }
}
