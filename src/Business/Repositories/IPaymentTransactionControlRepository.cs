using GALREVAN.OrderService.Entities;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Storage of reconciliation records.
    /// </summary>
    public interface IPaymentTransactionControlRepository
    {
        /// <summary>
        /// The record, or null when the application has none with that id.
        /// </summary>
        Task<OrderFormPaymentTransactionControlEntity> FindAsync(Guid applicationId, Guid id);

        /// <summary>
        /// The records of the period, ordered by submitted time.
        /// </summary>
        Task<IEnumerable<OrderFormPaymentTransactionControlEntity>> GetAllByPeriodAsync(Guid applicationId, Guid periodId);

        /// <summary>
        /// Inserts each record, or updates the one with its id; returns the saved records.
        /// </summary>
        Task<IEnumerable<OrderFormPaymentTransactionControlEntity>> SaveAsync(Guid applicationId, IEnumerable<OrderFormPaymentTransactionControlEntity> records);

        /// <summary>
        /// Deletes the records with these ids.
        /// </summary>
        Task DeleteAsync(Guid applicationId, IEnumerable<Guid> ids, Guid userId);
    }
}
