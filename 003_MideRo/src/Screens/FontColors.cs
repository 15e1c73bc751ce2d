/*
 * Named text colours shared by the screens, some copied from XNA's built-in colours and the rest
 * built from opaque RGB values.
 */
using Microsoft.Xna.Framework;

namespace MideRo.Screens
{
   /// <summary>
   /// The fields are static and not readonly, so assigning one changes the colour for every later
   /// reader.
   /// </summary>
   public class FontColors
    {
        /// <summary>
        /// FromNonPremultiplied with alpha 255 gives a fully opaque colour, the same as its
        /// premultiplied form.
        /// </summary>
        public static Color VeryDarkGray = Color.FromNonPremultiplied(110, 110, 110, 255);
        public static Color DarkGray = Color.DarkGray;
        public static Color Gray = Color.Gray;
        public static Color Yellow = Color.Yellow;
        public static Color White = Color.White;
        public static Color Red = Color.Red;
        public static Color Black = Color.Black;
        public static Color DarkRed = Color.FromNonPremultiplied(55, 4, 54, 255);
        public static Color DarkGreen = Color.FromNonPremultiplied(34, 177, 76, 255);
        public static Color DarkGreen2 = Color.FromNonPremultiplied(94, 182, 101, 255);
        public static Color Orange = Color.FromNonPremultiplied(253, 151, 51, 255);
        public static Color Blue = Color.FromNonPremultiplied(28, 177, 234, 255);
        public static Color DimRed = Color.FromNonPremultiplied(176, 0, 0, 255);
    }
}
