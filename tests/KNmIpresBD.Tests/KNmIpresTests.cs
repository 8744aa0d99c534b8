/*
 * Starts the back-end server under mono as an xUnit class fixture shared by all tests, and drives
 * KNmIpres against it the way a Delphi host would. For each test xUnit builds a new KNmIpresTests,
 * whose constructor sets the app server address and logs in as admin; its Dispose releases the
 * instance. Results come back as object arrays or as UTF-8 packets of tab-separated columns with
 * one row per line, headed by the column names, and server failures surface as COMException.
 * Reiniciar kills and restarts the server, so later calls meet a fresh database and a lost
 * session.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using KNmIpresBD;
using Xunit;

namespace KNmIpresBD.Tests
{
    // El stand-in del back end, iniciado con mono en un puerto libre de loopback para todas las pruebas de la clase
    public class Servidor : IDisposable
    {
        public readonly int Puerto;
        private Process proceso;

        public Servidor()
        {
            // Binding to port 0 lets the operating system choose a free loopback port, which is
            // read back and released so the server can listen on it.
            TcpListener libre = new TcpListener(IPAddress.Loopback, 0);
            libre.Start();
            Puerto = ((IPEndPoint)libre.LocalEndpoint).Port;
            libre.Stop();
            Iniciar();
        }

        private void Iniciar()
        {
            // The path is quoted so a base directory with spaces still reaches mono as one
            // argument, and the port is the server's only argument.
            ProcessStartInfo inicio = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "KNmIpresServer.exe") + "\" " + Puerto);
            inicio.UseShellExecute = false;
            inicio.RedirectStandardOutput = true;
            proceso = Process.Start(inicio);
            // Blocks until the server prints its single startup line, so no test connects before
            // the host is open.
            proceso.StandardOutput.ReadLine(); // escribe una línea cuando ya escucha
        }

        public void Reiniciar()
        {
            // The new process reuses the same Puerto, so the KNmIpres instances keep their address
            // while the server's in-memory data and sessions start over.
            Dispose();
            Iniciar();
        }

        public void Dispose()
        {
            proceso.Kill();
            // Waiting for exit makes sure the old process is gone before Iniciar starts another on
            // the same port.
            proceso.WaitForExit();
        }
    }

    // Cada prueba usa KNmIpres como el programa Delphi: Set_Appserver, ProgramLogin, las llamadas y Dispose
    public class KNmIpresTests : IClassFixture<Servidor>, IDisposable
    {
        private readonly Servidor servidor;
        private readonly KNmIpres kactus = new KNmIpres();

        public KNmIpresTests(Servidor servidor)
        {
            this.servidor = servidor;
            kactus.Set_Appserver("localhost", servidor.Puerto.ToString());
            object datos;
            string error;
            // A failed admin login fails the constructor and therefore every test in the class.
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "admin", "kactus", "Pruebas" }, out datos, out error));
        }

        public void Dispose()
        {
            kactus.Dispose();
        }

        /// <summary>
        /// Extra arguments after the SQL text are passed through as parameter descriptions, and
        /// status 0 is asserted. In the returned array [2] is the row count, [3] the field count,
        /// the column names start at [4], and the values follow them, so for one column and one row
        /// the value is at [5].
        /// </summary>
        private object[] Sql(params object[] datos)
        {
            object salida;
            string error;
            Assert.Equal(0, kactus.EjecutarSQL(datos, out salida, out error));
            return (object[])salida;
        }

        private static string Texto(object paquete)
        {
            // AS_ packets are byte arrays, decoded here as UTF-8 text.
            return Encoding.UTF8.GetString((byte[])paquete);
        }

        [Fact]
        public void UnaLlamadaAntesDeSetAppserverEsComException()
        {
            object datos;
            string error;
            // Calling ProgramLogin on an instance that never had Set_Appserver must throw rather
            // than return an error code.
            Assert.Throws<COMException>(() => new KNmIpres().ProgramLogin(new object[] { "admin", "kactus", "Pruebas" }, out datos, out error));
        }

        [Fact]
        public void ProgramLoginDevuelveElUsuarioOElError()
        {
            object datos;
            string error;
            Assert.Equal(0, kactus.ProgramLogin(new object[] { "nomina", "nomina", "Pruebas", "U", "2" }, out datos, out error));
            // SQLite hands integer columns back as Int64, so the level is expected as 1L, not 1.
            Assert.Equal(new object[] { "U", "2", "Kactus S.A.", "Analista de nomina", "nomina", "nomina", 1L, "U", "2" }, (object[])datos);

            // Wrong credentials give status 1 and a message in error, not an exception.
            Assert.Equal(1, kactus.ProgramLogin(new object[] { "nomina", "otra", "Pruebas" }, out datos, out error));
            Assert.Contains("no válidos", error);
        }

        [Fact]
        public void GenericDevuelveElReporteEnBase64()
        {
            object datos;
            object[] pedido = { "A", "1", "01", "", "", "NM002", "KNmIpres", "1", "", "", "", "Txt", "0" };
            Assert.Equal(0, kactus.Generic(pedido, out datos));
            // The first element of the output array is a Base64 string; decoded as UTF-8 it is one
            // tab-separated line per program.
            string reporte = Encoding.UTF8.GetString(Convert.FromBase64String((string)((object[])datos)[0]));
            Assert.Equal("NM001\tC:\\Kactus\\Nomina\\KNmLiqui.exe\nNM002\tC:\\Kactus\\Nomina\\KNmIpres.exe\n", reporte);
        }

        [Fact]
        public void BuscarFechaServidorDaLaFechaActual()
        {
            // One minute of slack on each side allows for clock drift and run time.
            Assert.InRange(kactus.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void ActualizarSalidasGuardaLaFechaDelPrograma()
        {
            kactus.ActualizarSalidas("NM002");
            object[] salida = Sql("SELECT fecha FROM salidas WHERE cod_prog = 'NM002'");
            // One row comes back, so its single value sits at index 5.
            Assert.Equal(1, Convert.ToInt32(salida[2]));
            Assert.InRange(Convert.ToDateTime(salida[5]), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void BuscarPathProgramaArregloLlevaLasEmpresasAsignadas()
        {
            object datos;
            kactus.BuscarPathProgramaArreglo(new object[] { "NM001" }, "/p", "A", "1", out datos);
            // With no company assigned yet the third element is empty; after AsignaEmpresa it
            // holds the assigned codes joined by commas.
            Assert.Equal(new object[] { "C:\\Kactus\\Nomina\\KNmLiqui.exe", "/p", "", "W" }, (object[])datos);

            kactus.AsignaEmpresa(new object[] { "800123", "01", "02" });
            kactus.BuscarPathProgramaArreglo(new object[] { "NM001" }, "/p", "A", "1", out datos);
            Assert.Equal("01,02", ((object[])datos)[2]);
        }

        [Fact]
        public void UnFalloDelServidorLlegaComoComExceptionConSuMensaje()
        {
            object datos;
            COMException e = Assert.Throws<COMException>(() => kactus.BuscarPathProgramaArreglo(new object[] { "XX999" }, "", "A", "1", out datos));
            // The server's error text reaches the caller unchanged as the exception message.
            Assert.Equal("No existe el programa XX999", e.Message);
        }

        [Fact]
        public void GenerarRMTDaUnNumeroNuevoCadaVez()
        {
            int primero = kactus.GenerarRMT(new object[] { "NM001", "2026", 12 });
            int segundo = kactus.GenerarRMT(new object[] { "NM001", "2026", 12 });
            Assert.NotEqual(primero, segundo);
            // The stored row joins the request items with '|', so 12 appears as the text "12".
            Assert.Equal("NM001|2026|12", Sql("SELECT datos FROM rmt WHERE num = " + segundo)[5]);
        }

        [Fact]
        public void EjecutarSQLConParametroYConError()
        {
            // The parameter is given as name, type, size, value and direction; the result reads
            // status 0, 0 affected, 1 row, 2 fields, the two names, then "nomina" and 1L.
            object[] salida = Sql("SELECT login, nivel FROM usuarios WHERE login = @login", "@login", "String", 20, "nomina", "Input");
            Assert.Equal(new object[] { 0, 0, 1, 2, "login", "nivel", "nomina", 1L }, salida);

            object datos;
            string error;
            Assert.Equal(1, kactus.EjecutarSQL(new object[] { "SELECT * FROM no_existe" }, out datos, out error));
            // On a failed query the data array shrinks to the single status 1.
            Assert.Equal(new object[] { 1 }, (object[])datos);
            Assert.Contains("no_existe", error);
        }

        [Fact]
        public void LecturasDelProveedor()
        {
            object owner = null;
            Assert.Equal("programas,reportes,rmt,salidas,usuarios", kactus.AS_GetProviderNames());
            // AS_GetParams returns only the header line of the table's columns.
            Assert.Equal("cod_prog\truta\tmodalidad\n", Texto(kactus.AS_GetParams("programas", ref owner)));

            int recibidos;
            object parametros = DBNull.Value;
            // Count 1 stops after the first row, DBNull.Value means no parameters, and a null
            // command reads the whole table.
            object registros = kactus.AS_GetRecords("programas", 1, out recibidos, 0, null, ref parametros, ref owner);
            Assert.Equal(1, recibidos);
            Assert.Equal("cod_prog\truta\tmodalidad\nNM001\tC:\\Kactus\\Nomina\\KNmLiqui.exe\tW\n", Texto(registros));

            parametros = "NM002";
            // Count -1 asks for every row, and a single string in Params is bound to @p0.
            registros = kactus.AS_GetRecords("programas", -1, out recibidos, 0, "SELECT modalidad FROM programas WHERE cod_prog = @p0", ref parametros, ref owner);
            Assert.Equal("modalidad\nC\n", Texto(registros));

            // The row carries only its key; AS_RowRequest returns it filled in from the table.
            object fila = Encoding.UTF8.GetBytes("cod_prog\truta\tmodalidad\nNM002\t\t\n");
            Assert.Equal("cod_prog\truta\tmodalidad\nNM002\tC:\\Kactus\\Nomina\\KNmIpres.exe\tC\n", Texto(kactus.AS_RowRequest("programas", fila, 0, ref owner)));
            // AS_DataRequest takes a column name and value and returns the matching rows under the
            // header.
            Assert.Equal("cod_prog\truta\tmodalidad\nNM002\tC:\\Kactus\\Nomina\\KNmIpres.exe\tC\n", Texto(kactus.AS_DataRequest("programas", new object[] { "modalidad", "C" })));
        }

        [Fact]
        public void ApplyUpdatesGuardaLasFilasYCuentaLasRechazadas()
        {
            object owner = null;
            int errores;
            // "abc" cannot be stored as a number, so that row is rejected and counted while rows
            // 70 and 71 are saved; MaxErrors -1 sets no limit.
            object delta = Encoding.UTF8.GetBytes("num\tdatos\n70\tnuevo\nabc\trechazado\n71\totro\n");
            object rechazadas = kactus.AS_ApplyUpdates("rmt", delta, -1, out errores, ref owner);
            Assert.Equal(1, errores);
            Assert.Equal("num\tdatos\nabc\trechazado\n", Texto(rechazadas));
            Assert.Equal("num\tdatos\n70\tnuevo\n", Texto(kactus.AS_DataRequest("rmt", new object[] { "num", 70 })));

            delta = Encoding.UTF8.GetBytes("num\tdatos\n70\tcambiado\n");
            // A delta whose key already exists updates that row, and with nothing rejected the
            // result is DBNull.Value rather than an empty packet.
            Assert.Equal(DBNull.Value, kactus.AS_ApplyUpdates("rmt", delta, 0, out errores, ref owner));
            Assert.Equal(0, errores);
            Assert.Equal("num\tdatos\n70\tcambiado\n", Texto(kactus.AS_DataRequest("rmt", new object[] { "num", 70 })));
        }

        [Fact]
        public void ApplyUpdatesNoSigueCuandoLosErroresPasanMaxErrors()
        {
            object owner = null;
            int errores;
            object delta = Encoding.UTF8.GetBytes("num\tdatos\nx\ta\ny\tb\n80\tc\n");
            kactus.AS_ApplyUpdates("rmt", delta, 1, out errores, ref owner);
            // Rows x and y both fail, the count of 2 passes MaxErrors 1, and row 80 is never
            // written, so the lookup returns only the header.
            Assert.Equal(2, errores);
            Assert.Equal("num\tdatos\n", Texto(kactus.AS_DataRequest("rmt", new object[] { "num", 80 })));
        }

        [Fact]
        public void ExecuteDevuelveLasFilasAfectadas()
        {
            object owner = null;
            object parametros = "ejecutado";
            kactus.AS_Execute("rmt", "INSERT INTO rmt (datos) VALUES (@p0)", ref parametros, ref owner);
            // On return Params holds the number of affected rows instead of the parameter passed
            // in.
            Assert.Equal(1, parametros);
            Assert.Equal(1L, Sql("SELECT count(*) FROM rmt WHERE datos = 'ejecutado'")[5]);
        }

        [Fact]
        public void DespuesDeDisposeUnaLlamadaEsComException()
        {
            kactus.Dispose();
            // Dispose leaves the instance unusable, so the next call throws.
            Assert.Throws<COMException>(() => kactus.BuscarFechaServidor());
        }

        [Fact]
        public void TrasReiniciarElServidorVuelveAIngresarSolo()
        {
            servidor.Reiniciar();
            // The restarted server has dropped the session, yet the query succeeds, so KNmIpres is
            // expected to log in again by itself.
            Assert.Equal("admin", Sql("SELECT login FROM usuarios WHERE nivel = 9")[5]);

            servidor.Reiniciar();
            object owner = null, parametros = DBNull.Value;
            int recibidos;
            kactus.AS_GetRecords("usuarios", -1, out recibidos, 0, "", ref parametros, ref owner);
            // The reconnect also covers AS_ calls; usuarios holds two rows.
            Assert.Equal(2, recibidos);

            servidor.Reiniciar();
            object datos;
            string error;
            Assert.Equal(1, kactus.ProgramLogin(new object[] { "admin", "kactus", "Pruebas" }, out datos, out error)); // la conexión caída no es un ingreso
        }
    }
}
