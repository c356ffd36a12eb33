using System;
using System.ServiceModel;

namespace KactusDiscovery
{
    /// <summary>
    /// Builds the session channel to the application server: pStServidor is its host name and
    /// pStPuerto its TCP port. The service is found at net.tcp://host:port/{name of T}.
    /// </summary>
    public class ServiceWrapper<T>
    {
        private ChannelFactory<T> factory;

        public ServiceWrapper(String pStServidor, String pStPuerto)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            EndpointAddress address = new EndpointAddress("net.tcp://" + pStServidor + ":" + pStPuerto + "/" + typeof(T).Name);
            this.factory = new ChannelFactory<T>(binding, address);
        }

        public T Channel
        {
            get { return this.factory.CreateChannel(); }
        }
    }
}
