/*
 * Reads one application's payments with Dapper, adding a SQL condition for each filter the query
 * sets, and returns them ordered by submitted time.
 */
using Dapper;
using GALREVAN.OrderService.Entities;
using Npgsql;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Payments in the table order_form_payment.
    /// </summary>
    public class OrderPaymentRepository : PostgreSqlRepository, IOrderPaymentRepository
    {
        /// <summary>
        /// Khởi tạo repository
        /// </summary>
        public OrderPaymentRepository(NpgsqlDataSource dataSource) : base(dataSource)
        {
        }

        /// <summary>
        /// The application's payments that match the query, ordered by submitted time.
        /// </summary>
        public virtual async Task<IEnumerable<BaseOrderFormPaymentEntity>> ListAllAsync(Guid applicationId, OrderPaymentQueryModel query)
        {
            // metadata_content is aliased so that, with underscore matching, it maps to
            // MetadataContentObjs and is parsed from JSON by the base class's handler.
            string sql = "SELECT transaction_id, customer_name, description, amount, submitted_time, status_enum_obj, metadata_content AS metadata_content_objs"
                + " FROM order_form_payment WHERE application_id = @ApplicationId";
            if (query.FromDate.HasValue)
            {
                sql += " AND submitted_time >= @FromDate";
            }

            if (query.ToDate.HasValue)
            {
                sql += " AND submitted_time <= @ToDate";
            }

            if (query.StatusEnumObjs != null && query.StatusEnumObjs.Any())
            {
                // Statuses are sent as an int array of enum values, because ANY compares the
                // column against each element.
                sql += " AND status_enum_obj = ANY(@Statuses)";
            }

            if (query.RequiredTransactionId)
            {
                // COALESCE makes NULL and empty text both count as having no transaction id.
                sql += " AND COALESCE(transaction_id, '') <> ''";
            }

            await using NpgsqlConnection connection = await DataSource.OpenConnectionAsync();
            // Every value is passed whether or not its condition was added; a null StatusEnumObjs
            // gives a null Statuses. Dapper buffers rows by default, so all are read before the
            // connection is disposed.
            return await connection.QueryAsync<BaseOrderFormPaymentEntity>(
                sql + " ORDER BY submitted_time",
                new { ApplicationId = applicationId, query.FromDate, query.ToDate, Statuses = query.StatusEnumObjs?.Select(x => (int)x).ToArray() });
        }
    }
}
