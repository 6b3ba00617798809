/*
 * Each test gets a new KGnLabel, pointed in its constructor at one server host that all tests of
 * the class share, started once on a free loopback port over a temporary database file, so rows
 * written by one test stay visible to later ones. Helpers log in, turn XML packets into
 * DataTables, build one-row deltas, force a client timeout by holding a SQLite transaction from a
 * second connection, and restart the host to drop every session. Tests check return codes, packets
 * and the exact COMException text the label raises when a call fails, times out or gets input of
 * the wrong type.
 */
using System;
using System.Data;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Threading;
using KGnLabelBD;
using Mono.Data.Sqlite;
using Xunit;

// Drives KGnLabel as its COM caller does, against the application server's stand-in hosted here.
public class KGnLabelTests : IDisposable
{
    /// <summary>
    /// Static initializers run in textual order, so Port and Database are set before the host below
    /// is started with them.
    /// </summary>
    static readonly int Port = FreePort();
    /// <summary>
    /// A file rather than an in-memory database, because TimeOutNextWrite opens a second SQLite
    /// connection that must see the same data and locks.
    /// </summary>
    static readonly string Database = Path.GetTempFileName();
    /// <summary>
    /// Not readonly: RestartServer replaces this host, and later tests talk to the new one on the
    /// same port.
    /// </summary>
    static ServiceHost host = AppServer.Service.Start(Port, Database);
    /// <summary>
    /// Tail of the message the tests expect from a call whose session has gone idle or timed out;
    /// the EjecutarSQL test expects two spaces before it, the other members none.
    /// </summary>
    const string IdleText = "El tiempo de inactividad ha sido superado, por favor ingrese nuevamente";
    readonly KGnLabel label = new KGnLabel();
    /// <summary>
    /// Always null here; it is only passed by ref as the OwnerData argument of the AS_ members.
    /// </summary>
    object owner;

    public KGnLabelTests()
    {
        // Must run before any other call, since the label's calls go to this host and port.
        label.Set_Appserver("localhost", Port.ToString());
    }

    public void Dispose()
    {
        label.Dispose();
        // Mono's net.tcp listener drops a connection that arrives while it still closes the last
        // session, and that client then waits forever: give the server time to close it.
        Thread.Sleep(200);
    }

