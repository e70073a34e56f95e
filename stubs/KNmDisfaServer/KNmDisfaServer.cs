// Stand-in for the application server behind IKNmDisfaWCF (the maker's server, which reads and
// writes the company's database and can't be had here). It does the work on an in-memory SQLite
// database; its sign-in takes any non-empty user and password.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Mono.Data.Sqlite;
using KNmDisfaBD.ServiceReference;

namespace KNmDisfaServer
{
    public static class Servidor
    {
        static void Main(string[] args)
        {
            Abrir(int.Parse(args[0]));
            Console.WriteLine("KNmDisfaServer escucha en net.tcp://localhost:{0}/IKNmDisfaWCF", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>
        /// Opens the service on the port; tests call it to open and close hosts in their own process.
        /// </summary>
        public static ServiceHost Abrir(int puerto)
        {
            ServiceHost host = new ServiceHost(typeof(ServicioKNmDisfa));
            // Mono's listener can miss a connection that comes just as it starts to wait for one, and
            // finds it only when that wait ends: ReceiveTimeout bounds the wait, 10 minutes by default.
            NetTcpBinding enlace = new NetTcpBinding(SecurityMode.None);
            enlace.ReceiveTimeout = TimeSpan.FromSeconds(1);
            host.AddServiceEndpoint(typeof(IKNmDisfaWCF), enlace, "net.tcp://localhost:" + puerto + "/IKNmDisfaWCF");
            host.Open();
            return host;
        }
    }

    // Mono sends a fault's own message only when IncludeExceptionDetailInFaults is set.
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class ServicioKNmDisfa : IKNmDisfaWCF
    {
        // One database for the life of the process, shared by all sessions under its own lock.
        private static readonly SqliteConnection Base = AbrirBase();

        private string usuario;
        private string empresa = "";

        private static SqliteConnection AbrirBase()
        {
            SqliteConnection conexion = new SqliteConnection("Data Source=:memory:");
            conexion.Open();
            SqliteCommand comando = conexion.CreateCommand();
            comando.CommandText = "CREATE TABLE salidas(programa, usuario); CREATE TABLE rmt(empresa, datos); CREATE TABLE programas(codigo, path)";
            comando.ExecuteNonQuery();
            return conexion;
        }

        /// <summary>
        /// Runs the work in a logged-in session under the database's lock; a SQLite error becomes a
        /// fault with SQLite's message.
        /// </summary>
        private T EnBase<T>(Func<T> trabajo)
        {
            if (usuario == null)
                throw new FaultException("Sesión no iniciada");
            lock (Base)
            {
                try
                {
                    return trabajo();
                }
                catch (SqliteException ex)
                {
                    throw new FaultException(ex.Message);
                }
            }
        }

        // The parameters fill the SQL's ? marks in order.
        private static SqliteCommand Comando(string sql, params object[] parametros)
        {
            SqliteCommand comando = Base.CreateCommand();
            comando.CommandText = sql;
            foreach (object valor in parametros)
                comando.Parameters.Add(new SqliteParameter { Value = valor });
            return comando;
        }

        private static string Tabla(string nombre)
        {
            return "\"" + nombre.Replace("\"", "\"\"") + "\"";
        }

        private static string Texto(object valor)
        {
            return Convert.ToString(valor, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads at most max rows (all when max is negative), each as its values tab separated.
        /// </summary>
        private static List<string> Leer(SqliteDataReader lector, int max)
        {
            List<string> filas = new List<string>();
            using (lector)
            {
                while ((max < 0 || filas.Count < max) && lector.Read())
                {
                    string[] valores = new string[lector.FieldCount];
                    for (int i = 0; i < valores.Length; i++)
                        valores[i] = Texto(lector.GetValue(i));
                    filas.Add(string.Join("\t", valores));
                }
            }
            return filas;
        }

        // A data packet: UTF-8 text, one row a line, the values separated by tabs.
        private static byte[] Paquete(List<string> filas)
        {
            StringBuilder texto = new StringBuilder();
            foreach (string fila in filas)
                texto.Append(fila).Append('\n');
            return Encoding.UTF8.GetBytes(texto.ToString());
        }

        private static string[] Filas(object paquete)
        {
            return Encoding.UTF8.GetString((byte[])paquete).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private static string[] Columnas(string tabla)
        {
            using (SqliteDataReader lector = Comando("SELECT * FROM " + Tabla(tabla) + " LIMIT 0").ExecuteReader())
            {
                string[] nombres = new string[lector.FieldCount];
                for (int i = 0; i < nombres.Length; i++)
                    nombres[i] = lector.GetName(i);
                return nombres;
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string pedido = pDataIN.Length > 0 ? Texto(pDataIN[0]) : "";
            string clave = pDataIN.Length > 1 ? Texto(pDataIN[1]) : "";
            if (pedido == "" || clave == "")
            {
                pDataOUT = new object[0];
                pStError = "Usuario o clave incorrectos";
                return 1;
            }
            usuario = pedido;
            pDataOUT = new object[] { usuario };
            pStError = "";
            return 0;
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            string sql = string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Tabla(ProviderName) : CommandText;
            List<string> filas = EnBase(() => Leer(Comando(sql).ExecuteReader(), Count));
            RecsOut = filas.Count;
            return Paquete(filas);
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<string> rechazadas = EnBase(() =>
            {
                List<string> fallidas = new List<string>();
                foreach (string fila in Filas(Delta))
                {
                    string[] valores = fila.Split('\t');
                    string sql = "INSERT INTO " + Tabla(ProviderName) + " VALUES (" + string.Join(", ", Array.ConvertAll(valores, v => "?")) + ")";
                    try
                    {
                        Comando(sql, valores).ExecuteNonQuery();
                    }
                    catch (SqliteException)
                    {
                        fallidas.Add(fila);
                    }
                }
                return fallidas;
            });
            ErrorCount = rechazadas.Count;
            return rechazadas.Count == 0 ? null : Paquete(rechazadas);
        }

        public object AS_GetProviderNames()
        {
            return EnBase(() => string.Join(",", Leer(Comando("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name").ExecuteReader(), -1)));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return EnBase(() => string.Join("\t", Columnas(ProviderName)));
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return EnBase(() =>
            {
                string sql = "SELECT * FROM " + Tabla(ProviderName) + " WHERE " + Tabla(Columnas(ProviderName)[0]) + " = ?";
                return Paquete(Leer(Comando(sql, Filas(Row)[0].Split('\t')[0]).ExecuteReader(), -1));
            });
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            // DBNull can't cross Mono's WCF, so an empty result goes back as null.
            return EnBase(() =>
            {
                object valor = Comando(Texto(Data[0]), Data.Skip(1).ToArray()).ExecuteScalar();
                return valor is DBNull ? null : valor;
            });
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            EnBase(() => Comando(CommandText).ExecuteNonQuery());
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            List<object> salida = EnBase(() => new List<object> { usuario, empresa });
            salida.AddRange(pDataIN);
            pDataOUT = salida.ToArray();
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            return EnBase(() => DateTime.Now);
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            EnBase(() => Comando("INSERT INTO salidas(programa, usuario) VALUES (?, ?)", pStCodProg, usuario).ExecuteNonQuery());
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = EnBase(() => Array.ConvertAll(pArrPrograma, codigo =>
            {
                object path = Comando("SELECT path FROM programas WHERE codigo = ?", codigo).ExecuteScalar();
                return (object)(path == null ? "" : Texto(path) + " " + pStParams);
            }));
        }

        public int GenerarRMT(object[] pDataIN)
        {
            string datos = string.Join("\t", Array.ConvertAll(pDataIN, Texto));
            return EnBase(() => Convert.ToInt32(Comando("INSERT INTO rmt(empresa, datos) VALUES (?, ?); SELECT last_insert_rowid()", empresa, datos).ExecuteScalar()));
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            empresa = EnBase(() => Texto(pDataIN[0]));
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            string error = "";
            List<string> filas = new List<string>();
            int salida = EnBase(() =>
            {
                try
                {
                    SqliteDataReader lector = Comando(Texto(pDataIN[0]), pDataIN.Skip(1).ToArray()).ExecuteReader();
                    if (lector.FieldCount > 0)
                    {
                        filas = Leer(lector, -1);
                        return filas.Count;
                    }
                    using (lector)
                        return lector.RecordsAffected;
                }
                catch (SqliteException ex)
                {
                    error = ex.Message;
                    return -1;
                }
            });
            pDataOUT = filas.ToArray<object>();
            pStError = error;
            return salida;
        }
    }
}
