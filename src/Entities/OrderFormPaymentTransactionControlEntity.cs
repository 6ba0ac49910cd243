using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Entities
{
    /// <summary>
    /// Một dòng đối soát: a transaction as the imported reconciliation file gives it.
    /// </summary>
    public class OrderFormPaymentTransactionControlEntity : IHasMetadataContent
    {
        /// <summary>
        /// Id of the record.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Id of the reconciliation period.
        /// </summary>
        public Guid PeriodId { get; set; }

        /// <summary>
        /// Mã giao dịch.
        /// </summary>
        public string TransactionId { get; set; }

        /// <summary>
        /// Mã đơn hàng.
        /// </summary>
        public string OrderNumber { get; set; }

        /// <summary>
        /// Khách hàng.
        /// </summary>
        public string CustomerName { get; set; }

        /// <summary>
        /// Thông tin giao dịch.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Số tiền.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Ngày giao dịch.
        /// </summary>
        public DateTime? SubmittedTime { get; set; }

        /// <summary>
        /// Trạng thái.
        /// </summary>
        public PaymentStatusEnum StatusEnumObj { get; set; }

        /// <summary>
        /// Metadata of the record.
        /// </summary>
        public List<MetadataValue> MetadataContentObjs { get; set; }
    }
}
