using GALREVAN.OrderService.Entities;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Storage of reconciliation periods.
    /// </summary>
    public interface ITransactionControlPeriodRepository
    {
        /// <summary>
        /// The period, or null when the application has none with that id.
        /// </summary>
        Task<TransactionControlPeriodEntity> FindAsync(Guid applicationId, Guid id);

        /// <summary>
        /// Writes the fields that each model sets, and who changed the period and when.
        /// </summary>
        Task PatchUpdateAsync(Guid applicationId, IEnumerable<TransactionControlPeriodPatchRequestModel> models, Guid userId);
    }
}
