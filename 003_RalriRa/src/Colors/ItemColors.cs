using Xamarin.Forms;

namespace RalriRa.Colors
{
    /// <summary>
    /// Colours of a control row by the description's color attribute: "white" gives white text on
    /// a dark row; none or any other name gives dark text on a white row.
    /// </summary>
    public static class ItemColors
    {
        private static bool IsWhite(string color) => string.Equals(color, "white", System.StringComparison.OrdinalIgnoreCase);

        public static Color GetListItemTextColor(string color) => IsWhite(color) ? Color.White : Color.Black;
        public static Color GetListItemTopTextColor(string color) => IsWhite(color) ? Color.Black : Color.White;
        public static Color GetListItemBackGroundColor(string color) => IsWhite(color) ? Color.FromHex("#37474F") : Color.White;
        public static Color GetListItemTopBackGroundColor(string color) => IsWhite(color) ? Color.White : Color.FromHex("#37474F");
    }
}
