/*
 * Links each payment to its reconciliation record and compares the two. Payments and records get
 * their record id the same way, by hashing the transaction id into a Guid, so the record for a
 * payment can be found by id without a search. The conversion then sets one flag per field, plus a
 * combined flag that is true only when all seven hold.
 */
using System.Security.Cryptography;
using System.Text;
using GALREVAN.Framework.Entities.Metadata.Extensions;
using GALREVAN.OrderService.Entities;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Matching of payments with their reconciliation records.
    /// </summary>
    public static class PaymentTransactionControlExtensions
    {
        /// <summary>
        /// Id of the reconciliation record of the payment, made from its transaction id.
        /// </summary>
        public static Guid GetTransactionControlId(this BaseOrderFormPaymentEntity payment)
        {
            return GetTransactionControlId(payment.TransactionId);
        }

        /// <summary>
        /// Id of the record, made from its transaction id: the same as its payment's.
        /// </summary>
        public static Guid GetTransactionControlId(this OrderFormPaymentTransactionControlEntity transactionControl)
        {
            // Both overloads pass the transaction id to the same hash, so a payment and a record
            // with equal transaction ids always get the same id.
            return GetTransactionControlId(transactionControl.TransactionId);
        }

        /// <summary>
        /// The payment beside its record (null when none was found), compared field by field.
        /// </summary>
        public static PaymentTransactionControlResponseModel ConvertToPaymentTransactionControlResponseModel(this BaseOrderFormPaymentEntity payment, OrderFormPaymentTransactionControlEntity transactionControl)
        {
            // Read before the null check because the order number is returned even when there is
            // no record.
            string orderNumber = payment.GetMetadataValue("OrderNumber");
            PaymentTransactionControlAutoCheckMatchResult match = new PaymentTransactionControlAutoCheckMatchResult();
            // With no record, every flag stays false, so AutoCheckMatchAll is false too.
            if (transactionControl != null)
            {
                match.TransactionIdMatch = payment.TransactionId == transactionControl.TransactionId;
                // Unlike the name and description, the order number is compared exactly, so case
                // and surrounding spaces count.
                match.OrderNumberMatch = string.IsNullOrEmpty(transactionControl.OrderNumber) || transactionControl.OrderNumber == orderNumber;
                match.CustomerNameMatch = string.IsNullOrEmpty(transactionControl.CustomerName) || SameText(payment.CustomerName, transactionControl.CustomerName);
                match.DescriptionMatch = SameText(payment.Description, transactionControl.Description);
                match.AmountMatch = payment.Amount == transactionControl.Amount;
                // Dividing ticks by TicksPerMinute truncates both times to whole minutes. So
                // 10:15:01 and 10:15:59 match, but 10:15:59 and 10:16:00 do not. A record without
                // a time never matches.
                match.SubmittedTimeMatch = transactionControl.SubmittedTime.HasValue
                    && payment.SubmittedTime.Ticks / TimeSpan.TicksPerMinute == transactionControl.SubmittedTime.Value.Ticks / TimeSpan.TicksPerMinute;
                match.StatusEnumObjMatch = payment.StatusEnumObj == transactionControl.StatusEnumObj;
            }

            return new PaymentTransactionControlResponseModel()
            {
                TransactionId = payment.TransactionId,
                OrderNumber = orderNumber,
                CustomerName = payment.CustomerName,
                Description = payment.Description,
                Amount = payment.Amount,
                SubmittedTime = payment.SubmittedTime,
                StatusEnumObj = payment.StatusEnumObj,
                TransactionControl = transactionControl,
                AutoCheckMatchResult = match,
                AutoCheckMatchAll = match.TransactionIdMatch && match.OrderNumberMatch && match.CustomerNameMatch && match.DescriptionMatch
                    && match.AmountMatch && match.SubmittedTimeMatch && match.StatusEnumObjMatch
            };
        }

        private static Guid GetTransactionControlId(string transactionId)
        {
            // The 16-byte MD5 digest of the UTF-8 text is exactly the size a Guid needs, so the
            // same text always gives the same id. A null transaction id is hashed as the empty
            // string, so every entity without one maps to one shared id.
            return new Guid(MD5.HashData(Encoding.UTF8.GetBytes(transactionId ?? string.Empty)));
        }

        private static bool SameText(string left, string right)
        {
            // Ignores surrounding spaces and letter case. Two nulls count as equal; a null and a
            // text do not.
            return string.Equals(left?.Trim(), right?.Trim(), StringComparison.OrdinalIgnoreCase);
        }
    }
}
