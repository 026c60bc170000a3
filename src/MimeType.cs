using System.Web;

namespace MelodyManager
{
    /// <summary>
    /// Content type of a result file, from its extension.
    /// </summary>
    public static class MimeType
    {
        public static string Get(string extension)
        {
            return MimeMapping.GetMimeMapping(extension);
        }
    }
}
