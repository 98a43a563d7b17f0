/*
 * Plain holder for one line-width option: its position, the name shown for it, and its width in
 * pixels, all settable after construction.
 */
namespace WpfApplication
{
	public class LineWidthType
	{
		public LineWidthType(int position, string displayName, int pixel)
		{
			Position = position;
			DisplayName = displayName;
			Pixel = pixel;
		}

		public int Position { get; set; }
		public string DisplayName { get; set; }
		public int Pixel { get; set; }
	}
}
