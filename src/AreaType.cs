namespace AlphaTrayPan
{
	/// <summary>
	/// The area a settings item (button) belongs to: the primary area is 1 and any other area 2.
	/// </summary>
	public class AreaType
	{
		public const int AreaNone = 0;
		public const int AreaPrimary = 1;
	}
}
