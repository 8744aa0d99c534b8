/*
 * Exposes to COM clients a proxy that forwards each call to a WCF service channel and reports
 * service failures as COMException. Set_Appserver must run first: it builds the channel and stores
 * the server and port. ProgramLogin then stores the login array. With those stored values
 * InicializaServer rebuilds the channel and logs in again. AS_ApplyUpdates, AS_GetRecords and
 * EjecutarSQL do this once after a CommunicationException or TimeoutException and repeat the call,
 * while AS_DataRequest, AS_GetProviderNames, AS_GetParams and AS_RowRequest do it only after a
 * CommunicationException. COM values such as a Null variant or a scalar are turned into the
 * object[] arrays the service calls take.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;


using KactusDiscovery;

using System.ServiceModel;
using System.Security.AccessControl;



namespace KNmIpresBD
{
    /// <summary>
    /// COM interface with a fixed GUID; COM clients bind to that GUID and to the member order and
    /// signatures, so adding, removing or reordering members breaks clients built against it.
    /// </summary>
    [ComVisible(true)]
    [System.Runtime.InteropServices.GuidAttribute("D5B79D47-C54A-4A02-A7F1-EC99BD390897")]
    public interface IKNmIpres
    {
        /// <summary>
        /// Must be called before any other member: it creates the channel all the others use, and
        /// its arguments are kept so a reconnect can reuse them.
        /// </summary>
        void Set_Appserver(string pStServidor, string pStPuerto);

        int ProgramLogin(object p_data_in, //data_in [0]=login,[1]=password, [2]=nombre del programa, 
            //[3-...] Parámetros adicionales del WS data_in[3] = TipUsu, data_in[4] = CodUsu
                     out object p_data_out,//data_out[0]=TipUsu,[1]=CodUsu,[2]=DesEmp,[3]=Nombre,[4]=Loguin,[5]=password,[6]=NivelDeSeguridad,
            //[7...]Parámetros adicionales del WS data_in[3] = TipUsu, data_in[4] = CodUsu
                     out string p_txtError);//mesaje de Error


        int Generic(object pDataIN, //data_in [0]=TipUsuario,[1]=CodigoUsuario,[2]=CodigoCompañia,[3]=CodigoPersona,[4]=CodigoSucursal [5]=CodigoPrograma[6]=NombrePrograma
                    // [7] Codigo Reporte [8]Parámetros [9] Path[10] Archivo [11] Tipo Reporte: String extensio Txt, Rtf ,MHTML, HTML4.0 , WORD, EXCEL
                    //[12] is blank or 0 save report file in application folder else 1 in FativaServer/Salida
                    // if tope of report >= 30 then Params are base64 encoded, else Params only have  the report id with this format "{id}" 
                out object pDataOUT); //data_out [0]=Reporte en base64]

        DateTime BuscarFechaServidor();

        void ActualizarSalidas(string pStCodProg);//procedimiento que recibe un CodProg para actualizar las salidas en caso de que la tabla no este al dia

        void BuscarPathProgramaArreglo(object pArrPrograma, //[0] = CodProg,[1]= MnuPrg, [2]=NomPrg, [3] =ShowPrg, [4] =Type, [5]=NomProg, [6]=CodProd
                    string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);//[0] = ruta, [1] = parametros, [2] = CodEmp, [3] = Modalidad

        int GenerarRMT(object pDataIN);

        void AsignaEmpresa(object pDataIN);//funcion que recibe el nit y las empresas de una sucursal a la que se le esta dando login,
        //para asignar este valor a una varialbe global en el servidor
        int EjecutarSQL(object pDataIN, //0 query,[016] Parametros-> NombreParam,TipoDato,Tamaño o Longitud,Valor,Direccion
            out object pDataOUT,//00 estado,[017] cantregistros, cantFilas, cantCampos, CampoIni, CampoFin, NombreCampo,TipoDato,Tamaño o Longitud,presicion,escala,titulo,caption,[024]
            out string pStError);// codigoerror, mensajeerror, SQLState,[030] DIRFUNCION,MSG,VALOR,OPCIONES
    }
    /// <summary>
    /// AutoDual makes COM generate a class interface usable both by late binding and through the
    /// vtable; the ProgId lets script clients create the object by name.
    /// </summary>
    [ClassInterface(ClassInterfaceType.AutoDual)]
    [ComVisible(true)]
    [System.Runtime.InteropServices.GuidAttribute("F95D1A4D-27A0-4553-83C2-4E3BF8AD7DD7")]
    [ProgId("KNmIpresBD.KNmIpres")]
    public class KNmIpres : IKNmIpres, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Fixed inactivity text reported in place of the exception's own message by members that
        /// don't reconnect after a timeout or communication error.
        /// </summary>
        string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// WCF channel to the service, replaced on every Set_Appserver call; it is cast to
        /// IClientChannel for the Faulted event and for closing in Dispose.
        /// </summary>
        private KNmIpresBD.ServiceReference.IKNmIpresWCF com;


        /// <summary>
        /// Last login input, output and error text of ProgramLogin; g_data_in is what
        /// InicializaServer sends again on reconnect, and the other two are overwritten by that
        /// replay.
        /// </summary>
        private Object g_data_in;
        private Object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// Server and port last given to Set_Appserver, reused by InicializaServer.
        /// </summary>
        private string g_servidor;
        private string g_puerto;

        /// <summary>
        /// Leaves com null: until Set_Appserver runs, any forwarding member fails with a
        /// NullReferenceException inside its try, which reaches the caller as a COMException.
        /// </summary>
        public KNmIpres()
        {

        }

        /// <summary>
        /// Rebuilds the channel from the stored server and port and replays the stored login array,
        /// so it works only after Set_Appserver and ProgramLogin have each run once. A login result
        /// of 1 is thrown as a COMException with the login error text, which ends the retry in the
        /// calling member.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_servidor, g_puerto);
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
                throw new COMException(g_Txterror);
        }

        public void Set_Appserver(string pStServidor, string pStPuerto)
        {
            g_servidor = pStServidor;
            g_puerto = pStPuerto;
            // A new channel replaces the current one on every call, including the calls made by
            // InicializaServer, and the Faulted handler is attached to each new channel.
            com = new ServiceWrapper<KNmIpresBD.ServiceReference.IKNmIpresWCF>(pStServidor, pStPuerto).Channel;
            ((IClientChannel)com).Faulted += OnChannelFaulted;
        }


        //**************************************************************************
        //Métodos para conexión COM en Kactus
        //**************************************************************************
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            // Up to two service calls are made: the first attempt, and a single repeat after a
            // reconnect on communication errors or timeouts.
            try
            {
                object data;
                data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM receives as a Null variant
                // rather than an empty object reference.
                if (data == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return data;
                }
            }
            catch (FaultException e)
            {
                // FaultException derives from CommunicationException, so this clause must stay
                // ahead of the next one, or service-side faults would trigger a reconnect and a
                // second call.
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // The repeated call sits inside the catch block, so an exception it throws is not
                // handled by the sibling clauses and reaches the caller unwrapped instead of as a
                // COMException.
                InicializaServer();
                object data;
                data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return data;
                }
            }
            catch (TimeoutException e)
            {
                InicializaServer();
                object data;
                data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data == null)
                {
                    return DBNull.Value;
                }
                else
                {
                    return data;
                }
            }
            catch (Exception e)
            {
                // Any other exception is reported with its full type name followed directly by its
                // message, with no separator.
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // The service call gets an empty string instead of a null CommandText.
            if (CommandText == null)
                CommandText = "";

            // A COM Null becomes an empty string, which the next test then wraps, so the service
            // receives {""}.
            if (Params is DBNull)
                Params = "";

            Object[] pData;
            // A value that is not already an object[] is wrapped in a one-element array: 5 becomes
            // {5}, and a null reference becomes {null}.
            if (!(Params is Object[] || Params is DBNull))
            {
                pData = new Object[1];
                pData[0] = Params;
            }
            else
            {
                pData = (Object[])Params;
            }

            try
            {
                Object Retorno;
                Retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pData, ref OwnerData);
                // The caller's Params is set to an empty string after the call; whatever the
                // service writes back into pData is not passed on to the caller.
                Params = "";
                return Retorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                Object Retorno;
                Retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pData, ref OwnerData);
                Params = "";
                return Retorno;
            }
            catch (TimeoutException e)
            {
                InicializaServer();
                Object Retorno;
                Retorno = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref pData, ref OwnerData);
                Params = "";
                return Retorno;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] pData;
            // The cast runs outside the try, so a Data value that is neither an object[] nor a COM
            // Null escapes as an InvalidCastException, not a COMException.
            if (!(Data is DBNull))
            {
                pData = (Object[])Data;
            }
            else
            {
                // A COM Null is sent as {""}.
                pData = new Object[1];
                pData[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, pData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, pData);
            }
            catch (TimeoutException e)
            {
                // Timeouts are not retried in this member; only the CommunicationException path
                // reconnects and calls again.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Same single reconnect-and-repeat as AS_DataRequest, with no further catch around
                // the repeat.
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // No reconnect here: a communication error keeps only its own message with no type
                // name, and a timeout gives the inactivity text.
                throw new COMException(e.Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }


        public void Dispose()
        {
            // com is null when Set_Appserver never ran, and then there is nothing to close.
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                // Close on a faulted WCF channel throws, so a faulted channel is aborted instead,
                // which releases it without the closing handshake.
                if (channel.State == CommunicationState.Faulted)
                {
                    channel.Abort();
                    return;
                }
                channel.Close();
            }
        }

        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {

            try
            {
                // Stored before the cast and the call, so InicializaServer can replay exactly this
                // login after a reconnect even when this attempt fails.
                g_data_in = p_data_in;
                object[] pDataIN = (object[])p_data_in;
                object[] pDataOUT;
                int Retorno = com.ProgramLogin(pDataIN, out pDataOUT, out p_txtError);

                p_data_out = pDataOUT;
                return Retorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Connection failures are reported through the return value rather than thrown:
                // p_data_out becomes a boxed 0 and p_txtError the exception message, which
                // InicializaServer then throws as a COMException.
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 1;
            }
            catch (Exception e)
            {
                // Unexpected exceptions keep only their message here, without the type name the
                // other members add.
                throw new COMException(e.Message);
            }
        }
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] pData;
            // A COM Null becomes {""}; any other value must be an object[], and this cast runs
            // before the try, so another type escapes as InvalidCastException.
            if (pDataIN is DBNull)
            {
                pData = new Object[1];
                pData[0] = "";
            }
            else
            {
                pData = (object[])pDataIN;
            }

            try
            {
                object[] pDataOut;
                int Retorno = com.Generic(pData, out pDataOut);
                pDataOUT = pDataOut;
                return Retorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // No reconnect: communication errors and timeouts both give the exception type
                // name followed directly by the inactivity text.
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + e.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // From this member on, the type name and the message are separated by two spaces.
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, //[0] = CodProg,[1]= MnuPrg, [2]=NomPrg, [3] =ShowPrg, [4] =Type, [5]=NomProg, [6]=CodProd
                    string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)//[0] = ruta, [1] = parametros, [2] = CodEmp, [3] = Modalidad
        {
            try
            {
                // The cast is inside the try, so an argument that is not an object[] reaches the
                // caller as a COMException naming InvalidCastException; GenerarRMT, AsignaEmpresa
                // and EjecutarSQL behave the same way.
                object[] pData = (object[])pArrPrograma;
                object[] pDataOut;
                com.BuscarPathProgramaArreglo(pData, pStParams, pStTipUsua, pStCodUsua, out pDataOut);
                pDataOUT = pDataOut;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int GenerarRMT(object pDataIN)
        {
            try
            {
                // Returns the service's int unchanged; communication errors and timeouts are not
                // retried.
                object[] pData = (object[])pDataIN;
                return com.GenerarRMT(pData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                // No result comes back; only failures reach the caller, as COMException.
                object[] pData = (object[])pDataIN;
                com.AsignaEmpresa(pData);
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException e)
            {
                throw new COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, //0 query,[016] Parametros-> NombreParam,TipoDato,Tamaño o Longitud,Valor,Direccion
            out object pDataOUT,//00 estado,[017] cantregistros, cantFilas, cantCampos, CampoIni, CampoFin, NombreCampo,TipoDato,Tamaño o Longitud,presicion,escala,titulo,caption,[024]
            out string pStError)// codigoerror, mensajeerror, SQLState,[030] DIRFUNCION,MSG,VALOR,OPCIONES
        {
            try
            {
                object[] pData = (object[])pDataIN;
                object[] pDataOut;
                int Retorno = com.EjecutarSQL(pData, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return Retorno;
            }
            catch (FaultException e)
            {
                throw new COMException(e.Message);
            }
            catch (CommunicationException e)
            {
                // Same recovery as AS_ApplyUpdates: reconnect, cast the input again and call once
                // more, with pDataOUT and pStError taken from the second answer.
                InicializaServer();
                object[] pData = (object[])pDataIN;
                object[] pDataOut;
                int Retorno = com.EjecutarSQL(pData, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return Retorno;
            }
            catch (TimeoutException e)
            {
                InicializaServer();
                object[] pData = (object[])pDataIN;
                object[] pDataOut;
                int Retorno = com.EjecutarSQL(pData, out pDataOut, out pStError);
                pDataOUT = pDataOut;
                return Retorno;
            }
            catch (Exception e)
            {
                throw new COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {

        }
    }
}
