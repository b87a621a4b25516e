// Stand-in for the application server behind IKBiHscniWCF. It lets the library run here: results
// are computed from what each call sends, SQL goes to one in-memory SQLite database, and every call
// is written as a row of the table llamadas.
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using KBiHscniBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Server : IKBiHscniWCF
    {
        private static SqliteConnection db;
        private string usuario;

        public static ServiceHost Start(int port)
        {
            if (db == null)
            {
                db = new SqliteConnection("Data Source=:memory:");
                db.Open();
                Command("CREATE TABLE llamadas (operacion, usuario, datos)").ExecuteNonQuery();
            }
            ServiceHost host = new ServiceHost(typeof(Server));
            host.AddServiceEndpoint(typeof(IKBiHscniWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + port + "/");
            host.Open();
            Console.WriteLine("Escuchando en net.tcp://localhost:" + port + "/");
            return host;
        }

        public static void Main(string[] args)
        {
            ServiceHost host = Start(int.Parse(args[0]));
            Console.ReadLine();
            host.Close();
        }

        private static SqliteCommand Command(string sql, params object[] parametros)
        {
            SqliteCommand cmd = new SqliteCommand(sql, db);
            for (int i = 0; parametros != null && i < parametros.Length; i++)
            {
                cmd.Parameters.AddWithValue("@p" + i, parametros[i] ?? DBNull.Value);
            }
            return cmd;
        }

        private static DataTable Query(string sql, params object[] parametros)
        {
            DataTable table = new DataTable("datos");
            lock (db)
            {
                using (IDataReader reader = Command(sql, parametros).ExecuteReader()) { table.Load(reader); }
            }
            return table;
        }

        private static int Execute(string sql, params object[] parametros)
        {
            lock (db) { return Command(sql, parametros).ExecuteNonQuery(); }
        }

        private static string Join(object[] valores)
        {
            return valores == null ? "" : string.Join("|", valores.Select(v => v is object[] ? Join((object[])v) : Convert.ToString(v)));
        }

        // Writes the call's row; every operation but the login and the date needs an open session.
        private void Registrar(string operacion, params object[] argumentos)
        {
            if (usuario == null && operacion != "ProgramLogin" && operacion != "BuscarFechaServidor")
            {
                throw new FaultException("No hay una sesión abierta");
            }
            string datos = Join(argumentos);
            Execute("INSERT INTO llamadas (operacion, usuario, datos) VALUES (@p0, @p1, @p2)", operacion, usuario, datos);
            Console.WriteLine(operacion + "\t" + usuario + "\t" + datos);
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Registrar("ProgramLogin", pDataIN);
            string usuarioIN = Convert.ToString(pDataIN[0]);
            pDataOUT = null;
            pStError = "";
            if (usuarioIN == "")
            {
                pStError = "Usuario vacío";
                return 1;
            }
            usuario = usuarioIN;
            pDataOUT = new object[] { usuario };
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            Registrar("BuscarFechaServidor");
            return DateTime.Now;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Registrar("Generic", pDataIN);
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Registrar("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Registrar("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(p => (object)Path.Combine(Environment.CurrentDirectory, p + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Registrar("GenerarRMT", pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Registrar("AsignaEmpresa", pDataIN);
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Registrar("EjecutarSQL", pDataIN);
            pDataOUT = new object[pDataIN.Length];
            pStError = "";
            try
            {
                for (int i = 0; i < pDataIN.Length; i++)
                {
                    pDataOUT[i] = Execute(Convert.ToString(pDataIN[i]));
                }
                return 0;
            }
            catch (SqliteException e)
            {
                pStError = e.Message;
                return 1;
            }
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Registrar("AS_GetRecords", ProviderName, Count, Options, CommandText, Params);
            DataTable table = Query(CommandText == "" ? "SELECT * FROM " + ProviderName : CommandText, Params);
            while (Count >= 0 && table.Rows.Count > Count)
            {
                table.Rows.RemoveAt(Count);
            }
            RecsOut = table.Rows.Count;
            StringWriter xml = new StringWriter();
            table.WriteXml(xml, XmlWriteMode.WriteSchema);
            return Encoding.UTF8.GetBytes(xml.ToString());
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Registrar("AS_ApplyUpdates", ProviderName, MaxErrors);
            DataTable table = new DataTable();
            table.ReadXml(new StringReader(Encoding.UTF8.GetString((byte[])Delta)));
            string[] columnas = table.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToArray();
            string insert = "INSERT INTO " + ProviderName + " (" + string.Join(", ", columnas) + ") VALUES ("
                + string.Join(", ", columnas.Select((c, i) => "@p" + i)) + ")";
            StringBuilder errores = new StringBuilder();
            ErrorCount = 0;
            foreach (DataRow row in table.Rows)
            {
                try
                {
                    Execute(insert, row.ItemArray);
                }
                catch (SqliteException e)
                {
                    ErrorCount++;
                    errores.AppendLine(e.Message);
                }
            }
            return ErrorCount == 0 ? null : errores.ToString();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Registrar("AS_Execute", ProviderName, CommandText, Params);
            Params = Execute(CommandText, Params);
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Registrar("AS_DataRequest", ProviderName, Data);
            object valor;
            lock (db) { valor = Command(Convert.ToString(Data[0])).ExecuteScalar(); }
            return valor is DBNull ? null : valor;
        }

        public object AS_GetProviderNames()
        {
            Registrar("AS_GetProviderNames");
            return string.Join(",", Query("SELECT name FROM sqlite_master WHERE type = 'table'").Rows.Cast<DataRow>().Select(r => r[0]));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Registrar("AS_GetParams", ProviderName);
            return string.Join(",", Query("SELECT * FROM " + ProviderName + " LIMIT 0").Columns.Cast<DataColumn>().Select(c => c.ColumnName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Registrar("AS_RowRequest", ProviderName, Row, RequestType);
            return Row;
        }
    }
}
