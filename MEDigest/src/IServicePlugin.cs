namespace ML.Svc
{
	/// <summary>
	/// The service host as a plug-in sees it: handed to the plug-in's Init.
	/// </summary>
	public interface IServiceHost
	{
	}

	/// <summary>
	/// A plug-in that the suite's service host loads: Init with the host, Start when the host
	/// starts, Stop when the host shuts down.
	/// </summary>
	public interface IServicePlugin
	{
		string GetPluginName();
		bool Init(IServiceHost host);
		bool Start();
		void Stop();
	}
}
