using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace RalriRa.Icons
{
    /// <summary>
    /// Image files of the description's icon ids: "&lt;prefix&gt;_&lt;id&gt;.png", or for ids with
    /// frames "&lt;prefix&gt;_&lt;id&gt;_&lt;frame&gt;.png". The prefix is "w" (white icon) for the
    /// color attribute "white" and "b" (black icon) otherwise, as ItemColors colours the row.
    /// </summary>
    public static class IconNames
    {
        /// <summary>
        /// Frame counts: Blind from open (0) to closed (4), Light off (0) and on (1).
        /// </summary>
        private static readonly Dictionary<string, int> Frames = new Dictionary<string, int>
        {
            { "Blind", 5 },
            { "Light", 2 }
        };

        private static string Prefix(string color) => string.Equals(color, "white", System.StringComparison.OrdinalIgnoreCase) ? "w" : "b";

        public static FileImageSource GetSingleFileImageSource(string iconId, string color)
        {
            return iconId == null ? null : (FileImageSource)$"{Prefix(color)}_{iconId}.png";
        }

        /// <summary>
        /// Null for an icon id without frames.
        /// </summary>
        public static List<FileImageSource> GetMultipleFileImageSources(string iconId, string color)
        {
            if (iconId == null || !Frames.TryGetValue(iconId, out var count))
                return null;

            return Enumerable.Range(0, count).Select(frame => (FileImageSource)$"{Prefix(color)}_{iconId}_{frame}.png").ToList();
        }
    }
}
