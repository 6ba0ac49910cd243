using GALREVAN.OrderService.Entities;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// What the import hands on to its background validation.
    /// </summary>
    public class HandleImportExcelModel
    {
        /// <summary>
        /// The period imported for.
        /// </summary>
        public TransactionControlPeriodEntity TransactionControlPeriodEntity { get; set; }

        /// <summary>
        /// Where the uploaded file was saved.
        /// </summary>
        public string FullPath { get; set; }
    }
}
