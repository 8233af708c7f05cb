using System.ServiceProcess;

namespace IMS
{
    public class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new IMS_Fiscalization()
            };
            // Runs the process as a Windows service; the call blocks until the service stops.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
