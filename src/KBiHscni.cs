/*
 * A COM-visible facade that passes calls from a COM client to a session-based WCF service
 * contract. It turns variant arguments into object arrays and turns WCF faults and transport
 * failures into COMException. Set_Appserver must run first, because every method works through the
 * channel it stores in com. ProgramLogin keeps the payload the server accepted, so
 * InicializaServer can build a new channel from the stored host and port and log in again. Some
 * methods use that to repeat a call once after a transport failure. Dispose ends the session.
 */
using System;
using System.ServiceModel;
using System.Runtime.InteropServices;
using KactusDiscovery;

namespace KBiHscniBD{
    /// <summary>
    /// The COM surface beyond the provider calls. Parameters are typed Object so that COM variants
    /// can carry arrays, and the class casts them to Object[] before calling the service.
    /// </summary>
    [ComVisible(true)]
    [Guid("5C680D98-FE90-4445-9A09-683EC4D80693")]
    public interface IAppServerFacade
    {
        void Set_Appserver(String valueA, string valueB);
        Int32 ProgramLogin(Object p_data_in, out Object p_data_out, out String p_txtError);
        Int32 Generic(object pDataIN, out object pDataOUT);
        DateTime BuscarFechaServidor();
        void ActualizarSalidas(String pStCodProg);
        void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua,
                                                String pStCodUsua, out object pDataOUT);
        Int32 GenerarRMT(Object pDataIN);
        void AsignaEmpresa(Object pDataIN);
        Int32 EjecutarSQL(Object pDataIN, out object pDataOUT, out String pStError);
    }

    /// <summary>
    /// Implements both the facade and Midas.IAppServer over a single channel, so all calls made
    /// through one instance share one server session until a reconnect replaces it.
    /// </summary>
    [Guid("FA79260C-0E1A-4E59-9600-7681B64DED7B"), ProgId("KBiHscniBD.KBiHscni")]
    [ClassInterface(ClassInterfaceType.AutoDual), ComVisible(true)]
    public class KBiHscni: IAppServerFacade, Midas.IAppServer, IDisposable
    {
        /// <summary>
        /// This text is appended to the exception type name when a connection or timeout failure
        /// reaches the COM caller. The caller is expected to show it to the user.
        /// </summary>
        private string Message = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
        /// <summary>
        /// The current service channel. It is null until Set_Appserver runs and is swapped out on
        /// each reconnect, so calls made before Set_Appserver end as a COMException carrying a
        /// NullReferenceException type name.
        /// </summary>
        private KBiHscniBD.ServiceReference.IKBiHscniWCF com;

        /// <summary>
        /// The last login payload whose result was not 1, kept as the caller's original object.
        /// InicializaServer sends it again.
        /// </summary>
        private object g_data_in;
        /// <summary>
        /// These receive the outputs of a replayed login. Only the error text is read, and it
        /// becomes the message of the COMException.
        /// </summary>
        private object g_data_out;
        private string g_Txterror;

        /// <summary>
        /// The host and port last given to Set_Appserver, which InicializaServer reuses to rebuild
        /// the channel.
        /// </summary>
        private string g_host;
        private string g_port;

        #region Dispose
        /// <summary>
        /// A faulted channel cannot be closed gracefully (Close would throw), so it is aborted.
        /// Otherwise Close ends the session in an orderly way.
        /// </summary>
        public void Dispose()
        {
            if (com != null)
            {
                if (((System.ServiceModel.IClientChannel)com).State == System.ServiceModel.CommunicationState.Faulted)
                {
                    ((System.ServiceModel.IClientChannel)com).Abort();
                }
                else
                {
                    ((System.ServiceModel.IClientChannel)com).Close();
                }
            }
        }
        #endregion

        /// <summary>
        /// Reconnects and logs in again in that order, since a new channel has no session. A login
        /// result of 1, including a transport failure that ProgramLogin folds into 1, becomes a
        /// COMException with the server or transport text. When this runs inside a catch block, its
        /// exception goes straight to the COM caller and skips the sibling catch clauses.
        /// </summary>
        private void InicializaServer()
        {
            Set_Appserver(g_host, g_port);

            if (this.ProgramLogin(g_data_in, out  g_data_out, out g_Txterror) == 1)
            {
                throw new System.Runtime.InteropServices.COMException(g_Txterror);
            }
        }

        #region Implementacion KBiHscni
        /// <summary>
        /// The host and port are stored before the channel is built. If building the wrapper
        /// throws, the fields already hold the new values while com still points at the old
        /// channel.
        /// </summary>
        public void Set_Appserver(String valueA, string valueB)
        {
            g_host = valueA;
            g_port = valueB;

            // The new channel replaces the field, and the one it held before is aborted.
            ServiceWrapper<KBiHscniBD.ServiceReference.IKBiHscniWCF> service = new ServiceWrapper<KBiHscniBD.ServiceReference.IKBiHscniWCF>(valueA, valueB);

            // Abort drops the old session at once without waiting for a graceful close. It runs
            // only after the replacement exists.
            if (this.com != null)
            {
                ((System.ServiceModel.IClientChannel)this.com).Abort();
            }

            this.com = service.Channel;
        }

        /// <summary>
        /// Returns the server's code, where 1 means rejected. Transport and timeout failures are
        /// not thrown but reported as 1, with the exception text in p_txtError and a boxed 0 in
        /// p_data_out, so callers must check the result. Faults and any other error, including a
        /// non-array input, are thrown as COMException.
        /// </summary>
        public Int32 ProgramLogin(Object p_data_in, out Object p_data_out, out String p_txtError)
        {
            try
            {
                Object[] vpDatoIN = (Object[])p_data_in;
                
                Object[] pDataOUT;
                int result = com.ProgramLogin(vpDatoIN, out pDataOUT, out p_txtError);
                p_data_out = pDataOUT;

                // The payload is stored only once the server has accepted it, so a later reconnect
                // replays the last successful login.
                if (result != 1)
                {
                    g_data_in = p_data_in;
                }

                return result;
            }
            catch (FaultException Fault) { throw new System.Runtime.InteropServices.COMException(Fault.Message); }
            catch (CommunicationException Exc) { p_data_out = 0; p_txtError = Exc.Message; return 1; }
            catch (TimeoutException Exc) { p_data_out = 0; p_txtError = Exc.Message;  return 1; }
            catch (Exception exp){ throw new System.Runtime.InteropServices.COMException(exp.Message); }        
        }

        /// <summary>
        /// A DBNull variant becomes a one-element array holding an empty string, so the service
        /// always receives an array. The cast sits outside the try, so a non-array, non-DBNull
        /// input reaches the caller as an InvalidCastException rather than a COMException.
        /// </summary>
        public Int32 Generic(object pDataIN, out object pDataOUT)
        {
            Object[] vpDatoIN;

            if (pDataIN is DBNull)
            {
                vpDatoIN = new object [1] { "" };
            }
            else 
            {
                vpDatoIN = (Object[])pDataIN;
            }

            try
            {
                Object[] pDataOUTTemp;
                // There is no reconnect here. A transport failure becomes a COMException whose
                // text is the exception's full type name followed directly by Message, with no
                // separator.
                int result = com.Generic(vpDatoIN, out pDataOUTTemp);
                pDataOUT = pDataOUTTemp;

                return result;
            }
            catch (FaultException Fault) { throw new System.Runtime.InteropServices.COMException(Fault.Message); }
            catch (CommunicationException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Message); }
            catch (TimeoutException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Message); }
            catch (Exception exp) { throw new System.Runtime.InteropServices.COMException(exp.GetType().FullName + exp.Message); }         
        }

        /// <summary>
        /// Returns the server's date. Unlike Generic, the failure messages here put two spaces
        /// between the type name and the text.
        /// </summary>
        public System.DateTime BuscarFechaServidor()
        {
          try
          {              
              return com.BuscarFechaServidor();
          }
          catch (FaultException Fault) { throw new System.Runtime.InteropServices.COMException(Fault.Message); }
          catch (CommunicationException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + "  " + Message); }
          catch (TimeoutException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + "  " + Message); }
          catch (Exception exp) { throw new System.Runtime.InteropServices.COMException(exp.GetType().FullName + "  " + exp.Message); }        
        }

        /// <summary>
        /// Passes the code straight through. Failures are wrapped like the other facade calls, with
        /// no reconnect.
        /// </summary>
        public void ActualizarSalidas(String pStCodProg)
        {
            try
            {
                com.ActualizarSalidas(pStCodProg);
            }
            catch (FaultException Fault) { throw new System.Runtime.InteropServices.COMException(Fault.Message); }
            catch (CommunicationException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + "  " + Message); }
            catch (TimeoutException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + "  " + Message); }
            catch (Exception exp) { throw new System.Runtime.InteropServices.COMException(exp.GetType().FullName + "  " + exp.Message); }        
        }

        /// <summary>
        /// The program argument must be an array variant. The service's output array is handed back
        /// as a plain object for COM.
        /// </summary>
        public void BuscarPathProgramaArreglo(Object pArrPrograma, String pStParams, String pStTipUsua,
                                                String pStCodUsua, out object pDataOUT)
        {
            try
            {
                Object[] vpArrPrograma = (Object[])pArrPrograma;

                Object[] pDataOUTTemp;
                com.BuscarPathProgramaArreglo(vpArrPrograma, pStParams, pStTipUsua, pStCodUsua, out pDataOUTTemp);
                pDataOUT = pDataOUTTemp;
            }
            catch (FaultException Fault) { throw new System.Runtime.InteropServices.COMException(Fault.Message); }
            catch (CommunicationException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + "  " + Message); }
            catch (TimeoutException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + "  " + Message); }
            catch (Exception exp) { throw new System.Runtime.InteropServices.COMException(exp.GetType().FullName + "  " + exp.Message); }        
        }

        /// <summary>
        /// Returns the service's integer unchanged. A non-array input ends as a COMException, since
        /// the cast sits inside the try.
        /// </summary>
        public Int32 GenerarRMT(Object pDataIN)
        {
            try
            {
                Object[] vpDatoIN = (Object[])pDataIN;

                return com.GenerarRMT(vpDatoIN);
            }
            catch (FaultException Fault) { throw new System.Runtime.InteropServices.COMException(Fault.Message); }
            catch (CommunicationException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + "  " + Message); }
            catch (TimeoutException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + "  " + Message); }
            catch (Exception exp) { throw new System.Runtime.InteropServices.COMException(exp.GetType().FullName + "  " + exp.Message); }        
        }

        /// <summary>
        /// Passes the array through, with no output and no reconnect.
        /// </summary>
        public void AsignaEmpresa(Object pDataIN)
        {
            try
            {
                Object[] vpDatoIN = (Object[])pDataIN;
                com.AsignaEmpresa(vpDatoIN);
            }
            catch (FaultException Fault) { throw new System.Runtime.InteropServices.COMException(Fault.Message); }
            catch (CommunicationException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + "  " + Message); }
            catch (TimeoutException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + "  " + Message); }
            catch (Exception exp) { throw new System.Runtime.InteropServices.COMException(exp.GetType().FullName + "  " + exp.Message); }        
        }

        /// <summary>
        /// This facade call, unlike the rest, recovers from a transport failure by reconnecting and
        /// sending the same statement once more.
        /// </summary>
        public Int32 EjecutarSQL(Object pDataIN, out object pDataOUT, out String pStError)
        {
            try
            {
                Object[] vpDatoIN = (Object[])pDataIN;

                Object[] pDataOUTTemp;
                int result = com.EjecutarSQL(vpDatoIN, out pDataOUTTemp, out pStError);
                pDataOUT = pDataOUTTemp;

                return result;
            }
            catch (FaultException Fault) { throw new System.Runtime.InteropServices.COMException(Fault.Message); }
            catch (CommunicationException) { InicializaServer();
                                            // The cast is repeated because vpDatoIN from the try
                                            // block is out of scope here. An exception from this
                                            // second attempt is not caught by the later clauses,
                                            // so it reaches the caller as a WCF exception.
                                            Object[] vpDatoIN = (Object[])pDataIN;

                                            Object[] pDataOUTTemp;
                                            int result = com.EjecutarSQL(vpDatoIN, out pDataOUTTemp, out pStError);
                                            pDataOUT = pDataOUTTemp;

                                            return result;
                                            }
            // The server may have run a timed-out statement already, so it is not sent again.
            catch (TimeoutException Exc) { InicializaServer();
                                        throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + "  " + Message);
            }
            catch (Exception exp) { throw new System.Runtime.InteropServices.COMException(exp.GetType().FullName + "  " + exp.Message); }       
        }
        #endregion

        /// <summary>
        /// A null result from the service is returned as DBNull.Value, so COM interop hands the
        /// caller a null variant rather than an empty one. Transport failures reconnect and resend
        /// the same delta once.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            try
            {
                object result;
                
                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                if (result == null)
                {
                    return System.DBNull.Value;
                }
                else
                {
                    return result;
                }
            }
            catch (FaultException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.Message); }
            catch (CommunicationException) { InicializaServer();

                                                object result;

                                                // A failure of this single retry escapes the catch
                                                // block and reaches the caller unwrapped.
                                                result = com.AS_ApplyUpdates(ProviderName, Delta, MaxErrors, out ErrorCount, ref OwnerData);

                                                if (result == null)
                                                {
                                                    return System.DBNull.Value;
                                                }
                                                else
                                                {
                                                    return result;
                                                }
                                            }
            // The server may have applied a timed-out delta already, so it is not sent again.
            catch (TimeoutException Exc) { InicializaServer();
                                        throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Message);
                                    }
            catch (Exception Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Exc.Message); }
        }

        /// <summary>
        /// Normalizes the inputs before any call is made. A null CommandText becomes "", and DBNull
        /// Params becomes "". Any non-array value is then wrapped in a one-element array. For
        /// example, DBNull becomes { "" }, 5 becomes { 5 }, and an existing object[] is used as is.
        /// </summary>
        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object Params, ref object OwnerData)
        {
            if (CommandText == null)
            {
                CommandText = "";
            }

            if (Params is DBNull)
            {
                Params = "";
            }

            Object[] Parametros;

            if (!(Params is Object[]))
            {
                Parametros = new object[] { Params };
            }
            else
            { Parametros = (object[])Params; }


            try
            {
                Object result;

                result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);

                // The caller's Params is reset to an empty string after every successful call, so
                // any array the service returns through Parametros is not passed back.
                Params = "";

                return result;
            }
            catch (FaultException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.Message); }
            catch (CommunicationException) { InicializaServer();

                                            Object result;

                                            result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);

                                            Params = "";

                                            return result;
                                            }
            catch (TimeoutException) { InicializaServer();

                                        Object result;

                                        // Unlike EjecutarSQL and AS_ApplyUpdates, a timeout here
                                        // also reconnects and repeats the request once, with the
                                        // same normalized arguments.
                                        result = com.AS_GetRecords(ProviderName, Count, out RecsOut, Options, CommandText, ref Parametros, ref OwnerData);

                                        Params = "";

                                        return result;
                                    }
            catch (Exception Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Exc.Message); }
        }

        /// <summary>
        /// DBNull data becomes a one-element array holding an empty string. Any other value must
        /// already be an array, because the cast runs outside the try and a mismatch escapes as
        /// InvalidCastException.
        /// </summary>
        public object AS_DataRequest(string ProviderName, object Data)
        {
            Object[] Parametros;

            if (!(Data is System.DBNull))
            {
                Parametros = (Object[])Data;
            }
            else
            {
                Parametros = new object[1];
                Parametros[0] = "";
            }            

            try
            {
                // A transport failure reconnects and retries once. A timeout is reported as a
                // COMException with no retry.
                return com.AS_DataRequest(ProviderName, Parametros);
            }
            catch (FaultException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.Message); }
            catch (CommunicationException) { InicializaServer(); return com.AS_DataRequest(ProviderName, Parametros); }
            catch (TimeoutException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Message); }
            catch (Exception Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Exc.Message); }
        }

        /// <summary>
        /// Follows the same reconnect-once-on-transport-failure pattern as AS_DataRequest, with no
        /// arguments to normalize.
        /// </summary>
        public object AS_GetProviderNames()
        {
            try
            {
                return com.AS_GetProviderNames();
            }
            catch (FaultException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.Message); }
            catch (CommunicationException) { InicializaServer(); return com.AS_GetProviderNames(); }
            catch (TimeoutException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Message); }
            catch (Exception Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Exc.Message); }
        }

        /// <summary>
        /// OwnerData is passed by reference to the service both on the first attempt and on the
        /// retry after a reconnect.
        /// </summary>
        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            try
            {
                return com.AS_GetParams(ProviderName, ref OwnerData);
            }
            catch (FaultException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.Message); }
            catch (CommunicationException) { InicializaServer(); return com.AS_GetParams(ProviderName, ref OwnerData); }
            catch (TimeoutException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Message); }
            catch (Exception Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Exc.Message); }
        }

        /// <summary>
        /// Row is passed through untouched, with no DBNull or array normalization, unlike
        /// AS_DataRequest.
        /// </summary>
        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            try
            {
                return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData);
            }
            catch (FaultException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.Message); }
            catch (CommunicationException) { InicializaServer(); return com.AS_RowRequest(ProviderName, Row, RequestType, ref OwnerData); }
            catch (TimeoutException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Message); }
            catch (Exception Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Exc.Message); }
        }

        /// <summary>
        /// The only provider call that never reconnects. A transport failure is thrown as a
        /// COMException carrying only the exception's message, and Params is sent as given, with
        /// none of the normalization AS_GetRecords applies.
        /// </summary>
        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            try
            {
                com.AS_Execute(ProviderName, CommandText, ref Params, ref OwnerData);
            }
            catch (FaultException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.Message); }
            catch (CommunicationException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.Message); }
            catch (TimeoutException Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Message); }
            catch (Exception Exc) { throw new System.Runtime.InteropServices.COMException(Exc.GetType().FullName + Exc.Message); }
        }
    }
}
