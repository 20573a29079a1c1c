/*
 * Holds a service's status text and its ServiceControllerStatus, both fixed at construction and
 * returned by the IServiceStatus getters; Serializable lets the whole object be serialized with
 * its two fields.
 */
using System;
using System.ServiceProcess;

namespace SelraNix.ML.MEDashBoardPlugin
{
    [Serializable]
	public class ServiceStatus : IServiceStatus
	{
        private string ServiceStatusString;
        private ServiceControllerStatus servicecontrollerstatus;

        public ServiceStatus(string statusText, ServiceControllerStatus status)
        {
            ServiceStatusString = statusText;
            servicecontrollerstatus = status;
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
