/*
 * Declares a class whose constructor and test method both do nothing.
 */
namespace AlphaTrayPan
{
	public class DNG100BTProxy
	{
		public DNG100BTProxy()
		{

		}

		public void test()
		{
		}

	}
}
