using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a channel of contract T to the application server at host:port.
    /// The contracts require a session, which net.tcp carries.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string host, string port)
        {
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + host + ":" + port + "/" + typeof(T).Name)).CreateChannel();
        }
    }
}
