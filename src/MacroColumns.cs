/*
 * Static column indexes, zero-based, for the macro grid.
 */
namespace BraleLio
{
	public struct MacroColumns
	{
		public static int Number = 0;
		public static int Name = 1;
		public static int Duration = 2;
		public static int State = 3;
		public static int Played = 4;
		public static int TotalCues = 5;
		public static int LiveCues = 6;
	}
}
