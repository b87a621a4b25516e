/*
 * Tests the KBiHscni client end to end against the AppServer Server, which is hosted in-process on
 * a free loopback port for each test and aborted in Dispose. xUnit builds a new instance per test,
 * so the client and port are per test, but the server's SQLite database lives in a static field
 * and is shared by every test in the process. Because of that, each test creates tables under its
 * own names. Results are checked both from what the client returns and from the server's llamadas
 * table, which is read back through AS_GetRecords. Restart reopens the host on the same port so
 * tests can watch the client lose its session.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using AppServer;
using KBiHscniBD;
using Xunit;

public class KBiHscniTests : IDisposable
{
    private readonly int port;
    private ServiceHost host;
    private readonly KBiHscni client = new KBiHscni();

    public KBiHscniTests()
    {
        // Port 0 lets the system pick a free port; the listener is stopped straight away so the
        // server can bind that port.
        TcpListener free = new TcpListener(IPAddress.Loopback, 0);
        free.Start();
        port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        host = Server.Start(port);
        client.Set_Appserver("localhost", port.ToString());
    }

    public void Dispose()
    {
        // Abort tears the host down at once instead of waiting for the client's open session to
        // close.
        host.Abort();
    }

    private int Login(string usuario)
    {
        object dataOut;
        string error;
        return client.ProgramLogin(new object[] { usuario }, out dataOut, out error);
    }

    /// <summary>
    /// A new host means a new server session with no signed-in user, while the shared database and
    /// its rows survive.
    /// </summary>
    private void Restart()
    {
        host.Abort();
        host = Server.Start(port);
    }

    /// <summary>
    /// An empty provider name with a command text runs that SQL, and Count -1 keeps every row; pass
    /// DBNull.Value when the SQL has no parameters.
    /// </summary>
    private DataTable Records(string sql, object parametros)
    {
        int recsOut;
        object ownerData = null;
        byte[] xml = (byte[])client.AS_GetRecords("", -1, out recsOut, 0, sql, ref parametros, ref ownerData);
        DataTable table = new DataTable();
        table.ReadXml(new MemoryStream(xml));
        return table;
    }

    private static byte[] Delta(string tabla, params long[] valores)
    {
        // The table needs a name, because DataTable.WriteXml refuses to write an unnamed table.
        DataTable delta = new DataTable(tabla);
        delta.Columns.Add("a", typeof(long));
        foreach (long valor in valores)
        {
            delta.Rows.Add(valor);
        }
        StringWriter xml = new StringWriter();
        delta.WriteXml(xml, XmlWriteMode.WriteSchema);
        return System.Text.Encoding.UTF8.GetBytes(xml.ToString());
    }

    // Makes the client's current channel give up on a call after a fifth of a second.
    private void ShortTimeout()
    {
        ((IContextChannel)typeof(KBiHscni).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client)).OperationTimeout = TimeSpan.FromMilliseconds(200);
    }

    /// <summary>
    /// Picks the newest row by rowid. Its datos field holds the call's arguments joined with '|',
    /// so AsignaEmpresa with { "EMP1", 3 } is stored as "EMP1|3".
    /// </summary>
    private string LastCall(string operacion)
    {
        return (string)Records("SELECT datos FROM llamadas WHERE operacion = @p0 ORDER BY rowid DESC LIMIT 1", operacion).Rows[0][0];
    }

    [Fact]
    public void ProgramLoginAcceptsAUserAndRefusesAnEmptyOne()
    {
        object dataOut;
        string error;
        // An empty user name is refused with 1 and a non-empty message.
        Assert.Equal(1, client.ProgramLogin(new object[] { "" }, out dataOut, out error));
        Assert.NotEmpty(error);
        Assert.Equal(0, client.ProgramLogin(new object[] { "ana" }, out dataOut, out error));
        Assert.Equal(new object[] { "ana" }, dataOut);
    }

    [Fact]
    public void GenericEchoesItsData()
    {
        Login("ana");
        object dataOut;
        // The server echoes the array and returns its length, 2.
        Assert.Equal(2, client.Generic(new object[] { "a", 7 }, out dataOut));
        Assert.Equal(new object[] { "a", 7 }, dataOut);
    }

    [Fact]
    public void BuscarFechaServidorGivesTheServersDate()
    {
        // The one-minute window allows for the time the call takes.
        Assert.InRange(client.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void ActualizarSalidasReachesTheServer()
    {
        Login("ana");
        client.ActualizarSalidas("NOM01");
        Assert.Equal("NOM01", LastCall("ActualizarSalidas"));
    }

    [Fact]
    public void BuscarPathProgramaArregloGivesAPathPerProgram()
    {
        Login("ana");
        object dataOut;
        client.BuscarPathProgramaArreglo(new object[] { "nomina" }, "", "A", "ana", out dataOut);
        Assert.Equal(new object[] { Path.Combine(Environment.CurrentDirectory, "nomina.exe") }, dataOut);
    }

    [Fact]
    public void GenerarRMTReachesTheServer()
    {
        Login("ana");
        Assert.Equal(3, client.GenerarRMT(new object[] { "2026", "12", "R" }));
    }

    [Fact]
    public void AsignaEmpresaReachesTheServer()
    {
        Login("ana");
        client.AsignaEmpresa(new object[] { "EMP1", 3 });
        Assert.Equal("EMP1|3", LastCall("AsignaEmpresa"));
    }

    [Fact]
    public void EjecutarSQLRunsEachStatementAndReportsAFailure()
    {
        Login("ana");
        object dataOut;
        string error;
        Assert.Equal(0, client.EjecutarSQL(new object[] { "CREATE TABLE sql1 (a)", "INSERT INTO sql1 VALUES (1), (2)" }, out dataOut, out error));
        // Each slot holds the rows affected by one statement: 0 for the CREATE and 2 for the
        // two-row INSERT.
        Assert.Equal(2, ((object[])dataOut)[1]);
        // Table nada does not exist, so the SQLite error is caught and returned as 1, with a
        // message that names the table.
        Assert.Equal(1, client.EjecutarSQL(new object[] { "INSERT INTO nada VALUES (1)" }, out dataOut, out error));
        Assert.Contains("nada", error);
    }

    [Fact]
    public void AS_GetRecordsReturnsAtMostCountRows()
    {
        Login("ana");
        object dataOut;
        string error;
        client.EjecutarSQL(new object[] { "CREATE TABLE rec1 (a, b)", "INSERT INTO rec1 VALUES (1, 'x'), (2, 'x'), (3, 'y')" }, out dataOut, out error);
        int recsOut;
        object parametros = new object[] { "x" }, ownerData = null;
        // b = 'x' matches the rows with a = 1 and a = 2, and Count 1 trims the result to the first
        // of them. SQLite integers are read back as long, hence 1L.
        byte[] xml = (byte[])client.AS_GetRecords("", 1, out recsOut, 0, "SELECT a FROM rec1 WHERE b = @p0", ref parametros, ref ownerData);
        DataTable table = new DataTable();
        table.ReadXml(new MemoryStream(xml));
        Assert.Equal(1, recsOut);
        Assert.Equal(1L, table.Rows[0][0]);
    }

    [Fact]
    public void AS_ApplyUpdatesInsertsTheDeltaRowsAndCountsTheRefusedOnes()
    {
        Login("ana");
        object dataOut, ownerData = null;
        string error;
        int errorCount;
        client.EjecutarSQL(new object[] { "CREATE TABLE upd1 (a UNIQUE)" }, out dataOut, out error);
        byte[] bytes = Delta("upd1", 1L, 2L);
        // With no refused rows the server returns null, and the caller gets that as DBNull.Value.
        Assert.Equal(DBNull.Value, client.AS_ApplyUpdates("upd1", bytes, -1, out errorCount, ref ownerData));
        Assert.Equal(2, Records("SELECT a FROM upd1", DBNull.Value).Rows.Count);
        // Sending the same rows again breaks the UNIQUE constraint on both, so errorCount is 2 and
        // the returned text names the constraint.
        Assert.Contains("UNIQUE", (string)client.AS_ApplyUpdates("upd1", bytes, -1, out errorCount, ref ownerData));
        Assert.Equal(2, errorCount);
    }

    [Fact]
    public void ATimedOutWriteIsNotSentAgain()
    {
        Login("ana");
        object dataOut, ownerData = null;
        string error;
        int errorCount;
        // Each row inserted into lenta keeps the server busy for longer than the shortened timeout.
        client.EjecutarSQL(new object[] { "CREATE TABLE lenta (a)", "CREATE TABLE n (i)",
            "INSERT INTO n WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 10000) SELECT x FROM c",
            "CREATE TRIGGER demora AFTER INSERT ON lenta BEGIN SELECT count(*) FROM n a, n b; END" }, out dataOut, out error);
        ShortTimeout();
        Assert.Throws<COMException>(() => client.EjecutarSQL(new object[] { "INSERT INTO lenta VALUES (1)" }, out dataOut, out error));
        // The timeout lives on the client's current channel, so it is set again before the second
        // call.
        ShortTimeout();
        Assert.Throws<COMException>(() => client.AS_ApplyUpdates("lenta", Delta("lenta", 2L), -1, out errorCount, ref ownerData));
        // Each timed-out write still finished on the server. Exactly two rows, values 1 and 2,
        // show that neither call was sent a second time.
        Assert.Equal(2, Records("SELECT a FROM lenta", DBNull.Value).Rows.Count);
    }

    [Fact]
    public void AS_DataRequestGivesTheQuerysFirstValue()
    {
        Login("ana");
        // ExecuteScalar gives SQLite's integer 42 as a long.
        Assert.Equal(42L, client.AS_DataRequest("", new object[] { "SELECT 6 * 7" }));
    }

    [Fact]
    public void AS_GetProviderNamesListsTheTables()
    {
        Login("ana");
        // Server.Start creates llamadas, so it is always present.
        Assert.Contains("llamadas", ((string)client.AS_GetProviderNames()).Split(','));
    }

    [Fact]
    public void AS_GetParamsListsTheColumns()
    {
        Login("ana");
        object ownerData = null;
        // The columns come back in the order the CREATE TABLE gave them.
        Assert.Equal("operacion,usuario,datos", client.AS_GetParams("llamadas", ref ownerData));
    }

    [Fact]
    public void AS_RowRequestReturnsTheRow()
    {
        Login("ana");
        object ownerData = null;
        Assert.Equal("fila", client.AS_RowRequest("", "fila", 0, ref ownerData));
    }

    [Fact]
    public void AS_ExecuteHandsBackTheRowsAffected()
    {
        Login("ana");
        object dataOut, ownerData = null, parametros = "x";
        string error;
        client.EjecutarSQL(new object[] { "CREATE TABLE exe1 (a)" }, out dataOut, out error);
        client.AS_Execute("", "INSERT INTO exe1 VALUES (@p0)", ref parametros, ref ownerData);
        // The ref Params comes back replaced by the number of rows affected, here 1.
        Assert.Equal(1, parametros);
        Assert.Equal("x", Records("SELECT a FROM exe1", DBNull.Value).Rows[0][0]);
    }

    [Fact]
    public void DisposeClosesTheConnection()
    {
        Login("ana");
        client.Dispose();
        object dataOut;
        // After Dispose, calls fail as COMException.
        Assert.Throws<COMException>(() => client.Generic(new object[] { "a" }, out dataOut));
    }

    [Fact]
    public void AFaultReachesTheCallerAsCOMException()
    {
        object dataOut;
        // With no login the server raises a fault, and its message reaches the caller unchanged.
        COMException e = Assert.Throws<COMException>(() => client.Generic(new object[] { "a" }, out dataOut));
        Assert.Equal("No hay una sesión abierta", e.Message);
    }

    [Fact]
    public void ALostServerIsReportedAndDisposeStillWorks()
    {
        Login("ana");
        host.Abort();
        object dataOut;
        string error;
        // With the host gone, ProgramLogin reports the failure through its result and error text
        // instead of throwing.
        Assert.Equal(1, client.ProgramLogin(new object[] { "ana" }, out dataOut, out error));
        Assert.NotEmpty(error);
        Restart();
        // Set_Appserver is called again so the client connects to the restarted host.
        client.Set_Appserver("localhost", port.ToString());
        Login("ana");
        host.Abort();
        COMException e = Assert.Throws<COMException>(() => client.Generic(new object[] { "a" }, out dataOut));
        // Other calls throw instead, with a message that ends by asking the user to sign in again;
        // Dispose afterwards must not throw.
        Assert.EndsWith("por favor ingrese nuevamente", e.Message);
        client.Dispose();
    }

    [Fact]
    public void DBNullAndScalarsAreSentAsArrays()
    {
        Login("ana");
        object dataOut;
        // DBNull is sent as a one-element array, and the server echoes that element as an empty
        // string.
        client.Generic(DBNull.Value, out dataOut);
        Assert.Equal(new object[] { "" }, dataOut);
        Assert.Throws<COMException>(() => client.AS_DataRequest("vacio", DBNull.Value));
        // The logged row is the provider name followed by that single empty element.
        Assert.Equal("vacio|", LastCall("AS_DataRequest"));
        int recsOut;
        object parametros = 5, ownerData = null;
        // The scalar 5 is sent as a one-element array and bound to @p0, so the XML holds the value
        // 5.
        byte[] xml = (byte[])client.AS_GetRecords("", -1, out recsOut, 0, "SELECT @p0", ref parametros, ref ownerData);
        Assert.Contains(">5<", System.Text.Encoding.UTF8.GetString(xml));
        // After the call the ref argument comes back as an empty string.
        Assert.Equal("", parametros);
        parametros = DBNull.Value;
        // A null command text with a provider name reads that whole table, and Count 1 keeps one
        // row.
        client.AS_GetRecords("llamadas", 1, out recsOut, 0, null, ref parametros, ref ownerData);
        Assert.Equal(1, recsOut);
    }

    [Fact]
    public void EjecutarSQLAndAS_GetRecordsReconnectAndReplayTheLogin()
    {
        Login("ana");
        Restart();
        object dataOut;
        string error;
        // The first call after the restart fails; the next one at 609 succeeds without a new
        // Login.
        Assert.Throws<COMException>(() => client.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
        Assert.Equal(0, client.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
        Restart();
        // The newest llamadas row is the one written for this AS_GetRecords call itself. Its
        // usuario being ana shows that the session has the replayed user.
        Assert.Equal("ana", Records("SELECT usuario FROM llamadas ORDER BY rowid DESC LIMIT 1", DBNull.Value).Rows[0][0]);
    }

    [Fact]
    public void TheReconnectReplaysTheLastAcceptedLogin()
    {
        Login("ana");
        // This refused login must not replace ana as the login to replay, or the call at 623 would
        // be refused.
        Assert.Equal(1, Login(""));
        Restart();
        object dataOut;
        string error;
        Assert.Throws<COMException>(() => client.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
        Assert.Equal(0, client.EjecutarSQL(new object[] { "SELECT 1" }, out dataOut, out error));
    }
}
