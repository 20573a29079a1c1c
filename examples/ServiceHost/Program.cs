// Example of the suite's service host, which is not part of this repository: it publishes the
// remoting components on a TCP channel bound to 127.0.0.1 and on an IPC channel, calls their
// Init, and calls their UnInit once standard input closes; it drives the digest plug-in through
// Init and Start, and Stop when it shuts down.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Configuration;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Remoting.Channels.Ipc;

using ML.Remoting;
using ML.Svc;

namespace ServiceHost
{
	class Program : IServiceHost
	{
		static int Main(string[] args)
		{
			Hashtable props = new Hashtable();
			props["port"] = int.Parse(ConfigurationManager.AppSettings["RemotingPort"]);
			props["bindTo"] = "127.0.0.1";
			ChannelServices.RegisterChannel(new TcpChannel(props, null, null), false);
			Hashtable ipcProps = new Hashtable();
			ipcProps["portName"] = ConfigurationManager.AppSettings["IpcPortName"];
			ChannelServices.RegisterChannel(new IpcChannel(ipcProps, null, null), false);

			string configDir = ConfigurationManager.AppSettings["ProductPath"];
			Dictionary<string, IRemotingComponent> components = new Dictionary<string, IRemotingComponent>();
			components["Configuration"] = (IRemotingComponent)SelraNix.ML.MECS.Configuration.CreateInstance();
			components["TicketManager"] = (IRemotingComponent)SelraNix.ML.TicketManager.TicketManager.CreateInstance();
			components["DashBoardStatistics"] = (IRemotingComponent)SelraNix.ML.MEDashBoardPlugin.DashBoardStatistics.CreateInstance();
			components["PublicFolderTraining"] = (IRemotingComponent)SelraNix.ML.AST.WdPFolders.PublicFolderTraining.CreateInstance();

			foreach (KeyValuePair<string, IRemotingComponent> component in components)
			{
				RemotingServices.Marshal((MarshalByRefObject)component.Value, component.Key);
				Console.WriteLine("{0}: Init {1}", component.Key, component.Value.Init(configDir) ? "succeeded" : "failed");
			}

			IServicePlugin digest = (IServicePlugin)Activator.CreateInstance(Type.GetType("MEDigest.DigestPlugin, MEDigest", true));
			Console.WriteLine("{0}: Init {1}, Start {2}", digest.GetPluginName(), digest.Init(new Program()), digest.Start());

			Console.WriteLine("Listening on tcp://127.0.0.1:{0}/ and ipc://{1}/; close standard input to stop.", props["port"], ipcProps["portName"]);
			while (Console.ReadLine() != null)
			{
			}

			digest.Stop();
			foreach (KeyValuePair<string, IRemotingComponent> component in components)
				component.Value.UnInit();
			return 0;
		}
	}
}
