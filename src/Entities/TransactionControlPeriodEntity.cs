namespace GALREVAN.OrderService.Entities
{
    /// <summary>
    /// Kỳ đối soát: the payment period a reconciliation file is imported for.
    /// </summary>
    public class TransactionControlPeriodEntity
    {
        /// <summary>
        /// Id of the period.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// Tên kỳ.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Start of the period.
        /// </summary>
        public DateTime? FromDate { get; set; }

        /// <summary>
        /// End of the period.
        /// </summary>
        public DateTime? ToDate { get; set; }
    }
}
