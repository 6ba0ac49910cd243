using GALREVAN.Framework.Business;
using GALREVAN.Framework.Entities;
using static GALREVAN.Framework.Entities.Enums.CommonEnums;

namespace GALREVAN.OrderService.Business;

/// <summary>
/// Contract for importing and exporting reconciliation files tied to a payment period.
/// </summary>
public interface ITransactionControlImportExport
{
    /// <summary>
    /// Folder names used under the web root for uploaded import files and for templates.
    /// </summary>
    public const string ImportFolderName = "ImportFile";
    public const string TemplateFolderName = "TemplateFile";
    /// <summary>
    /// Key reported when an uploaded file does not match the expected layout.
    /// </summary>
    public const string FileNotCorrectFormat = "FileNotCorrectFormat";

    /// <summary>
    /// Xuất file import ra Excel
    /// </summary>
    /// <param name="applicationId">Id của App</param>
    /// <param name="periodId">Id của kỳ thanh toán</param>
    /// <returns>MemoryStream</returns>
    Task<MemoryStream> DownloadImportExcelFile(Guid applicationId, Guid periodId);

    /// <summary>
    /// Xuất file kết quả import ra txt
    /// </summary>
    /// <param name="applicationId">Id của App</param>
    /// <param name="periodId">Id của kỳ thanh toán</param>
    /// <returns>MemoryStream</returns>
    Task<MemoryStream> DownloadResultTxtFile(Guid applicationId, Guid periodId);

    /// <summary>
    /// Import excel đối soát theo TransactionId 
    /// </summary>
    Task ImportExcel(Guid applicationId, Guid periodId, Microsoft.AspNetCore.Http.IFormFile file, RequestUser actor);

    /// <summary>
    /// Import excel đối soát theo mã điều kiện 
    /// </summary>
    Task ImportExcel(Guid applicationId, Guid periodId, Microsoft.AspNetCore.Http.IFormFile file, string typeTransactionControl, RequestUser actor);

    /// <summary>
    /// Export danh sách giao dịch có đối soát theo PeriodId
    /// </summary>
    Task<MemoryStream> ExportExcel(Guid applicationId, Guid periodId, string typeTransactionControl, RequestUser actor);

    /// <summary>
    /// Cập nhật đối soát theo PeriodId
    /// </summary>
    Task<MemoryStream> UpdatePaymentTransactionControlByPeriodId(Guid applicationId, Guid periodId, string typeTransactionControl);

    /// <summary>
    /// Synchronous, unlike the other members, and returns the blank template for the given
    /// reconciliation type.
    /// </summary>
    MemoryStream DownloadTemplateExcel(Guid applicationId, string typeTransactionControl);
}
