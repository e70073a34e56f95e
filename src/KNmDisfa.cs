/*
 * Exposes a session-based WCF service to COM clients. KNmDisfa implements the COM interface and
 * IAppServer by forwarding each call to an IKNmDisfaWCF channel and turning failures into
 * COMException. Set_Appserver must run first to build the channel, and ProgramLogin should follow.
 * Both store their arguments in fields so that InicializaServer can later rebuild the channel and
 * log in again. On a CommunicationException several methods reconnect and retry once, while a
 * timeout is retried, reported after reconnecting, or just reported, depending on the method.
 * Dispose closes or aborts the channel.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using KNmDisfaBD.ServiceReference;
using ValreviaDiscovery;
using Midas;

namespace KNmDisfaBD
{
    //-------------------------------------
    //---- Interfaz ----//
    //-------------------------------------
    [ComVisible(true), Guid("706D31BA-6B56-43ED-9B9A-75C8D86D9156")]
    public interface IComAppServerProxy
    {
        /// <summary>
        /// Must be called before any other member, because it creates the channel that every
        /// forwarding method uses.
        /// </summary>
        void Set_Appserver(string valueA, string valueB);
        /// <summary>
        /// Returns the server's result code; on a communication failure or a timeout it returns 0
        /// with the exception text in p_txtError instead of throwing.
        /// </summary>
        int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError);
        int Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(string pStCodProg);
        void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT);
        int GenerarRMT(object pDataIN);
        void AsignaEmpresa(object pDataIN);
        int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError);
    }

    //-------------------------------------
    //---- Clase ----//
    //-------------------------------------
    [ComVisible(true), ClassInterface(ClassInterfaceType.AutoDual), ProgId("KNmDisfaBD.KNmDisfa"), Guid("E2BDF9C8-9253-4377-950F-1C9F43540586")]
    public class KNmDisfa : IComAppServerProxy, IAppServer, IDisposable
    {
        /// <summary>
        /// Channel proxy for the session contract; it stays null until Set_Appserver runs and is
        /// replaced each time InicializaServer reconnects.
        /// </summary>
        private IKNmDisfaWCF com;
        /// <summary>
        /// Appended to the exception type name in timeout and communication errors so the COM
        /// caller sees a session-expired text.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";

        /// <summary>
        /// Login input from the most recent ProgramLogin, kept so it can be replayed; the two
        /// fields below only receive that replay's outputs.
        /// </summary>
        private object g_data_in;
        private object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// Connection arguments kept so InicializaServer can build a new channel with the same
        /// values.
        /// </summary>
        private string g_valueA;
        private string g_valueB;

        /// <summary>
        /// Leaves com null, so Set_Appserver has to be called before any forwarding method.
        /// </summary>
        public KNmDisfa()
        {
            
        }

        /// <summary>
        /// Rebuilds the channel and repeats the last login, relying on values stored by earlier
        /// Set_Appserver and ProgramLogin calls.
        /// </summary>
        private void InicializaServer()
        {            
            Set_Appserver(g_valueA, g_valueB);
            // Only a result of 1 throws; ProgramLogin returns 0 when its own call fails with a
            // communication error or timeout, so that case passes here and the caller's retry runs
            // on the new channel.
            if (ProgramLogin(g_data_in, out g_data_out, out g_Txterror) == 1)
            {
                throw new COMException(g_Txterror);   
            }
        }

        public void Set_Appserver(string valueA, string valueB)
        {
            g_valueA = valueA;
            g_valueB = valueB;

            // Any previous channel is replaced; because the contract requires a session, the new
            // channel starts a new session, which is why InicializaServer logs in again right
            // after this.
            com = new ValreviaDiscovery.ServiceWrapper<IKNmDisfaWCF>(valueA, valueB).Channel;
        }

        #region AppServer
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {  
            try
            {                
                Object vTemp1 =   com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                // A null result is returned as DBNull.Value, which COM interop hands over as a
                // null variant rather than an empty one.
                if (vTemp1 == null)
                    return System.DBNull.Value;
                else
                    return vTemp1;
            }
            catch (FaultException fe)
            {
                // FaultException derives from CommunicationException, so this handler has to stay
                // before the communication one; a fault returned by the server is reported without
                // reconnecting.
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // Reconnect and retry once; the retry is outside any try, so a second failure
                // reaches the caller as the exception the channel throws rather than as a
                // COMException.
                InicializaServer();

                Object vTemp1 = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);
                if (vTemp1 == null)
                    return System.DBNull.Value;
                else
                    return vTemp1;
            }
            catch (TimeoutException te)
            {
                // The server may have applied the delta before the reply timed out, so it is not
                // sent again: the session is rebuilt and the client decides whether to repeat it.
                InicializaServer();

                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }     
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            // Null command text is sent as an empty string.
            if (CommandText == null)
                CommandText = "";

            // Example: DBNull becomes "" and then the one-element array {""}; an object[] passes
            // through unchanged; any other value, such as 5, becomes {5}.
            if (Params is System.DBNull)
                Params = "";

            object[] vParams;
            if (!(Params is System.DBNull) && Params is Object[])
                vParams = (Object[])Params;
            else
            {
                vParams = new Object[1];
                vParams[0] = Params;
            }            

            try
            {
                Object vTemp1 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref vParams, ref OwnerData);
                // The caller's Params is reset to "" after the call; the array the service returns
                // through the ref argument is not copied back.
                Params = "";                
                return vTemp1;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                InicializaServer();

                Object vTemp1 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref vParams, ref OwnerData);
                Params = "";
                return vTemp1;
            }
            catch (TimeoutException te)
            {
                // Unlike AS_ApplyUpdates, a timed-out read is reconnected and repeated once.
                InicializaServer();

                Object vTemp1 = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref vParams, ref OwnerData);
                Params = "";
                return vTemp1;
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] vParams;
            // Data that is not DBNull is cast to object[] before the try, so a value of another
            // type throws InvalidCastException rather than COMException; DBNull becomes {""}.
            if (!(Data is System.DBNull))
                vParams = (Object[])Data;
            else
            {
                vParams = new Object[1];
                vParams[0] = "";
            }            

            try
            {
                return com.AS_DataRequest(ProviderName, vParams);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                InicializaServer();

                return com.AS_DataRequest(ProviderName, vParams);
            }
            catch (TimeoutException te)
            {
                // A timeout here is reported without reconnecting.
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                InicializaServer();

                return com.AS_GetProviderNames();
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                InicializaServer();

                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            } 
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                InicializaServer();

                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            } 
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);                
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // AS_Execute never reconnects; a communication error carries only the exception
                // message, without the type name.
                throw new COMException(ce.Message);            
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);                
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            } 
        }
        #endregion

        #region IComAppServerProxy
        public int ProgramLogin(object p_data_in, out object p_data_out, out string p_txtError)
        {              
            int Salida;
            try
            {
                // Stored before the call so that InicializaServer can repeat this login after a
                // reconnect, even if this attempt fails.
                g_data_in = p_data_in;   
                Object[] bpdIn = (Object[])p_data_in;
                Object[] bpdOut;

                // The server's result code is passed back unchanged; InicializaServer treats 1 as
                // a failed login.
                Salida = com.ProgramLogin(bpdIn, out bpdOut, out p_txtError);
                p_data_out = bpdOut;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // In this case p_data_out holds the integer 0 rather than an array.
                p_data_out = 0;
                p_txtError = ce.Message;

                return 0;
            }
            catch (TimeoutException te)
            {
                p_data_out = 0;
                p_txtError = te.Message;

                return 0;
            }
            catch (Exception ex)
            {
                // Other failures carry only the message, without the type name used by the other
                // methods.
                throw new COMException(ex.Message);
            }
            return Salida;       
        }

        public int Generic(object pDataIN, out object pDataOUT)
        {
            Object[] vParams;
            // Same input rule as AS_DataRequest: DBNull becomes {""}, and anything else is cast to
            // object[] outside the try.
            if (pDataIN is System.DBNull)
            {
                vParams = new Object[1];
                vParams[0] = "";    
            }
            else
                vParams = (Object[])pDataIN;

            try
            {
                Object[] vTemp;
                int Salida = com.Generic(vParams, out vTemp);
                pDataOUT = vTemp;
                return Salida;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // Generic never reconnects, and both communication failures and timeouts give the
                // session-expired text.
                throw new COMException(ce.GetType().FullName + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + ex.Message);
            }
        }

        public DateTime BuscarFechaServidor()
        {
            try
            {
                return com.BuscarFechaServidor();
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // From here on, messages put two spaces between the type name and the text.
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " +  Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            } 
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            } 
        }

        public void BuscarPathProgramaArreglo(object pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object pDataOUT)
        {
            try
            {
                Object[] vTemp;
                // This cast is inside the try, so an argument that is not an array ends up as a
                // COMException prefixed with InvalidCastException's type name.
                Object[] vParams = (Object[])pArrPrograma;
                com.BuscarPathProgramaArreglo(vParams, pStParams, pStTipUsua, pStCodUsua, out vTemp);
                pDataOUT = vTemp;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            } 
        }

        public int GenerarRMT(object pDataIN)
        {            
            try
            {
                // Casting inside the try means a wrong argument type is reported as a
                // COMException.
                Object[] vParams = (Object[])pDataIN;
                return com.GenerarRMT(vParams);

            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }

        public void AsignaEmpresa(object pDataIN)
        {
            try
            {
                Object[] vParams = (Object[])pDataIN;
                com.AsignaEmpresa(vParams);
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                throw new COMException(ce.GetType().FullName + "  " + Message);
            }
            catch (TimeoutException te)
            {
                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            } 
        }

        public int EjecutarSQL(object pDataIN, out object pDataOUT, out string pStError)
        {            
            try
            {
                Object[] vParams = (Object[])pDataIN;
                Object[] vTemp;
                int Salida = com.EjecutarSQL(vParams, out vTemp, out pStError);
                pDataOUT = vTemp;

                return Salida;
            }
            catch (FaultException fe)
            {
                throw new COMException(fe.Message);
            }
            catch (CommunicationException ce)
            {
                // Reconnect and run the statement once more; as in AS_GetRecords, the retry is not
                // wrapped, so a second failure propagates as thrown.
                InicializaServer();

                Object[] vParams = (Object[])pDataIN;
                Object[] vTemp;
                int Salida = com.EjecutarSQL(vParams, out vTemp, out pStError);
                pDataOUT = vTemp;

                return Salida;
            }
            catch (TimeoutException te)
            {
                // As in AS_ApplyUpdates: the server may have run the statement before the reply timed
                // out, so it is not run again.
                InicializaServer();

                throw new COMException(te.GetType().FullName + "  " + Message);
            }
            catch (Exception ex)
            {
                throw new COMException(ex.GetType().FullName + "  " + ex.Message);
            }
        }
        #endregion
        
        #region Cliente
       
        private void OnChannelFaulted(object sender, EventArgs e)
        {
        }

        #endregion
   
        #region IDisposable Members

        /// <summary>
        /// Releases the channel built by the last Set_Appserver call; earlier channels replaced by
        /// reconnects are not touched here.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                IClientChannel channel = (IClientChannel)com;
                // A faulted channel is aborted because calling Close on it throws
                // CommunicationObjectFaultedException; otherwise Close ends the session in an
                // orderly way.
                if (channel.State == CommunicationState.Faulted)
                    channel.Abort();
                else
                    channel.Close();
            }
        }

        #endregion

    }
}
