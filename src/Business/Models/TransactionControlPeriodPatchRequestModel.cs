using GALREVAN.OrderService.Entities.Enums;

namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// Fields of a period to change; a field left null is not changed.
    /// </summary>
    public class TransactionControlPeriodPatchRequestModel
    {
        /// <summary>
        /// Id of the period.
        /// </summary>
        public Guid Id { get; set; }

        /// <summary>
        /// The uploaded file has been handled.
        /// </summary>
        public bool? IsCompletedUploadFile { get; set; }

        /// <summary>
        /// A file may be uploaded.
        /// </summary>
        public bool? IsAllowToUploadFile { get; set; }

        /// <summary>
        /// The uploaded file had errors.
        /// </summary>
        public bool? IsErrorUploadFile { get; set; }

        /// <summary>
        /// The uploaded file may be downloaded.
        /// </summary>
        public bool? IsAllowToDownloadFile { get; set; }

        /// <summary>
        /// Trạng thái của kỳ.
        /// </summary>
        public TransactionControlPeriodStatusEnum? StatusEnumObj { get; set; }
    }
}
