// Stand-in for the maker's GALREVAN.Framework (not to be had): the acting user of a request.
namespace GALREVAN.Framework.Business
{
    /// <summary>
    /// The user on whose behalf a request runs.
    /// </summary>
    public class RequestUser
    {
        /// <summary>
        /// Id of the acting user.
        /// </summary>
        public Guid UserId { get; set; }
    }
}
