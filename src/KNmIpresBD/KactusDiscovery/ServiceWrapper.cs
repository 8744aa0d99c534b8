using System.ServiceModel;

namespace KactusDiscovery
{
    // Abre el canal WCF hacia el servicio del back end Kactus en net.tcp://servidor:puerto/<contrato sin la I inicial>
    public class ServiceWrapper<T>
    {
        public T Channel { get; private set; }

        public ServiceWrapper(string servidor, string puerto)
        {
            // Drops the first character of the contract name, so IKNmIpresWCF is reached at the
            // path /KNmIpresWCF.
            string servicio = typeof(T).Name.Substring(1);
            EndpointAddress direccion = new EndpointAddress("net.tcp://" + servidor + ":" + puerto + "/" + servicio);
            // The binding's Transport security has to match the one the server listens with.
            ChannelFactory<T> fabrica = new ChannelFactory<T>(new NetTcpBinding(SecurityMode.Transport), direccion);
            Channel = fabrica.CreateChannel();
        }
    }
}
