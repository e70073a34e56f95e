using System.ServiceModel;

namespace ValreviaDiscovery
{
    /// <summary>
    /// Builds the WCF channel to the application server's service T.
    /// </summary>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        /// <summary>
        /// Connects to the application server's host on its TCP port. net.tcp gives the session that
        /// the service contract requires.
        /// </summary>
        public ServiceWrapper(string servidor, string puerto)
        {
            EndpointAddress direccion = new EndpointAddress(string.Format("net.tcp://{0}:{1}/{2}", servidor, puerto, typeof(T).Name));
            ChannelFactory<T> fabrica = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), direccion);
            Channel = fabrica.CreateChannel();
        }
    }
}
