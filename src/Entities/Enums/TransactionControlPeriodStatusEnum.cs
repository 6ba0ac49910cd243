namespace GALREVAN.OrderService.Entities.Enums
{
    /// <summary>
    /// Trạng thái của kỳ đối soát.
    /// </summary>
    public enum TransactionControlPeriodStatusEnum
    {
        Processing
    }
}
