using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// A payment beside its reconciliation record, with the result of comparing the two.
    /// </summary>
    public class PaymentTransactionControlResponseModel
    {
        /// <summary>
        /// Mã giao dịch of the payment.
        /// </summary>
        public string TransactionId { get; set; }

        /// <summary>
        /// Mã đơn hàng of the payment.
        /// </summary>
        public string OrderNumber { get; set; }

        /// <summary>
        /// Khách hàng of the payment.
        /// </summary>
        public string CustomerName { get; set; }

        /// <summary>
        /// Nội dung of the payment.
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Số tiền of the payment.
        /// </summary>
        public decimal? Amount { get; set; }

        /// <summary>
        /// Thời gian of the payment.
        /// </summary>
        public DateTime? SubmittedTime { get; set; }

        /// <summary>
        /// Trạng thái of the payment.
        /// </summary>
        public PaymentStatusEnum? StatusEnumObj { get; set; }

        /// <summary>
        /// The reconciliation record, or null when none was found.
        /// </summary>
        public OrderFormPaymentTransactionControlEntity TransactionControl { get; set; }

        /// <summary>
        /// Which fields of the payment and the record match.
        /// </summary>
        public PaymentTransactionControlAutoCheckMatchResult AutoCheckMatchResult { get; set; }

        /// <summary>
        /// True when every field matches.
        /// </summary>
        public bool AutoCheckMatchAll { get; set; }
    }

    /// <summary>
    /// Field by field result of comparing a payment with its reconciliation record.
    /// </summary>
    public class PaymentTransactionControlAutoCheckMatchResult
    {
        /// <summary>
        /// The transaction ids are equal.
        /// </summary>
        public bool TransactionIdMatch { get; set; }

        /// <summary>
        /// The record has no order number, or the payment's equals it.
        /// </summary>
        public bool OrderNumberMatch { get; set; }

        /// <summary>
        /// The record has no customer name, or the payment's equals it.
        /// </summary>
        public bool CustomerNameMatch { get; set; }

        /// <summary>
        /// The descriptions are equal.
        /// </summary>
        public bool DescriptionMatch { get; set; }

        /// <summary>
        /// The amounts are equal.
        /// </summary>
        public bool AmountMatch { get; set; }

        /// <summary>
        /// The times fall in the same minute.
        /// </summary>
        public bool SubmittedTimeMatch { get; set; }

        /// <summary>
        /// The statuses are equal.
        /// </summary>
        public bool StatusEnumObjMatch { get; set; }
    }
}
