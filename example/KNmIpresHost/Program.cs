// Hace la parte del programa Delphi que carga KNmIpresBD.KNmIpres por COM.
// Uso: mono KNmIpresHost.exe HOST PUERTO LOGIN PASSWORD SQL
using System;
using KNmIpresBD;

namespace KNmIpresHost
{
    public class Program
    {
        public static int Main(string[] args)
        {
            KNmIpres servidor = new KNmIpres();
            servidor.Set_Appserver(args[0], args[1]);

            object usuario;
            string error;
            // The array is login, password and program name; a nonzero result means the login was
            // refused and error holds the message.
            if (servidor.ProgramLogin(new object[] { args[2], args[3], "KNmIpresHost" }, out usuario, out error) != 0)
            {
                Console.WriteLine(error);
                return 1;
            }
            Console.WriteLine("Usuario: " + string.Join(" | ", (object[])usuario));
            Console.WriteLine("Fecha del servidor: " + servidor.BuscarFechaServidor());

            object datos;
            int estado = servidor.EjecutarSQL(new object[] { args[4] }, out datos, out error);
            if (estado != 0)
            {
                Console.WriteLine(error);
            }
            else
            {
                // [0] estado, [1] registros afectados, [2] filas, [3] campos, luego los nombres y los valores
                string[] salida = Array.ConvertAll((object[])datos, v => Convert.ToString(v));
                int filas = int.Parse(salida[2]), campos = int.Parse(salida[3]);
                // Row 0 is the header of field names, so filas + 1 lines are printed; with 2 rows
                // and 3 fields they start at 4, 7 and 10.
                for (int fila = 0; fila <= filas; fila++)
                    Console.WriteLine(string.Join("\t", salida, 4 + fila * campos, campos));
            }

            servidor.Dispose();
            return estado;
        }
    }
}
