namespace MEDigest
{
	/// <summary>
	/// Summary description for Launcher.
	/// </summary>
	internal class Launcher
	{
		/// <summary>
		/// Only constructs the plugin; the host drives it through Init, Start and Stop.
		/// </summary>
		static void Main(string[] args)
		{
			DigestPlugin plugin = new DigestPlugin();
		}

	}
}
