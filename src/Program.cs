using System.ServiceProcess;

namespace NCIndex
{
    static class Program
    {
        /// <summary>
        /// The service's entry point: runs IndexManager under the service host.
        /// </summary>
        static void Main()
        {
            ServiceBase.Run(new IndexManager());
        }
    }
}
