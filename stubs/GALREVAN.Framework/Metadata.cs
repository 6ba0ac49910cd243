// Stand-in for the maker's GALREVAN.Framework (not to be had): metadata key/value pairs carried
// by entities, and the look-up of a value by its key.
namespace GALREVAN.Framework.Entities.Metadata
{
    /// <summary>
    /// One metadata entry: a key and its value.
    /// </summary>
    public class MetadataValue
    {
        /// <summary>
        /// Key of the entry, e.g. "OrderNumber".
        /// </summary>
        public string Key { get; set; }

        /// <summary>
        /// Value of the entry.
        /// </summary>
        public string Value { get; set; }
    }

    /// <summary>
    /// An entity that carries metadata entries.
    /// </summary>
    public interface IHasMetadataContent
    {
        /// <summary>
        /// The entity's metadata entries.
        /// </summary>
        List<MetadataValue> MetadataContentObjs { get; set; }
    }
}

namespace GALREVAN.Framework.Entities.Metadata.Extensions
{
    /// <summary>
    /// Look-ups on the metadata of an entity.
    /// </summary>
    public static class MetadataExtensions
    {
        /// <summary>
        /// Returns the value stored under the key, or null when the entity has no such entry.
        /// </summary>
        public static string GetMetadataValue(this IHasMetadataContent entity, string key)
        {
            return entity.MetadataContentObjs?.FirstOrDefault(x => x.Key == key)?.Value;
        }
    }
}
