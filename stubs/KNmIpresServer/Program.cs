// Stand-in del back end Kactus: sirve el contrato IKNmIpresWCF por net.tcp sobre una base SQLite
// en memoria creada con kactus.sql. Uso: mono KNmIpresServer.exe PUERTO
using System;
using System.Data.Common;
using System.IO;
using System.ServiceModel;
using System.Threading;
using KNmIpresBD.ServiceReference;

namespace KNmIpresServer
{
    /// <summary>
    /// Builds an in-memory SQLite database from the kactus.sql script beside the executable and
    /// hands the open connection to KNmIpresWCF through its static Conexion property. It then hosts
    /// that service over net.tcp with transport security on localhost, at the port given as the
    /// first argument. It prints one line once listening and then blocks forever, so it runs until
    /// killed and every start begins from the script's data.
    /// </summary>
    public class Program
    {
        public static void Main(string[] args)
        {
            DbConnection conexion = DbProviderFactories.GetFactory("Mono.Data.Sqlite").CreateConnection();
            conexion.ConnectionString = "Data Source=:memory:";
            conexion.Open();
            using (DbCommand comando = conexion.CreateCommand())
            {
                comando.CommandText = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "kactus.sql"));
                comando.ExecuteNonQuery();
            }
            KNmIpresWCF.Conexion = conexion;

            string direccion = "net.tcp://localhost:" + args[0] + "/KNmIpresWCF";
            ServiceHost host = new ServiceHost(typeof(KNmIpresWCF));
            host.AddServiceEndpoint(typeof(IKNmIpresWCF), new NetTcpBinding(SecurityMode.Transport), direccion);
            host.Open();
            Console.WriteLine("KNmIpresServer escuchando en " + direccion);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
