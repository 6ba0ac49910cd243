namespace GALREVAN.OrderService.Business
{
    /// <summary>
    /// A page of results.
    /// </summary>
    public class PaginationResponseModel<T>
    {
        /// <summary>
        /// The items of the page.
        /// </summary>
        public IEnumerable<T> Content { get; set; }
    }
}
