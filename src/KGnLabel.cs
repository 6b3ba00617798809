/*
 * Exposes a WCF session service to COM clients. KGnLabel implements IKGnLabel and the Midas
 * IAppServer provider interface by forwarding each call to the channel held in com. It turns
 * results and failures into COM-friendly values and COMException. Set_Appserver builds that
 * channel from a host and port and keeps both, and ProgramLogin keeps its login input, so
 * InicializaServer can rebuild the channel and log in again. Every provider method except
 * AS_Execute, and also EjecutarSQL, calls InicializaServer after a CommunicationException and
 * repeats the request once; the remaining members only translate errors.
 */
using System;
using Midas;
using System.Runtime.InteropServices;





using System.ServiceModel;
using System.ServiceModel.Channels;

namespace KGnLabelBD
{
    /// <summary>
    /// COM-visible contract for the operations outside the provider interface. The fixed Guid is
    /// the identity COM clients bind to, so changing it breaks clients registered against it.
    /// </summary>
    [Guid("4ABC4C44-43FF-43AE-89DB-966CC8A268B1")]
    [ComVisible(true)]
    public interface IKGnLabel
    {
        /// <summary>
        /// This must run before any other member. It also defines the endpoint that reconnects
        /// reuse.
        /// valueA is the application server's host and valueB its port.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);

        //CONEXION
        int ProgramLogin( object p_data_in, out object p_data_out, out string p_txtError);



