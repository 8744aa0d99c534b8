// Stand-in del back end Kactus: implementación del servicio IKNmIpresWCF, una instancia por sesión.
// Un paquete de datos es texto UTF-8 en byte[]: los nombres de las columnas en la primera línea,
// luego una línea por fila con los valores separados por tabuladores.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Text;
using KNmIpresBD.ServiceReference;

namespace KNmIpresServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class KNmIpresWCF : IKNmIpresWCF
    {
        public static DbConnection Conexion;

        private bool logueado;
        private string empresas = "";

        private class Resultado
        {
            public string[] Campos;
            public List<object[]> Filas = new List<object[]>();
            public int Afectados;
        }

        // Ejecuta sql con sus parámetros (sin nombres: @p0, @p1...) y devuelve sus filas; un NULL vuelve como null
        private static Resultado Ejecutar(string sql, object[] valores, string[] nombres = null)
        {
            lock (Conexion)
            {
                using (DbCommand comando = Conexion.CreateCommand())
                {
                    comando.CommandText = sql;
                    for (int i = 0; i < valores.Length; i++)
                    {
                        DbParameter parametro = comando.CreateParameter();
                        parametro.ParameterName = nombres == null ? "@p" + i : nombres[i];
                        parametro.Value = valores[i] ?? DBNull.Value;
                        comando.Parameters.Add(parametro);
                    }
                    Resultado resultado = new Resultado();
                    using (DbDataReader lector = comando.ExecuteReader())
                    {
                        resultado.Campos = new string[lector.FieldCount];
                        for (int i = 0; i < lector.FieldCount; i++)
                            resultado.Campos[i] = lector.GetName(i);
                        while (lector.Read())
                        {
                            object[] fila = new object[lector.FieldCount];
                            lector.GetValues(fila);
                            resultado.Filas.Add(Array.ConvertAll(fila, v => v is DBNull ? null : v));
                        }
                        lector.Close();
                        resultado.Afectados = lector.RecordsAffected;
                    }
                    return resultado;
                }
            }
        }

        private static string Texto(object valor)
        {
            return Convert.ToString(valor, CultureInfo.InvariantCulture);
        }

        private static string Lineas(IEnumerable<object[]> filas)
        {
            return string.Concat(filas.Select(f => string.Join("\t", Array.ConvertAll(f, Texto)) + "\n"));
        }

        private static byte[] Paquete(string[] campos, IEnumerable<object[]> filas)
        {
            return Encoding.UTF8.GetBytes(string.Join("\t", campos) + "\n" + Lineas(filas));
        }

        private static string[][] LeerPaquete(object paquete)
        {
            string[] lineas = Encoding.UTF8.GetString((byte[])paquete).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return Array.ConvertAll(lineas, l => l.Split('\t'));
        }

        private void Verificar()
        {
            if (!logueado)
                throw new FaultException("La sesión no ha ingresado con ProgramLogin");
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Resultado usuario = Ejecutar("SELECT tip_usu, cod_usu, des_emp, nombre, login, password, nivel FROM usuarios WHERE login = @p0 AND password = @p1", new[] { pDataIN[0], pDataIN[1] });
            if (usuario.Filas.Count == 0)
            {
                pDataOUT = new object[0];
                pStError = "Usuario o contraseña no válidos: " + pDataIN[0];
                return 1;
            }
            logueado = true;
            pDataOUT = usuario.Filas[0].Concat(pDataIN.Skip(3)).ToArray();
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Verificar();
            Resultado reporte = Ejecutar("SELECT consulta FROM reportes WHERE cod_rep = @p0", new[] { pDataIN[7] });
            if (reporte.Filas.Count == 0)
                throw new FaultException("No existe el reporte " + pDataIN[7]);
            string texto = Lineas(Ejecutar((string)reporte.Filas[0][0], new object[0]).Filas);
            pDataOUT = new object[] { Convert.ToBase64String(Encoding.UTF8.GetBytes(texto)) };
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Verificar();
            Ejecutar("INSERT OR REPLACE INTO salidas (cod_prog, fecha) VALUES (@p0, @p1)", new object[] { pStCodProg, DateTime.Now });
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Verificar();
            empresas = string.Join(",", pDataIN.Skip(1).Select(Texto));
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Verificar();
            Resultado programa = Ejecutar("SELECT ruta, modalidad FROM programas WHERE cod_prog = @p0", new[] { pArrPrograma[0] });
            if (programa.Filas.Count == 0)
                throw new FaultException("No existe el programa " + pArrPrograma[0]);
            pDataOUT = new[] { programa.Filas[0][0], pStParams, empresas, programa.Filas[0][1] };
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Verificar();
            Resultado rmt = Ejecutar("INSERT INTO rmt (datos) VALUES (@p0); SELECT last_insert_rowid()", new object[] { string.Join("|", Array.ConvertAll(pDataIN, Texto)) });
            return Convert.ToInt32(rmt.Filas[0][0]);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Verificar();
            int cantidad = (pDataIN.Length - 1) / 5;
            string[] nombres = new string[cantidad];
            object[] valores = new object[cantidad];
            for (int i = 0; i < cantidad; i++)
            {
                nombres[i] = (string)pDataIN[1 + 5 * i];
                valores[i] = pDataIN[4 + 5 * i];
            }
            Resultado resultado;
            try
            {
                resultado = Ejecutar((string)pDataIN[0], valores, nombres);
            }
            catch (DbException e)
            {
                pDataOUT = new object[] { 1 };
                pStError = e.Message;
                return 1;
            }
            List<object> salida = new List<object> { 0, resultado.Afectados, resultado.Filas.Count, resultado.Campos.Length };
            salida.AddRange(resultado.Campos);
            resultado.Filas.ForEach(salida.AddRange);
            pDataOUT = salida.ToArray();
            pStError = "";
            return 0;
        }

        public object AS_GetProviderNames()
        {
            Verificar();
            Resultado tablas = Ejecutar("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name", new object[0]);
            return string.Join(",", tablas.Filas.Select(f => f[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Verificar();
            return Paquete(Ejecutar("SELECT * FROM " + ProviderName + " LIMIT 0", new object[0]).Campos, new object[0][]);
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Verificar();
            Resultado registros = string.IsNullOrEmpty(CommandText)
                ? Ejecutar("SELECT * FROM " + ProviderName, new object[0])
                : Ejecutar(CommandText, Params ?? new object[0]);
            if (Count >= 0)
                registros.Filas = registros.Filas.Take(Count).ToList();
            RecsOut = registros.Filas.Count;
            return Paquete(registros.Campos, registros.Filas);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Verificar();
            string clave = LeerPaquete(Row)[1][0];
            Resultado registros = Ejecutar("SELECT * FROM " + ProviderName, new object[0]);
            return Paquete(registros.Campos, registros.Filas.Where(f => Texto(f[0]) == clave));
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Verificar();
            Resultado registros = Ejecutar("SELECT * FROM " + ProviderName + " WHERE " + Data[0] + " = @p0", new[] { Data[1] });
            return Paquete(registros.Campos, registros.Filas);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Verificar();
            string[][] delta = LeerPaquete(Delta);
            string[] campos = delta[0];
            string sql = "INSERT OR REPLACE INTO " + ProviderName + " (" + string.Join(", ", campos) + ") VALUES ("
                + string.Join(", ", Enumerable.Range(0, campos.Length).Select(i => "@p" + i)) + ")";
            List<object[]> rechazadas = new List<object[]>();
            ErrorCount = 0;
            for (int i = 1; i < delta.Length && (MaxErrors < 0 || ErrorCount <= MaxErrors); i++)
            {
                try
                {
                    Ejecutar(sql, delta[i]);
                }
                catch (DbException)
                {
                    ErrorCount++;
                    rechazadas.Add(delta[i]);
                }
            }
            return ErrorCount == 0 ? null : Paquete(campos, rechazadas);
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Verificar();
            Params = Ejecutar(CommandText, Params == null ? new object[0] : new[] { Params }).Afectados;
        }
    }
}
