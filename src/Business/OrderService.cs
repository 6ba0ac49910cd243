using GALREVAN.OrderService.Entities;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Đơn hàng và thanh toán.
    /// </summary>
    public class OrderService : IOrderService
    {
        private readonly IOrderPaymentRepository _orderPaymentRepository;

        /// <summary>
        /// Khởi tạo service
        /// </summary>
        public OrderService(IOrderPaymentRepository orderPaymentRepository)
        {
            _orderPaymentRepository = orderPaymentRepository;
        }

        /// <summary>
        /// The payments of the application that match the query, all in one page.
        /// </summary>
        public virtual async Task<PaginationResponseModel<BaseOrderFormPaymentEntity>> GetAllPaymentsAsync(Guid applicationId, OrderPaymentQueryModel queryModel)
        {
            return new PaginationResponseModel<BaseOrderFormPaymentEntity>()
            {
                Content = await _orderPaymentRepository.ListAllAsync(applicationId, queryModel)
            };
        }
    }
}
