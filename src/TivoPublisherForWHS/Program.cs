using System.ServiceProcess;

namespace TivoPublisherForWHS
{
    static class Program
    {
        /// <summary>
        /// The service's start: hands a new TivoPublisher to the service control manager.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun = new ServiceBase[] { new TivoPublisher() };
            ServiceBase.Run(ServicesToRun);
        }
    }
}
