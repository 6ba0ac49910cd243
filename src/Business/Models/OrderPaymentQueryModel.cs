using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Điều kiện lọc thanh toán.
    /// </summary>
    public class OrderPaymentQueryModel
    {
        /// <summary>
        /// Payments submitted at or after this time.
        /// </summary>
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// Payments submitted at or before this time.
        /// </summary>
        public DateTime? ToDate { get; set; }

        /// <summary>
        /// Only payments in one of these statuses, when any is given.
        /// </summary>
        public List<PaymentStatusEnum> StatusEnumObjs { get; set; }

        /// <summary>
        /// Only payments that have a transaction id.
        /// </summary>
        public bool RequiredTransactionId { get; set; }
    }
}