    static int FreePort()
    {
        // Port 0 lets the operating system pick an unused port; the listener is stopped at once so
        // that the server can bind that port.
        TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>
    /// Drops every open session, as a server restart would. Close, not Abort: under Mono, Abort
    /// can end the process from the listener's accept callback.
    /// </summary>
    static void RestartServer()
    {
        // Service.Start keeps its static database connection when it already exists, so a restart
        // drops sessions but keeps every row.
        host.Close();
        host = AppServer.Service.Start(Port, Database);
    }

    /// <summary>
    /// The server's usuarios table has admin/admin, so the default logs in with code 0 and any
    /// other clave gives 1.
    /// </summary>
    int Login(string clave = "admin")
    {
        object dataOUT;
        string error;
        return label.ProgramLogin(new object[] { "admin", clave }, out dataOUT, out error);
    }

    static DataTable Rows(object packet)
    {
        DataTable table = new DataTable();
        // Works because packets are written with their schema, so ReadXml can rebuild the columns
        // without one given.
        table.ReadXml(new StringReader((string)packet));
        return table;
    }

    /// <summary>
    /// A packet of one programas row, as AS_ApplyUpdates takes it.
    /// </summary>
    static string Delta(string codigo, string ruta)
    {
        // The server builds its SQL from the provider name and these column names only, so the
        // same delta also fits the rutas table.
        DataTable delta = new DataTable("programas");
        delta.Columns.Add("codigo");
        delta.Columns.Add("ruta");
        delta.Rows.Add(codigo, ruta);
        StringWriter writer = new StringWriter();
        delta.WriteXml(writer, XmlWriteMode.WriteSchema);
        return writer.ToString();
    }

    /// <summary>
    /// Locks the database from outside the server and gives the label's channel half a second,
    /// so that its next write times out while the server waits; disposing the lock lets it write.
    /// </summary>
    SqliteTransaction TimeOutNextWrite()
    {
        SqliteConnection other = new SqliteConnection("Data Source=" + Database);
        other.Open();
        ((IContextChannel)typeof(KGnLabel).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(label)).OperationTimeout = TimeSpan.FromMilliseconds(500);
        // The caller must dispose this transaction to release the lock; until then the server's
        // write waits while the label gives up after 500 ms.
        return other.BeginTransaction();
    }

    DataTable Sql(params object[] sqlAndValues)
    {
        object dataOUT;
        string error;
        // Only for statements that return columns: a write answers with an int count (1 for one
        // inserted row), which Rows cannot parse.
        Assert.Equal(0, label.EjecutarSQL(sqlAndValues, out dataOUT, out error));
        return Rows(((object[])dataOUT)[0]);
    }

    [Fact]
    public void LoginAnswersWithTheServersDataAndDisposeClosesTheChannel()
    {
        object dataOUT;
        string error;
        Assert.Equal(0, label.ProgramLogin(new object[] { "admin", "admin" }, out dataOUT, out error));
        Assert.Equal(new object[] { "admin" }, dataOUT);
        Assert.Equal(1, label.ProgramLogin(new object[] { "admin", "mala" }, out dataOUT, out error));
        Assert.Equal("Usuario o clave no válidos", error);
        label.Dispose();
        // After Dispose any call is expected to fail as a COMException rather than reopen a
        // channel.
        Assert.Throws<COMException>(() => label.BuscarFechaServidor());
    }

    [Fact]
    public void ReadsAProvider()
    {
        Login();
        // The answer is one comma-separated list of all table names.
        Assert.Contains("usuarios", ((string)label.AS_GetProviderNames()).Split(','));
        int recsOut;
        object parameters = DBNull.Value;
        // Count -1 asks for every row: the server trims rows only when Count is 0 or more.
        DataTable all = Rows(label.AS_GetRecords("usuarios", -1, out recsOut, 0, null, ref parameters, ref owner));
        Assert.Equal(all.Rows.Count, recsOut);
        Assert.Contains(all.Select(), row => (string)row["usuario"] == "admin");
        // Params comes back as an empty string after the call, whatever went in.
        Assert.Equal("", parameters);
        parameters = "admin";
        // Count 5 is above the one matching row, so nothing is trimmed and RecsOut is 1.
        DataTable one = Rows(label.AS_GetRecords("usuarios", 5, out recsOut, 0, "SELECT clave FROM usuarios WHERE usuario = ?", ref parameters, ref owner));
        Assert.Equal(1, recsOut);
        Assert.Equal("admin", one.Rows[0]["clave"]);
        Assert.Equal("", parameters);
        DataTable columns = Rows(label.AS_GetParams("usuarios", ref owner));
        // AS_GetParams gives only the layout of the provider (zero rows), with clave as its second
        // column.
        Assert.Equal(0, columns.Rows.Count);
        Assert.Equal("clave", columns.Columns[1].ColumnName);
        // Filters usuarios on its first column, usuario, so this finds the admin row.
        Assert.Equal("admin", Rows(label.AS_RowRequest("usuarios", "admin", 0, ref owner)).Rows[0]["clave"]);
        // Two keys go into an IN list; only admin exists, so one row comes back.
        Assert.Equal(1, Rows(label.AS_DataRequest("usuarios", new object[] { "admin", "nadie" })).Rows.Count);
        // DBNull as Data is taken as an empty key list and matches no row.
        Assert.Equal(0, Rows(label.AS_DataRequest("usuarios", DBNull.Value)).Rows.Count);
    }

    [Fact]
    public void WritesToAProvider()
    {
        Login();
        int errorCount;
        // A delta with no failed rows is expected to come back as DBNull rather than null.
        Assert.Equal(DBNull.Value, label.AS_ApplyUpdates("programas", Delta("W1", "/w1"), 0, out errorCount, ref owner));
        Assert.Equal(0, errorCount);
        Assert.Equal("/w1", Sql("SELECT ruta FROM programas WHERE codigo = ?", "W1").Rows[0]["ruta"]);
        object parameters = "W1";
        label.AS_Execute("programas", "DELETE FROM programas WHERE codigo = ?", ref parameters, ref owner);
        Assert.Equal(0, Sql("SELECT ruta FROM programas WHERE codigo = ?", "W1").Rows.Count);
        // An empty Params makes the server run the command with no parameters.
        parameters = "";
        label.AS_Execute("rutas", "CREATE TABLE rutas (codigo TEXT, ruta TEXT)", ref parameters, ref owner);
        using (TimeOutNextWrite())
            Assert.Equal("System.TimeoutException" + IdleText, Assert.Throws<COMException>(() => label.AS_ApplyUpdates("rutas", Delta("T2", "/t2"), 0, out errorCount, ref owner)).Message);
        // Gives the server time to finish the write once the using block has released the lock.
        Thread.Sleep(500);
        Assert.Equal(1, Sql("SELECT ruta FROM rutas").Rows.Count);
    }

    [Fact]
    public void GenericSendsItsInputAndDBNullAsOneEmptyItem()
    {
        Login();
        object dataOUT;
        // Generic returns the count of items sent and puts the session's usuario and empresa ahead
        // of them; empresa is null because this session never set one.
        Assert.Equal(2, label.Generic(new object[] { "a", 7 }, out dataOUT));
        Assert.Equal(new object[] { "admin", null, "a", 7 }, dataOUT);
        // DBNull is sent as one empty-string item, so the count is 1.
        Assert.Equal(1, label.Generic(DBNull.Value, out dataOUT));
        Assert.Equal(new object[] { "admin", null, "" }, dataOUT);
    }

    [Fact]
    public void BuscarFechaServidorGivesTheServersClock()
    {
        Login();
        // Server and tests share one machine, so a minute either way allows for slow calls only.
        Assert.InRange(label.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
    }

    [Fact]
    public void ActualizarSalidasIsLogged()
    {
        Login();
        label.ActualizarSalidas("SAL1");
        // The log row carries the operation name and the user logged in on this session.
        DataTable log = Sql("SELECT operacion, usuario FROM bitacora WHERE datos = ?", "SAL1");
        Assert.Equal("ActualizarSalidas", log.Rows[0]["operacion"]);
        Assert.Equal("admin", log.Rows[0]["usuario"]);
    }

    [Fact]
    public void BuscarPathProgramaArregloGivesEachProgramsPath()
    {
        Login();
        object dataOUT;
        string error;
        Assert.Equal(0, label.EjecutarSQL(new object[] { "INSERT INTO programas (codigo, ruta) VALUES (?, ?)", "P7", "/ruta/p7" }, out dataOUT, out error));
        // An INSERT answers with the count of rows written, not a packet.
        Assert.Equal(new object[] { 1 }, dataOUT);
        label.BuscarPathProgramaArreglo(new object[] { "P7", "NADA" }, "", "", "", out dataOUT);
        // A program code that isn't found gives an empty string in its place.
        Assert.Equal(new object[] { "/ruta/p7", "" }, dataOUT);
    }

    [Fact]
    public void GenerarRMTIsLogged()
    {
        Login();
        Assert.Equal(0, label.GenerarRMT(new object[] { "RMT1", "x" }));
        // GenerarRMT's items are logged joined by commas, so RMT1 and x become RMT1,x.
        Assert.Equal("GenerarRMT", Sql("SELECT operacion FROM bitacora WHERE datos = ?", "RMT1,x").Rows[0]["operacion"]);
    }

    [Fact]
    public void AsignaEmpresaSetsTheSessionsCompany()
    {
        Login();
        label.AsignaEmpresa(new object[] { "E9" });
        object dataOUT;
        label.Generic(new object[0], out dataOUT);
        // Item 1 of Generic's output is the session's empresa.
        Assert.Equal("E9", ((object[])dataOUT)[1]);
    }

    [Fact]
    public void EjecutarSQLAnswersWithAPacketOrTheDatabasesError()
    {
        Login();
        Assert.Equal("admin", Sql("SELECT usuario FROM usuarios WHERE usuario = ?", "admin").Rows[0]["usuario"]);
        object dataOUT;
        string error;
        // A SQLite error is answered with code 1 and the database's message, not thrown.
        Assert.Equal(1, label.EjecutarSQL(new object[] { "SELEC 1" }, out dataOUT, out error));
        Assert.Contains("syntax error", error);
        using (TimeOutNextWrite())
            Assert.Equal("System.TimeoutException  " + IdleText, Assert.Throws<COMException>(() => label.EjecutarSQL(new object[] { "INSERT INTO bitacora (datos) VALUES (?)", "T1" }, out dataOUT, out error)).Message);
        Thread.Sleep(500);
        // The timed-out insert still lands once the lock is gone.
        Assert.Equal(1, Sql("SELECT datos FROM bitacora WHERE datos = ?", "T1").Rows.Count);
    }

    [Fact]
    public void EjecutarSQLGetRecordsAndApplyUpdatesReconnect()
    {
        Login();
        RestartServer();
        object dataOUT;
        string error;
        // Under Mono a dropped session shows as a timeout, which only AS_GetRecords retries.
        Assert.Throws<COMException>(() => label.EjecutarSQL(new object[] { "SELECT 1" }, out dataOUT, out error));
        // The next call is expected to succeed, which needs a logged-in session again after the
        // restart.
        Assert.Equal(1, Sql("SELECT 1 AS uno").Rows.Count);
        RestartServer();
        int count;
        object parameters = DBNull.Value;
        // AS_GetRecords is expected to succeed on the first call after a restart.
        Assert.NotNull(label.AS_GetRecords("usuarios", -1, out count, 0, "", ref parameters, ref owner));
        RestartServer();
        Assert.Throws<COMException>(() => label.AS_ApplyUpdates("programas", Delta("R11", "/r11"), 0, out count, ref owner));
        // Sending the same delta again is harmless because the server writes with INSERT OR
        // REPLACE.
        Assert.Equal(DBNull.Value, label.AS_ApplyUpdates("programas", Delta("R11", "/r11"), 0, out count, ref owner));
    }

    [Fact]
    public void ServerFaultsComeOutWithTheServersText()
    {
        // With no login the server refuses the call, and its text becomes the COMException message
        // unchanged.
        Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => label.BuscarFechaServidor()).Message);
    }

