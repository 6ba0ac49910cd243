namespace GALREVAN.OrderService.Entities.Enums
{
    /// <summary>
    /// Keys of the error messages the reconciliation reports; their names are the messages.
    /// </summary>
    public enum ExceptionMessageType
    {
        TransactionControlPeriodNotFound,
        FileNotCorrectFormat
    }
}
