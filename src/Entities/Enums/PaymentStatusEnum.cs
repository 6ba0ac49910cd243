namespace GALREVAN.OrderService.Entities.Enums
{
    /// <summary>
    /// Trạng thái thanh toán, in the order a payment moves through; the reconciliation compares
    /// against ReConciled, so the order matters.
    /// </summary>
    public enum PaymentStatusEnum
    {
        Pending,
        Paying,
        PaymentFailed,
        Paid,
        ReConciled
    }
}
