/*
 * Exposes a WCF service client to COM callers. Each call is forwarded over one channel held in
 * com, and WCF failures come back as COMException. Set_Appserver must run first to build the
 * channel, and ProgramLogin should follow, because it saves the login input that InicializaServer
 * replays after a failure. Several methods catch communication or timeout failures, rebuild the
 * channel, log in again and repeat the call once; the rest rethrow them as COMException, mostly
 * with the fixed inactivity message. COM arguments are adapted on the way in, with DBNull and
 * scalars becoming object arrays, and a null result from AS_ApplyUpdates becomes DBNull.
 */
using System;
using System.Runtime.InteropServices;
using KactusDiscovery;

namespace KGnEmpreBD
{
    /// <summary>
    /// ComVisible with a fixed Guid and ProgId lets COM clients create the class by name. AutoDual
    /// exposes the public members through a generated class interface, so reordering them or
    /// changing their signatures changes what COM clients bind to.
    /// </summary>
    [ComVisible(true)]
    [GuidAttribute("9594915C-BCC2-48C7-B173-2051CD58F20A")]
    [ProgId("KGnEmpreBD.KGnEmpre")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class KGnEmpre : IKGnEmpre, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// Fixed text reported, after the exception type name, when a communication or timeout
        /// failure is not retried.
        /// </summary>
        private String Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// Proxy channel built by Set_Appserver and null until then. A forwarding call made earlier
        /// fails with NullReferenceException, which the general catch wraps in a COMException.
        /// </summary>
        private KGnEmpreBD.ServiceReference.IKGnEmpreWCF com;

        /// <summary>
        /// Login input saved by ProgramLogin so InicializaServer can replay it. g_data_out and
        /// g_Txterror receive that replay's results, and the error text becomes the COMException
        /// message when the replay fails.
        /// </summary>
        private Object g_data_in;
        private Object g_data_out;
        private String g_Txterror;
        /// <summary>
        /// Server and port saved by Set_Appserver and reused by InicializaServer to build a fresh
        /// channel.
        /// </summary>
        private String g_Servidor;
        private String g_Puerto;

        /// <summary>
        /// Does no setup, so Set_Appserver has to be called before any other member.
        /// </summary>
        public KGnEmpre()
        {

        }

        /// <summary>
        /// Rebuilds the channel from the saved server and port, then logs in again with the saved
        /// input, so Set_Appserver and ProgramLogin need to have run earlier. It is called from
        /// inside the callers' catch blocks, so its COMException reaches the COM caller directly.
        /// </summary>
        private void InicializaServer()
        {
            this.Set_Appserver(this.g_Servidor, this.g_Puerto);
            // A result of 1 is a refused login. ProgramLogin returns 0 on connection or timeout
            // errors and leaves the channel faulted, so a faulted channel counts as failure too.
            if (this.ProgramLogin(this.g_data_in, out this.g_data_out, out this.g_Txterror) == 1
                || ((System.ServiceModel.IClientChannel)this.com).State == System.ServiceModel.CommunicationState.Faulted)
            {
                // g_Txterror holds either the server's refusal text or, after a connection
                // failure, that exception's message.
                throw new System.Runtime.InteropServices.COMException(this.g_Txterror);
            }
        }

        #region Implementation of KGnEmpreBD.KGnEmpre (IAppServer)
        #region Implementation of IAppServer

        /// <summary>
        /// Forwards an update batch. A null result is returned as DBNull.Value, which COM interop
        /// marshals as a Null variant rather than an empty one.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            object rda;
            // FaultException derives from CommunicationException, so its catch must stay first;
            // otherwise a server-side fault would trigger a reconnect and send the same update
            // again.
            try
            {

                rda = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (rda == null)
                    return System.DBNull.Value;
                else
                    return rda;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Reconnect and repeat the call once. An exception raised inside a catch clause is
                // not handled by its sibling clauses, so a second failure leaves as the raw WCF
                // exception rather than a COMException.
                this.InicializaServer();
                rda = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (rda == null)
                    return System.DBNull.Value;
                else
                    return rda;
            }
            catch (System.TimeoutException)
            {
                this.InicializaServer();
                rda = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (rda == null)
                    return System.DBNull.Value;
                else
                    return rda;
            }
            catch (Exception e)
            {
                // Type name and message are joined with no separator, so the name runs straight
                // into the text.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Forwards a record fetch after adapting the COM arguments. Params is set to an empty
        /// string on return, so anything the service writes back into dataIn does not reach the
        /// caller.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null) CommandText = "";
            if (Params is System.DBNull) Params = "";

            // The service takes an object array. An array passes through as it is, DBNull (already
            // turned into "") becomes {""}, and any other value is wrapped, so 5 becomes {5}.
            object[] dataIn;
            if (Params is object[])
            {
                dataIn = (object[])Params;
            }
            else
            {
                dataIn = new Object[1];
                dataIn[0] = Params;
            }
            try
            {
                object data;
                data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataIn, ref OwnerData);
                Params = "";
                return data;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Same single reconnect and retry as AS_ApplyUpdates, reusing the dataIn array
                // built before the try.
                this.InicializaServer();
                object data;
                data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataIn, ref OwnerData);
                Params = "";
                return data;
            }
            catch (System.TimeoutException)
            {
                this.InicializaServer();
                object data;
                data = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref dataIn, ref OwnerData);
                Params = "";
                return data;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }

        }

        /// <summary>
        /// A non-DBNull Data is cast directly to an object array. That cast runs before the try, so
        /// a scalar argument escapes as InvalidCastException rather than as a COMException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            object[] dataIn;
            if (!(Data is System.DBNull))
            {
                dataIn = (object[])Data;
            }
            else
            {
                dataIn = new Object[1];
                dataIn[0] = "";
            }
            try
            {
                return com.AS_DataRequest(ProviderName, dataIn);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Only communication failures are retried here; a timeout is reported with the
                // fixed inactivity message.
                this.InicializaServer();
                return com.AS_DataRequest(ProviderName, dataIn);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Same handling as AS_DataRequest: one reconnect and retry after a communication failure,
        /// and none after a timeout.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                return com.AS_GetProviderNames();
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }

        }

        /// <summary>
        /// Follows the AS_GetProviderNames pattern; OwnerData is passed by reference on both the
        /// first call and the retry.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Same pattern again, with Row passed to the service unchanged and no DBNull or array
        /// adaptation.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                this.InicializaServer();
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Never reconnects. A communication failure is rethrown with the exception's own message,
        /// not the fixed inactivity text.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        #endregion
        #endregion
        #region Implementation of KGnEmpreBD.KGnEmpre (IKGnEmpre)
        /// <summary>
        /// Replaces the channel with a new one for every call and aborts the previous one.
        /// pStServidor and pStPuerto are passed to ServiceWrapper as given.
        /// </summary>
        public void Set_Appserver(String pStServidor, String pStPuerto)
        {
            // Saved before the new channel is built, so InicializaServer can later rebuild the
            // same connection.
            g_Servidor = pStServidor;
            g_Puerto = pStPuerto;
            if (this.com != null)
            {
                ((System.ServiceModel.IClientChannel)this.com).Abort();
            }
            // Other members cast this proxy to IClientChannel, so whatever Channel returns must
            // implement that interface.
            this.com = new ServiceWrapper<KGnEmpreBD.ServiceReference.IKGnEmpreWCF>(pStServidor, pStPuerto).Channel;
        }

        /// <summary>
        /// Returns the service's result code, and InicializaServer treats 1 as refused.
        /// Communication and timeout failures are not thrown: the method returns 0, with p_data_out
        /// set to a boxed 0 and the exception text in p_txtError.
        /// </summary>
        public int ProgramLogin(Object p_data_in, out Object p_data_out, out String p_txtError)
        {

            try
            {
                // Saved before the call, even if the login then fails, so a later reconnect
                // replays exactly this input.
                this.g_data_in = p_data_in;
                Object[] dataIn;

                // A non-array input throws InvalidCastException inside the try and leaves as a
                // COMException that carries only the exception's message.
                dataIn = (Object[])p_data_in;
                Object[] dataOut;

                int lResult = this.com.ProgramLogin(dataIn, out dataOut, out p_txtError);
                p_data_out = dataOut;
                return lResult;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (System.TimeoutException e)
            {
                p_data_out = 0;
                p_txtError = e.Message;
                return 0;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
        }

        /// <summary>
        /// DBNull input is sent as {""}; any other value must be an object array. That cast runs
        /// before the try, so an argument of the wrong type escapes unwrapped.
        /// </summary>
        public int Generic(Object pDataIN, out Object pDataOUT)
        {
            Object[] dataIn;
            if (pDataIN is System.DBNull)
            {
                dataIn = new Object[1];
                dataIn[0] = "";
            }
            else
            {
                dataIn = (Object[])pDataIN;
            }

            try
            {
                Object[] dataOut;
                int lResult = this.com.Generic(dataIn, out dataOut);
                pDataOUT = dataOut;                
                return lResult;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                // No reconnect here: both communication failures and timeouts surface as the type
                // name followed by the fixed inactivity message.
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + e.Message);
            }
        }

        /// <summary>
        /// Returns the server's date and time. From here to AsignaEmpresa no method reconnects, and
        /// errors put two spaces between the type name and the text.
        /// </summary>
        public System.DateTime BuscarFechaServidor()
        {
            try
            {

                return com.BuscarFechaServidor();

            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {

                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {

                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName +"  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// The program code is passed through unchanged, and failures use the same two-space
        /// format.
        /// </summary>
        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {

                 com.ActualizarSalidas(pStCodProg);

            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {

                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {

                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// pArrPrograma must be an object array. The cast is inside the try, so any other type
        /// surfaces as a COMException naming InvalidCastException. pDataOUT receives the service's
        /// result array.
        /// </summary>
        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {

            try
            {

                Object[] dataIn = (Object[])pArrPrograma;
                Object[] dataOut;

                com.BuscarPathProgramaArreglo(dataIn, pStParams, pStTipUsua, pStCodUsua, out dataOut);

                pDataOUT = dataOut;
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " +e.Message);
            }
        }

        /// <summary>
        /// Returns the service's integer result unchanged; the input is cast the same way, inside
        /// the try.
        /// </summary>
        public int GenerarRMT(object pDataIN)
        {

            try
            {

                Object[] dataIn;
                dataIn = (Object[])pDataIN;
                return com.GenerarRMT(dataIn);
            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {

                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {

                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Sends the input array and returns nothing, so a caller learns of a failure only through
        /// the COMException.
        /// </summary>
        public void AsignaEmpresa(object pDataIN)
        {

            try
            {
                Object[] dataIn = (Object[])pDataIN;
                com.AsignaEmpresa(dataIn);

            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException e)
            {

                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (System.TimeoutException e)
            {

                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + Message);
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }
        }

        /// <summary>
        /// Unlike the methods just above, this one reconnects and repeats the query once after a
        /// communication or timeout failure. pStError comes straight from the service.
        /// </summary>
        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {

            try
            {
                Object[] dataIn;
                dataIn = (Object[])pDataIN;
                Object[] dataOut;

                int lResult = com.EjecutarSQL(dataIn, out dataOut, out pStError);
                pDataOUT = dataOut;
                return lResult;


            }
            catch (System.ServiceModel.FaultException e)
            {
                throw new System.Runtime.InteropServices.COMException(e.Message);
            }
            catch (System.ServiceModel.CommunicationException)
            {
                // Locals declared in the try are out of scope in the catch, so the input is cast
                // again before the retry.
                this.InicializaServer();
                Object[] dataIn;
                dataIn = (Object[])pDataIN;
                Object[] dataOut;

                int lResult = com.EjecutarSQL(dataIn, out dataOut, out pStError);
                pDataOUT = dataOut;
                return lResult;
            }
            catch (System.TimeoutException)
            {
                this.InicializaServer();
                Object[] dataIn;
                dataIn = (Object[])pDataIN;
                Object[] dataOut;

                int lResult = com.EjecutarSQL(dataIn, out dataOut, out pStError);
                pDataOUT = dataOut;
                return lResult;
            }
            catch (Exception e)
            {
                throw new System.Runtime.InteropServices.COMException(e.GetType().FullName + "  " + e.Message);
            }

        }
        #endregion

        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }
        /// <summary>
        /// A faulted channel must be aborted, because Close on a faulted channel throws. Only the
        /// current channel is closed here; Set_Appserver has aborted the ones it replaced.
        /// </summary>
        public void Dispose()
        {
            // com is null when Set_Appserver was never called, and then there is no channel to
            // release.
            if (com != null)
            {
                System.ServiceModel.IClientChannel channel = (System.ServiceModel.IClientChannel)com;
                if (channel.State == System.ServiceModel.CommunicationState.Faulted)
                {
                    channel.Abort();
                }
                else
                {
                    channel.Close();
                }
            }
        }

    }
}
