using System.Globalization;

namespace Bradenix.Util
{
    public static class ColorUtil
    {
        /// <summary>
        /// Black text for a light "#RRGGBB" background, white for a dark one, by perceived
        /// brightness.
        /// </summary>
        public static string GetContrastingColorFor(string backgroundColor)
        {
            var rgb = int.Parse(backgroundColor.TrimStart('#'), NumberStyles.HexNumber);
            var brightness = ((rgb >> 16) & 0xFF) * 299 + ((rgb >> 8) & 0xFF) * 587 + (rgb & 0xFF) * 114;
            return brightness >= 128000 ? "#000000" : "#FFFFFF";
        }
    }
}
