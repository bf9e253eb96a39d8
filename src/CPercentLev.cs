namespace AlphaTrayPan
{
	/// <summary>
	/// Converts between device levels (0 to 254) and percentages (0 to 100), rounding to the
	/// nearest, so that a percentage sent as a level reads back unchanged.
	/// </summary>
	public class CPercentLev
	{
		const int m_MaxLevel = 254;

		public static int ConvertLevel2Percent(int Level)
		{
			return (Level * 100 + m_MaxLevel / 2) / m_MaxLevel;
		}

		public static int ConvertPercent2Level(int Percent)
		{
			return (Percent * m_MaxLevel + 50) / 100;
		}
	}
}
