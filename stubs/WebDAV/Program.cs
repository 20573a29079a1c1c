// Runs the Exchange WebDAV stand-in (see WebDAVServer.cs) until standard input closes.
using System;

namespace WebDAVStub
{
	static class Program
	{
		static int Main(string[] args)
		{
			if (args.Length != 2 && args.Length != 4)
			{
				Console.Error.WriteLine("usage: WebDAVStub.exe <folder> <port> [<user> <password>]");
				return 1;
			}
			using (WebDAVServer server = new WebDAVServer(args[0], int.Parse(args[1]), args.Length == 4 ? args[2] : null, args.Length == 4 ? args[3] : null))
			{
				Console.WriteLine("WebDAV on {0} over {1}; close standard input to stop.", server.Url, args[0]);
				while (Console.ReadLine() != null)
				{
				}
			}
			return 0;
		}
	}
}
