using System;
using System.ServiceProcess;

namespace SelraNix.ML.MEDashBoardPlugin
{
    [Serializable]
	public class ServiceStatus : IServiceStatus
	{
        private string ServiceStatusString;
        private ServiceControllerStatus servicecontrollerstatus;

        public ServiceStatus(string s, ServiceControllerStatus stat)
        {
            ServiceStatusString = s;
            servicecontrollerstatus = stat;
        }

        public string GetServiceStatusString() 
        {
            return ServiceStatusString;
        }

        public ServiceControllerStatus GetServicecontrollerstatus() 
        {
            return servicecontrollerstatus;
        }
	}
}
