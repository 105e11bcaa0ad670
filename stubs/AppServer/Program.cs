// Stand-in for the application server: hosts AppServer on net.tcp until it is stopped.
using System;
using System.Threading;

namespace AppServer
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = args.Length > 0 ? args[0] : "127.0.0.1:8090";
            string service = args.Length > 1 ? args[1] : "KNmResuvWCF";
            AppServer.Abrir(address, service);
            Console.WriteLine("Escuchando en net.tcp://" + address + "/" + service);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
