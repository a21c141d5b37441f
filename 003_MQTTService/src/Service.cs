/*
 * Windows service named MQTTService: Main hands it to the service control manager, and OnStart
 * blocks until MQTTClient.StartAsync completes.
 */
using System.ServiceProcess;

namespace MQTTService
{
    public class Service : ServiceBase
    {
        public Service()
        {
            ServiceName = "MQTTService";
        }

        protected override void OnStart(string[] args)
        {
            MQTTClient.StartAsync().Wait();
        }

        public static void Main()
        {
            ServiceBase.Run(new Service());
        }
    }
}
