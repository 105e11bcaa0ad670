using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Creates the channel of contract T to the service named service on the server at address
    /// (host:port), over net.tcp, which carries the session that the contract requires.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public ServiceWrapper(string address, string service)
        {
            ChannelFactory<T> factory = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), new EndpointAddress("net.tcp://" + address + "/" + service));
            KnownTypesBehavior.Aplicar(factory.Endpoint);
            this.Channel = factory.CreateChannel();
        }

        public T Channel { get; private set; }
    }
}
