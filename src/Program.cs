using System.ServiceProcess;

namespace ServiceByPassSIV4Local
{
    static class Program
    {
        /// <summary>
        /// Ponto de entrada principal para o aplicativo.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new Service1()
            };
            // Blocks until the Service Control Manager stops every service in the array, so
            // nothing placed after this line runs while the service is up.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