        /// <summary>
        /// pDataIN is either DBNull or an object array; the implementation pads DBNull into a
        /// one-element array.
        /// </summary>
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        /// <summary>
        /// This is the only member outside the data-provider set that reconnects on communication
        /// failures and timeouts. It retries only after a communication failure.
        /// </summary>
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);

    }



    /// <summary>
    /// AutoDual exposes the class's own members, including the IAppServer ones, to both late- and
    /// early-bound COM callers under the ProgId KGnLabelBD.KGnLabel.
    /// </summary>
    [Guid("6394F87C-6216-416B-AF8D-0C3F0C359EDA"), ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
    [ProgId("KGnLabelBD.KGnLabel")]
    public class KGnLabel : IKGnLabel, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// The single WCF channel every member calls through. It is null until Set_Appserver runs
        /// and is replaced on each reconnect. It is cast to IClientChannel for the lifecycle calls
        /// in Dispose and Set_Appserver.
        /// </summary>
        private ServiceReference.IKGnLabelWCF com;


        /// <summary>
        /// A faulted channel is aborted because WCF's Close on a faulted channel throws; a channel
        /// in any other state gets a graceful Close.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((IClientChannel)com).State == CommunicationState.Faulted)
                {
                    ((IClientChannel)com).Abort();
                }
                else
                {
                    ((IClientChannel)com).Close();
                }
            }
        }

        #region Control
        /// <summary>
        /// Fixed inactivity notice appended to the exception type name when a call times out or
        /// loses its connection, so COM clients see this text instead of the WCF message.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        public KGnLabel()
        {
        }


        /// <summary>
        /// Login input saved by ProgramLogin so that InicializaServer can replay the same login
        /// after a reconnect; g_data_out and g_Txterror only receive that replay's outputs.
        /// </summary>
        Object g_data_in;
        Object g_data_out;
        String g_Txterror;

        /// <summary>
        /// Endpoint last given to Set_Appserver, reused by InicializaServer; both stay empty
        /// strings until Set_Appserver runs.
        /// </summary>
        String g_host="";
        String g_port="";

        /// <summary>
        /// Rebuilds the channel for the saved endpoint and logs in again with the saved input. A
        /// login result of 1 raises COMException with the server's error text. A communication
        /// failure or timeout during that login comes back from ProgramLogin as 0 and does not
        /// throw here, so the caller goes on to its retry.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver( g_host,  g_port);

            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            } 
        }

        public void Set_Appserver(string valueA, string valueB)
        {
            g_host = valueA;
            g_port = valueB;

            // The current channel is aborted, as it may be faulted or its session gone, and
            // replaced. Every later call, including the retries, goes through the new one.
            if (com != null)
                ((IClientChannel)com).Abort();
            // Only the channel is replaced here; logging in is a separate step, which is why
            // InicializaServer follows this call with ProgramLogin.
            com = new KactusDiscovery.ServiceWrapper<KGnLabelBD.ServiceReference.IKGnLabelWCF>(valueA, valueB).Channel;

        }

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #region IAppServer Members


        /// <summary>
        /// Catch order matters: FaultException derives from CommunicationException, so it must come
        /// first, or server-side faults would trigger a reconnect and a resend instead of being
        /// reported.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result reaches COM callers as DBNull.Value, which a variant can carry as
                // a database null.
                if (data == null) return DBNull.Value;
                else return data;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // After the reconnect the same delta is sent once more. An exception from
                // InicializaServer or from the second call leaves this catch unwrapped, because
                // sibling catch clauses do not handle exceptions thrown inside a catch block.
                InicializaServer();
                object data = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (data == null) return DBNull.Value;
                else return data;
            }
            catch (TimeoutException ex)
            {
                // The server may have applied the delta before the timeout, so it is not sent
                // again: the session is renewed and the timeout is reported.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                // Any other error is reported with its type name joined directly to the message,
                // for example System.InvalidCastExceptionSpecified cast is not valid.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Unlike AS_ApplyUpdates, this method repeats the read after a timeout as well as after a
        /// communication failure.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // A null command text is sent as an empty string.
            if (CommandText == null)
                CommandText = "";

            // The contract needs an object[] for Params. An array passes through as is; any other
            // value is wrapped in a one-element array, and DBNull is first turned into an empty
            // string. Example: DBNull becomes {""}, the number 5 becomes {5}, and {1, 2} stays {1,
            // 2}.
            if (Params is System.DBNull)
                Params = "";
            Object[] dataParams;
            if (Params is Object[] && !(Params is System.DBNull))
                dataParams = (Object[])Params;
            else
            {
                dataParams = new Object[1];
                dataParams[0] = Params;
            }

            try
            {
                object data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataParams, ref OwnerData);
                // The caller's Params is reset to an empty string after the call; values the
                // service returns through dataParams are not copied back.
                Params = "";
                return data;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                object data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataParams, ref OwnerData);
                Params = "";
                return data;
            }
            catch (TimeoutException ex)
            {
                InicializaServer();
                object data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataParams, ref OwnerData);
                Params = "";
                return data;
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }

        }

        /// <summary>
        /// Data must be DBNull or an object array, and DBNull becomes {""}. The cast sits inside
        /// the try, so a non-array Data is reported as a COMException by the last catch. dataParams
        /// is declared outside the try so the retry resends the same converted array.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] dataParams = null;
            try
            {
            if (Data is System.DBNull == false)
                dataParams = (object[])Data;
            else
            {
                dataParams = new Object[1];
                dataParams[0] = "";
            }

                return com.AS_DataRequest(ProviderName, dataParams);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_DataRequest(ProviderName, dataParams);
            }
            catch (TimeoutException ex)
            {
                // A timeout is reported without reconnecting or resending.
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Row is forwarded untouched, unlike the array wrapping done for Params and Data.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// The only provider method that neither reconnects nor repeats. A communication failure is
        /// reported with the WCF message alone, without the inactivity notice.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }
        #endregion

        /// <summary>
        /// p_data_in is saved before the call, so even a failed login becomes the input
        /// InicializaServer replays. The cast runs inside the try, so a non-array value becomes a
        /// COMException.
        /// </summary>
        public int ProgramLogin( object p_data_in, out object p_data_out, out string p_txtError)
        {
            try
            {
                g_data_in = p_data_in;
                object[] dataIN = (Object[])p_data_in;
                object[] dataOUT;
                Int32 data = com.ProgramLogin(dataIN, out dataOUT, out p_txtError);
                p_data_out = dataOUT;
                return data;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                // Communication failures and timeouts are returned rather than thrown: the result
                // is 0, p_txtError holds the WCF message, and p_data_out holds the boxed int 0.
                // InicializaServer treats only 1 as failure, so 0 does not stop a reconnect.
                p_data_out = 0;
                p_txtError = ex.Message;
                return (0);
            }
            catch (TimeoutException ex)
            {
                p_data_out = 0;
                p_txtError = ex.Message;
                return (0);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
        }

        #endregion
        /// <summary>
        /// DBNull is sent as {""}; any other value must be an object array. This cast runs before
        /// the try, so a non-array input reaches the caller as an unconverted InvalidCastException.
        /// Errors from the call are only translated, never retried.
        /// </summary>
        public int Generic(object pDataIN, out object pDataOUT)
        {
            object[] dataParams;
            if (pDataIN is System.DBNull)
            {
                dataParams = new Object[1];
                dataParams[0] = "";
            }
            else
            {
                dataParams = (Object[])pDataIN;
            }

            try
            {
                object[] data;
                Int32 pData = com.Generic(dataParams, out data);
                pDataOUT =  data;
                return pData;
        
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }

            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }

            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + ex.Message);
            }
        }

        /// <summary>
        /// Errors are only translated, never retried. The message separates the exception type name
        /// from the text with two spaces, for example System.TimeoutException followed by two
        /// spaces and the inactivity notice.
        /// </summary>
        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }

            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }

            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                 com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {

                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object array. The service's output array is handed back through
        /// pDataOUT typed as object, so COM receives it as a variant.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                object[] data;
                com.BuscarPathProgramaArreglo((object[])pArrPrograma, pStParams, pStTipUsua, pStCodUsua, out data);
                pDataOUT = data;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }

        }

        /// <summary>
        /// Returns the service's int result unchanged. The input cast is inside the try, so a
        /// non-array input becomes a COMException.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {
            try
            {
                object[] data = (object[])pDataIN;
                return com.GenerarRMT(data);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        /// <summary>
        /// Forwards the array and returns nothing; any failure surfaces only as a COMException.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                object[] data = (object[])pDataIN;
                com.AsignaEmpresa(data);
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }
            catch (CommunicationException ex)
            {

                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {
            try
            {
                object[] dataIN = (object[])pDataIN;
                object[] dataOUT;
                Int32 data = com.EjecutarSQL(dataIN, out dataOUT, out pStError);
                pDataOUT = dataOUT;
                return data;
            }
            catch (FaultException ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.Message);
            }

            catch (CommunicationException ex)
            {
                // The input is cast again and the statement is sent once more on the fresh
                // channel, so pStError and pDataOUT come from this second call.
                InicializaServer();
                object[] dataIN = (object[])pDataIN;
                object[] dataOUT;
                Int32 data = com.EjecutarSQL(dataIN, out dataOUT, out pStError);
                pDataOUT = dataOUT;
                return data;
            }

            catch (TimeoutException ex)
            {
                // The server may have run the SQL before the timeout, so it is not run again: the
                // session is renewed and the timeout is reported.
                InicializaServer();
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new System.Runtime.InteropServices.COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        #region IDisposable Members
        #endregion
    }
}
