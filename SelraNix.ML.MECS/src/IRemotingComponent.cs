namespace ML.Remoting
{
	/// <summary>
	/// A component that the suite's service host publishes over remoting: Init when the host
	/// starts it, UnInit when the host shuts down.
	/// </summary>
	public interface IRemotingComponent
	{
		bool Init(string ConfigDir);
		void UnInit();
	}
}
