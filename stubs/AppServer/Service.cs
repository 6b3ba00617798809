// Stand-in for the application server that KGnLabel forwards every call to: the real one is a
// whole host program that can't be had here. It serves IKGnLabelWCF on net.tcp over a SQLite
// database set up from schema.sql. Run: mono AppServer.exe PORT [DATABASE_FILE]
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Threading;
using KGnLabelBD.ServiceReference;
using Mono.Data.Sqlite;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class Service : IKGnLabelWCF
    {
        static SqliteConnection db;
        string usuario, empresa;

        static void Main(string[] args)
        {
            Start(int.Parse(args[0]), args.Length > 1 ? args[1] : ":memory:");
            Console.WriteLine("Listening on net.tcp://localhost:" + args[0] + "/IKGnLabelWCF");
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the database on the first start, then a host on the port.
        /// </summary>
        public static ServiceHost Start(int port, string database)
        {
            if (db == null)
            {
                db = new SqliteConnection("Data Source=" + database);
                db.Open();
                Command(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"))).ExecuteNonQuery();
            }
            ServiceHost host = new ServiceHost(typeof(Service));
            host.AddServiceEndpoint(typeof(IKGnLabelWCF), new NetTcpBinding(SecurityMode.None), "net.tcp://localhost:" + port + "/IKGnLabelWCF");
            host.Open();
            return host;
        }

        static SqliteCommand Command(string sql, params object[] values)
        {
            SqliteCommand command = new SqliteCommand(sql, db);
            foreach (object value in values)
                command.Parameters.Add(new SqliteParameter { Value = value });
            return command;
        }

        static DataTable Rows(IDataReader reader)
        {
            DataTable table = new DataTable("packet");
            using (reader)
                table.Load(reader);
            return table;
        }

        /// <summary>
        /// A data packet: the table with its schema, as XML text.
        /// </summary>
        static string Packet(DataTable table)
        {
            StringWriter writer = new StringWriter();
            table.WriteXml(writer, XmlWriteMode.WriteSchema);
            return writer.ToString();
        }

        static string Quoted(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        static string Marks(int count) => string.Join(", ", Enumerable.Repeat("?", count));

        static DataTable Columns(string provider) => Rows(Command("SELECT * FROM " + Quoted(provider) + " LIMIT 0").ExecuteReader());

        /// <summary>
        /// The provider's rows, filtered on its first column by the condition that follows.
        /// </summary>
        static string ByFirstColumn(string provider) => "SELECT * FROM " + Quoted(provider) + " WHERE " + Quoted(Columns(provider).Columns[0].ColumnName);

        void Session()
        {
            if (usuario == null)
                throw new FaultException("Sesión no iniciada");
        }

        void Log(string operation, string data)
        {
            Session();
            Command("INSERT INTO bitacora (operacion, usuario, empresa, datos) VALUES (?, ?, ?, ?)", operation, usuario, empresa, data).ExecuteNonQuery();
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            object found = Command("SELECT usuario FROM usuarios WHERE usuario = ? AND clave = ?", pDataIN[0], pDataIN[1]).ExecuteScalar();
            if (found == null)
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave no válidos";
                return 1;
            }
            usuario = (string)found;
            pDataOUT = new object[] { usuario };
            pStError = "";
            return 0;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Session();
            empresa = Convert.ToString(pDataIN[0]);
        }

        public DateTime BuscarFechaServidor()
        {
            Session();
            return DateTime.Now;
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Session();
            try
            {
                using (IDataReader reader = Command((string)pDataIN[0], pDataIN.Skip(1).ToArray()).ExecuteReader())
                    pDataOUT = new object[] { reader.FieldCount > 0 ? (object)Packet(Rows(reader)) : reader.RecordsAffected };
                pStError = "";
                return 0;
            }
            catch (SqliteException ex)
            {
                pDataOUT = new object[0];
                pStError = ex.Message;
                return 1;
            }
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Session();
            pDataOUT = new object[] { usuario, empresa }.Concat(pDataIN).ToArray();
            return pDataIN.Length;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Log("ActualizarSalidas", pStCodProg);
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Log("GenerarRMT", string.Join(",", pDataIN));
            return 0;
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Session();
            pDataOUT = pArrPrograma.Select(codigo => Command("SELECT ruta FROM programas WHERE codigo = ?", codigo).ExecuteScalar() ?? "").ToArray();
        }

        public object AS_GetProviderNames()
        {
            Session();
            return Command("SELECT group_concat(name, ',') FROM sqlite_master WHERE type = 'table'").ExecuteScalar();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Session();
            DataTable table = Rows(Command(CommandText != "" ? CommandText : "SELECT * FROM " + Quoted(ProviderName), Params).ExecuteReader());
            while (Count >= 0 && table.Rows.Count > Count)
                table.Rows.RemoveAt(Count);
            RecsOut = table.Rows.Count;
            return Packet(table);
        }

        /// <summary>
        /// Delta is a packet of the provider's rows. Returns null when every row was written,
        /// else a packet of the rows that failed.
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Session();
            DataTable delta = new DataTable();
            delta.ReadXml(new StringReader((string)Delta));
            DataTable failed = delta.Clone();
            string sql = "INSERT OR REPLACE INTO " + Quoted(ProviderName) + " (" + string.Join(", ", delta.Columns.Cast<DataColumn>().Select(column => Quoted(column.ColumnName)))
                + ") VALUES (" + Marks(delta.Columns.Count) + ")";
            foreach (DataRow row in delta.Rows)
            {
                try
                {
                    Command(sql, row.ItemArray).ExecuteNonQuery();
                }
                catch (SqliteException)
                {
                    failed.ImportRow(row);
                }
            }
            ErrorCount = failed.Rows.Count;
            return ErrorCount == 0 ? null : Packet(failed);
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Session();
            return Packet(Columns(ProviderName));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Session();
            return Packet(Rows(Command(ByFirstColumn(ProviderName) + " = ?", Row).ExecuteReader()));
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Session();
            return Packet(Rows(Command(ByFirstColumn(ProviderName) + " IN (" + Marks(Data.Length) + ")", Data).ExecuteReader()));
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Session();
            Command(CommandText, Params == null || "".Equals(Params) ? new object[0] : new[] { Params }).ExecuteNonQuery();
        }
    }
}
