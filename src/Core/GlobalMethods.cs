using System.ServiceProcess;

namespace IMS.Core
{
    public static class GlobalMethods
    {
        /// <summary>
        /// Starts the named Windows service when it is stopped
        /// </summary>
        public static void StartService(string serviceName)
        {
            using (var service = new ServiceController(serviceName))
            {
                if (service.Status == ServiceControllerStatus.Stopped)
                    service.Start();
            }
        }
    }
}
