using GALREVAN.OrderService.Entities;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Storage of payments.
    /// </summary>
    public interface IOrderPaymentRepository
    {
        /// <summary>
        /// The application's payments that match the query, ordered by submitted time.
        /// </summary>
        Task<IEnumerable<BaseOrderFormPaymentEntity>> ListAllAsync(Guid applicationId, OrderPaymentQueryModel query);
    }
}
