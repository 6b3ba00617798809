using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Opens a channel of contract T to the application server at valueA (host) and valueB (port).
    /// The contracts require a session, which net.tcp carries.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string valueA, string valueB)
        {
            Channel = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None),
                new EndpointAddress("net.tcp://" + valueA + ":" + valueB + "/" + typeof(T).Name)).CreateChannel();
        }
    }
}
