using GALREVAN.OrderService.Entities;

namespace GALREVAN.OrderService.Business.Shared
{
    /// <summary>
    /// Files of a reconciliation period under the web root.
    /// </summary>
    public static class TransactionControlHelper
    {
        /// <summary>
        /// Path of the period's file: &lt;webRoot&gt;/&lt;folder&gt;/&lt;period id&gt;.&lt;extension&gt;.
        /// </summary>
        public static string GetTransactionControlPeriodFilePath(string webRootPath, string folderName, TransactionControlPeriodEntity period, string extension)
        {
            return Path.Combine(webRootPath, folderName, $"{period.Id}.{extension}");
        }

        /// <summary>
        /// Writes the reconciliation result as text, creating the folder when it is missing.
        /// </summary>
        public static void WriteTransactionControlResultToFileTxt(string filePath, string content)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(filePath));
            File.WriteAllText(filePath, content);
        }
    }
}
