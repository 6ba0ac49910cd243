using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Entities
{
    /// <summary>
    /// Một thanh toán của đơn hàng.
    /// </summary>
    public class BaseOrderFormPaymentEntity : IHasMetadataContent
    {
        /// <summary>
        /// Mã giao dịch.
        /// </summary>
        public string TransactionId { get; set; }

        /// <summary>
        /// Khách hàng.
        /// </summary>
        public string CustomerName { get; set; }

        /// <summary>
        /// Nội dung.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Số tiền.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Thời gian giao dịch.
        /// </summary>
        public DateTime SubmittedTime { get; set; }

        /// <summary>
        /// Trạng thái thanh toán.
        /// </summary>
        public PaymentStatusEnum StatusEnumObj { get; set; }

        /// <summary>
        /// Metadata of the payment; holds the "OrderNumber".
        /// </summary>
        public List<MetadataValue> MetadataContentObjs { get; set; }
    }
}
