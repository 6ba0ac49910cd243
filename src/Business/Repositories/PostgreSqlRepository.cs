/*
 * Gives the repositories a shared PostgreSQL data source and configures Dapper once for the
 * process: snake_case columns map to properties, and metadata lists convert to and from JSON text.
 */
using System.Data;
using Dapper;
using GALREVAN.Framework.Entities.Metadata;
using Newtonsoft.Json;
using Npgsql;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Base of the repositories on PostgreSQL: snake_case columns, metadata stored as JSON text.
    /// </summary>
    public abstract class PostgreSqlRepository
    {
        /// <summary>
        /// Runs once, before the first repository is constructed. Both settings are global to
        /// Dapper, so they affect every query in the process.
        /// </summary>
        static PostgreSqlRepository()
        {
            DefaultTypeMap.MatchNamesWithUnderscores = true;
            SqlMapper.AddTypeHandler(new MetadataContentTypeHandler());
        }

        /// <summary>
        /// Khởi tạo repository
        /// </summary>
        protected PostgreSqlRepository(NpgsqlDataSource dataSource)
        {
            DataSource = dataSource;
        }

        /// <summary>
        /// The database.
        /// </summary>
        protected NpgsqlDataSource DataSource { get; }

        private class MetadataContentTypeHandler : SqlMapper.TypeHandler<List<MetadataValue>>
        {
            public override List<MetadataValue> Parse(object value)
            {
                // The column value is read as text; JSON null gives a null list.
                return JsonConvert.DeserializeObject<List<MetadataValue>>((string)value);
            }

            public override void SetValue(IDbDataParameter parameter, List<MetadataValue> value)
            {
                parameter.DbType = DbType.String;
                // A null list is stored as SQL NULL rather than as the text null.
                parameter.Value = value == null ? DBNull.Value : JsonConvert.SerializeObject(value);
            }
        }
    }
}
