using System.IO;
using Framework;

namespace DressmakerCoop.Plugin
{
    public static partial class DressCodec
    {
        /// <summary>
        /// Resolves a lowercase asset GUID. An empty id is null unless the asset is required; an
        /// unknown id or an asset of another type refuses the payload.
        /// </summary>
        private static T Asset<T>(string id, bool required) where T : ScriptableEnum
        {
            if (string.IsNullOrEmpty(id))
            {
                if (required) throw new InvalidDataException("Missing " + typeof(T).Name);
                return null;
            }
            if (!(ScriptableEnum.GetValueFromGUID(id) is T asset))
            {
                throw new InvalidDataException("Unknown " + typeof(T).Name + " " + id);
            }
            return asset;
        }
    }
}
