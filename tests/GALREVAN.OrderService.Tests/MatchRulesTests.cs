/*
 * Checks how a payment is converted into a transaction-control response against an imported
 * record. The tests cover the per-field match flags, the overall verdict, the fields copied from
 * the payment and the shared control id. Payment and Record describe one transaction, and they
 * differ only in ways the tests expect to still match. Each test changes a fresh copy before
 * converting.
 */
using GALREVAN.Framework.Entities.Metadata;
using GALREVAN.OrderService.Business;
using GALREVAN.OrderService.Entities;
using GALREVAN.OrderService.Entities.Enums;
using Xunit;

namespace GALREVAN.OrderService.Tests
{
    public class MatchRulesTests
    {
        /// <summary>
        /// The order number exists only in the metadata list under the OrderNumber key, and the
        /// response is expected to surface it from there.
        /// </summary>
        private static BaseOrderFormPaymentEntity Payment() => new BaseOrderFormPaymentEntity
        {
            TransactionId = "FT001",
            CustomerName = "Nguyen Van A",
            Description = "Thanh toan don hang",
            Amount = 150000,
            SubmittedTime = new DateTime(2026, 3, 5, 10, 0, 5),
            StatusEnumObj = PaymentStatusEnum.Paid,
            MetadataContentObjs = new List<MetadataValue> { new MetadataValue { Key = "OrderNumber", Value = "DH001" } }
        };

        // The import has no order number or customer name column: empty ones are not compared.
        private static OrderFormPaymentTransactionControlEntity Record() => new OrderFormPaymentTransactionControlEntity
        {
            TransactionId = "FT001",
            Description = "  THANH TOAN don hang ",
            Amount = 150000,
            SubmittedTime = new DateTime(2026, 3, 5, 10, 0, 50),
            StatusEnumObj = PaymentStatusEnum.Paid
        };

        [Fact]
        public void RecordEqualInEveryComparedField_MatchesAll()
        {
            // The record's description differs in case and surrounding spaces, and its time is 45
            // seconds later (10:00:05 against 10:00:50), yet everything must still match.
            PaymentTransactionControlResponseModel result = Payment().ConvertToPaymentTransactionControlResponseModel(Record());

            Assert.True(result.AutoCheckMatchAll);
            Assert.Equal("DH001", result.OrderNumber);
            Assert.Equal(150000, result.Amount);
            Assert.Equal(PaymentStatusEnum.Paid, result.StatusEnumObj);
            // TransactionControl carries the record that was passed in, not the payment.
            Assert.Equal("FT001", result.TransactionControl.TransactionId);
        }

        [Theory]
        [InlineData("TransactionId")]
        [InlineData("OrderNumber")]
        [InlineData("CustomerName")]
        [InlineData("Description")]
        [InlineData("Amount")]
        [InlineData("SubmittedTime")]
        [InlineData("StatusEnumObj")]
        public void OneFieldDiffers_OnlyItsFlagAndTheVerdictFail(string field)
        {
            OrderFormPaymentTransactionControlEntity record = Record();
            // Each case changes exactly one field, and the default branch serves the StatusEnumObj
            // row. The new time 10:01:00 is 55 seconds after the payment, and the test expects
            // that gap to fail where 45 seconds passed.
            switch (field)
            {
                case "TransactionId": record.TransactionId = "FT002"; break;
                case "OrderNumber": record.OrderNumber = "DH002"; break;
                case "CustomerName": record.CustomerName = "Tran Van B"; break;
                case "Description": record.Description = "Hoan tien"; break;
                case "Amount": record.Amount = 150001; break;
                case "SubmittedTime": record.SubmittedTime = new DateTime(2026, 3, 5, 10, 1, 0); break;
                default: record.StatusEnumObj = PaymentStatusEnum.PaymentFailed; break;
            }

            PaymentTransactionControlResponseModel result = Payment().ConvertToPaymentTransactionControlResponseModel(record);

            // Every property of the flag object is read by reflection, so adding or removing a
            // flag breaks the count of seven. Each property must be a bool named after its field
            // plus Match, for example AmountMatch.
            Dictionary<string, bool> flags = typeof(PaymentTransactionControlAutoCheckMatchResult).GetProperties()
                .ToDictionary(p => p.Name, p => (bool)p.GetValue(result.AutoCheckMatchResult));
            Assert.Equal(7, flags.Count);
            Assert.All(flags, flag => Assert.Equal(flag.Key != field + "Match", flag.Value));
            Assert.False(result.AutoCheckMatchAll);
        }

        [Fact]
        public void NoRecord_KeepsThePaymentAndFailsEveryFlag()
        {
            // A null record must not throw: the payment's own fields survive, TransactionControl
            // stays null and every flag is false.
            PaymentTransactionControlResponseModel result = Payment().ConvertToPaymentTransactionControlResponseModel(null);

            Assert.Null(result.TransactionControl);
            Assert.Equal("FT001", result.TransactionId);
            Assert.False(result.AutoCheckMatchAll);
            Assert.All(typeof(PaymentTransactionControlAutoCheckMatchResult).GetProperties(), p => Assert.False((bool)p.GetValue(result.AutoCheckMatchResult)));
        }

        [Fact]
        public void PaymentAndRecordOfOneTransaction_ShareTheTransactionControlId()
        {
            // Payment and record differ in time and description but share TransactionId FT001, and
            // they are expected to yield the same non-empty id.
            Guid paymentId = Payment().GetTransactionControlId();

            Assert.NotEqual(Guid.Empty, paymentId);
            Assert.Equal(paymentId, Record().GetTransactionControlId());
            Assert.NotEqual(paymentId, new OrderFormPaymentTransactionControlEntity { TransactionId = "FT002" }.GetTransactionControlId());
        }
    }
}
