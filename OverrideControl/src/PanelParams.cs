/*
 * Bundles two fonts with their colors, two text strings, mouse-move and mouse-leave colors, and a
 * width and height into one value type.
 */
using System.Drawing;

namespace OverrideControl
{
    public struct PanelParams
    {
        public Font PathFont;
        public Font AvailFont;
        public Color PathFontColor;
        public Color AvailFontColor;
        public string PathText;
        public string AvailText;
        public Color MouseMoveColor;
        public Color MouseLeaveColor;
        public int Width;
        public int Height;
    }
}
