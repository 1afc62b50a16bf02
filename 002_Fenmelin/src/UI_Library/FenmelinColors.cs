/*
 * Shared brand colours; the blue matches the help box title colour.
 */
using System.Drawing;

namespace UI_Library
{
	public static class FenmelinColors
	{
		public static Color FenmelinBlue = Color.FromArgb(0, 20, 110);

		public static Color FenmelinOrange = Color.FromArgb(150, 67, 2);
	}
}
