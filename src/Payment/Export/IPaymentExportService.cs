namespace GALREVAN.OrderService.Business.Payment.Export
{
    /// <summary>
    /// Interface xử lý xuất dữ liệu payment ra Excel
    /// </summary>
    public interface IPaymentExportService
    {
        /// <summary>
        /// Xuất danh sách thanh toán ra Excel
        /// </summary>
        /// <param name="applicationId">Id ứng dụng</param>
        /// <param name="queryModel">Điều kiện lọc dữ liệu</param>
        /// <returns>MemoryStream chứa file Excel</returns>
        Task<MemoryStream> ExportExcelPaymentsAsync(Guid applicationId, OrderPaymentQueryModel queryModel);
    }
}
