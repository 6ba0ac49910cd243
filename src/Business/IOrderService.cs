using GALREVAN.OrderService.Entities;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Đơn hàng và thanh toán.
    /// </summary>
    public interface IOrderService
    {
        /// <summary>
        /// The payments of the application that match the query.
        /// </summary>
        Task<PaginationResponseModel<BaseOrderFormPaymentEntity>> GetAllPaymentsAsync(Guid applicationId, OrderPaymentQueryModel queryModel);
    }
}