    [Fact]
    public void RefusedLoginReplayEndsTheRetry()
    {
        Login();
        // The last login sent had a wrong clave, so after the restart the call fails with the
        // refusal text instead of using the earlier good login.
        Login("mala");
        RestartServer();
        object dataOUT;
        string error;
        Assert.Equal("Usuario o clave no válidos", Assert.Throws<COMException>(() => label.EjecutarSQL(new object[] { "SELECT 1" }, out dataOUT, out error)).Message);
    }

    [Fact]
    public void MembersThatDoNotRetryReportTheIdleSession()
    {
        Login();
        RestartServer();
        object dataOUT;
        // After a restart Generic fails at once with the idle-session text.
        Assert.Equal("System.TimeoutException" + IdleText, Assert.Throws<COMException>(() => label.Generic(new object[0], out dataOUT)).Message);
    }

    [Fact]
    public void InputsThatAreNotArraysReachTheGeneralCatch()
    {
        Login();
        object dataOUT;
        string error;
        // Each of these members casts its input to an array, so a plain string or int fails with
        // InvalidCastException, whose type name leads the message.
        Assert.StartsWith("System.InvalidCastException", Assert.Throws<COMException>(() => label.GenerarRMT("x")).Message);
        Assert.StartsWith("System.InvalidCastException", Assert.Throws<COMException>(() => label.EjecutarSQL("x", out dataOUT, out error)).Message);
        Assert.StartsWith("System.InvalidCastException", Assert.Throws<COMException>(() => label.BuscarPathProgramaArreglo("x", "", "", "", out dataOUT)).Message);
        Assert.StartsWith("System.InvalidCastException", Assert.Throws<COMException>(() => label.AS_DataRequest("usuarios", 5)).Message);
    }
}
