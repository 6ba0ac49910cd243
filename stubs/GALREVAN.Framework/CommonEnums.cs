// Stand-in for the maker's GALREVAN.Framework (not to be had): the framework's shared enums,
// of which the OrderService files use none.
namespace GALREVAN.Framework.Entities.Enums
{
    /// <summary>
    /// Holder of the framework's shared enums.
    /// </summary>
    public static class CommonEnums
    {
    }
}
