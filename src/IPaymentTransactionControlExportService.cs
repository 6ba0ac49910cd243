/*
 * Contract for exporting payment transaction-control data as an Excel workbook stream.
 */
namespace GALREVAN.OrderService.Business;

public interface IPaymentTransactionControlExportService
{
    Task<MemoryStream> ExportExcelPaymentsTransactionControlAsync(Guid applicationId, OrderPaymentQueryModel queryModel);
}
