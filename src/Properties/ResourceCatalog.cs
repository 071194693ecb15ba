using System.Globalization;
using System.Resources;

namespace FwUpdateTool.Properties
{
    /// <summary>
    /// Reads the texts (Texts.resx, each key stored per language as "_Ja" / "_En") and the product
    /// values (UpdateProduct.resx). A missing key reads as "", never null.
    /// </summary>
    internal static class ResourceCatalog
    {
        private static readonly ResourceManager Texts = new ResourceManager("FwUpdateTool.Properties.Texts", typeof(ResourceCatalog).Assembly);

        private static readonly ResourceManager UpdateProduct = new ResourceManager("FwUpdateTool.Properties.UpdateProduct", typeof(ResourceCatalog).Assembly);

        public static string GetLocalizedText(string baseKey, bool isEnglish)
        {
            return Texts.GetString(baseKey + (isEnglish ? "_En" : "_Ja"), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        public static string GetUpdateProductValue(string key)
        {
            return UpdateProduct.GetString(key, CultureInfo.InvariantCulture) ?? string.Empty;
        }
    }
}
