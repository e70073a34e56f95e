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
        /// valueA is the application server's host name and valueB its TCP port. net.tcp gives the
        /// session that the service contract requires.
        /// </summary>
        public ServiceWrapper(string valueA, string valueB)
        {
            EndpointAddress direccion = new EndpointAddress(string.Format("net.tcp://{0}:{1}/{2}", valueA, valueB, typeof(T).Name));
            ChannelFactory<T> fabrica = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.None), direccion);
            Channel = fabrica.CreateChannel();
        }
    }
}
