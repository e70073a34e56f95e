using System;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.Text;
using KNmDisfaBD;
using KNmDisfaServer;
using Midas;
using Xunit;

namespace KNmDisfaBD.Tests
{
    /// <summary>
    /// Opens the stand-in application server on a free loopback port inside the test process.
    /// </summary>
    public class ServidorDePrueba : IDisposable
    {
        /// <summary>
        /// The port is chosen while the field initialiser runs, before the constructor opens the
        /// host on it.
        /// </summary>
        public readonly int Puerto = PuertoLibre();
        private readonly ServiceHost host;

        public ServidorDePrueba()
        {
            host = Servidor.Abrir(Puerto);
        }

        /// <summary>
        /// Port 0 makes the system pick an unused loopback port, which is read back from
        /// LocalEndpoint. The listener is stopped at once so that Servidor.Abrir can bind the same
        /// number.
        /// </summary>
        public static int PuertoLibre()
        {
            TcpListener escucha = new TcpListener(IPAddress.Loopback, 0);
            escucha.Start();
            int puerto = ((IPEndPoint)escucha.LocalEndpoint).Port;
            escucha.Stop();
            return puerto;
        }

        public void Dispose()
        {
            host.Close();
        }
    }

    public class KNmDisfaTests : IClassFixture<ServidorDePrueba>
    {
        private readonly int puerto;

        public KNmDisfaTests(ServidorDePrueba servidor)
        {
            puerto = servidor.Puerto;
        }

        // Connects and logs in as the Delphi client does.
        private static KNmDisfa Conectar(int puerto)
        {
            KNmDisfa cliente = new KNmDisfa();
            cliente.Set_Appserver("localhost", puerto.ToString());
            object datos;
            string error;
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ana", "clave" }, out datos, out error));
            return cliente;
        }

        private static object[] Ejecutar(KNmDisfa cliente, params object[] sql)
        {
            object filas;
            string error;
            Assert.True(cliente.EjecutarSQL(sql, out filas, out error) >= 0, error);
            return (object[])filas;
        }

        // A table whose insert takes the server most of a second, and a channel (private to
        // KNmDisfa) that waits 0.1 s for a reply instead of a minute: the reply times out although
        // the server inserts.
        private static void TablaLenta(KNmDisfa cliente, string tabla)
        {
            Ejecutar(cliente, "CREATE TABLE " + tabla + "(n INTEGER)");
            Ejecutar(cliente, "CREATE TABLE " + tabla + "_n(i INTEGER)");
            // Fills the helper table with the numbers 1 to 300 through a recursive CTE.
            Ejecutar(cliente, "INSERT INTO " + tabla + "_n WITH RECURSIVE c(x) AS (SELECT 1 UNION ALL SELECT x + 1 FROM c WHERE x < 300) SELECT x FROM c");
            // On every insert the trigger counts the cross join of three copies of that table, 300
            // × 300 × 300 = 27,000,000 rows, which is what makes the insert slow.
            Ejecutar(cliente, "CREATE TRIGGER " + tabla + "_t AFTER INSERT ON " + tabla + " BEGIN SELECT count(*) FROM " + tabla + "_n a, " + tabla + "_n b, " + tabla + "_n c; END");
            // Reflection reads KNmDisfa's non-public field com, so this helper depends on that
            // field's name and on the field holding an IContextChannel.
            object canal = typeof(KNmDisfa).GetField("com", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(cliente);
            ((IContextChannel)canal).OperationTimeout = TimeSpan.FromMilliseconds(100);
        }

        private static byte[] Paquete(string filas)
        {
            return Encoding.UTF8.GetBytes(filas);
        }

        private static string Texto(object paquete)
        {
            return Encoding.UTF8.GetString((byte[])paquete);
        }

        [Fact]
        public void ProgramLogin_acepta_rechaza_y_avisa_del_servidor_caido()
        {
            KNmDisfa cliente = new KNmDisfa();
            cliente.Set_Appserver("localhost", puerto.ToString());
            object datos;
            string error;
            Assert.Equal(0, cliente.ProgramLogin(new object[] { "ana", "clave" }, out datos, out error));
            Assert.Equal(new object[] { "ana" }, (object[])datos);
            Assert.Equal("", error);

            Assert.Equal(1, cliente.ProgramLogin(new object[] { "ana", "" }, out datos, out error));
            Assert.Equal("Usuario o clave incorrectos", error);

            // The session must be open before the host goes: Mono waits for ever on a channel
            // whose opening the closed host never answered.
            int otroPuerto = ServidorDePrueba.PuertoLibre();
            ServiceHost host = Servidor.Abrir(otroPuerto);
            KNmDisfa otro = Conectar(otroPuerto);
            host.Close();
            // The test expects code 0 here, not 1 and not an exception, with the failure reported
            // only through the timeout text in error.
            Assert.Equal(0, otro.ProgramLogin(new object[] { "ana", "clave" }, out datos, out error));
            Assert.Contains("timed out", error);
        }

        [Fact]
        public void EjecutarSQL_crea_llena_y_lee_una_tabla_y_devuelve_el_error()
        {
            using (KNmDisfa cliente = Conectar(puerto))
            {
                Ejecutar(cliente, "CREATE TABLE sql_prueba(id INTEGER, nombre TEXT)");
                object filas;
                string error;
                // An insert returns the rows it affected, here 1. A SELECT returns its row count
                // and the rows with their values tab-joined, so 7 and Luis come back as "7\tLuis".
                Assert.Equal(1, cliente.EjecutarSQL(new object[] { "INSERT INTO sql_prueba VALUES (?, ?)", 7, "Luis" }, out filas, out error));
                Assert.Equal(1, cliente.EjecutarSQL(new object[] { "SELECT * FROM sql_prueba" }, out filas, out error));
                Assert.Equal(new object[] { "7\tLuis" }, (object[])filas);

                // A SQLite error comes back as -1 with the message in error, not as an exception.
                Assert.Equal(-1, cliente.EjecutarSQL(new object[] { "SELEC x" }, out filas, out error));
                Assert.Contains("syntax error", error);

                // A timed-out insert is not run again after the reconnect.
                TablaLenta(cliente, "sql_lenta");
                // After the 0.1 s timeout the call throws COMException while the server still runs
                // the insert. The count of 1 read next shows one insert from this call and none
                // from a repeat.
                Assert.Throws<COMException>(() => cliente.EjecutarSQL(new object[] { "INSERT INTO sql_lenta VALUES (1)" }, out filas, out error));
                Assert.Equal(new object[] { "1" }, Ejecutar(cliente, "SELECT count(*) FROM sql_lenta"));
            }
        }

        [Fact]
        public void AS_ApplyUpdates_y_AS_GetRecords()
        {
            using (KNmDisfa cliente = Conectar(puerto))
            {
                IAppServer servidor = cliente;
                Ejecutar(cliente, "CREATE TABLE registros(id INTEGER PRIMARY KEY, nombre TEXT)");
                int errores;
                object propietario = null;
                Assert.Same(DBNull.Value, servidor.AS_ApplyUpdates("registros", Paquete("1\tAna\n2\tLuis\n"), -1, out errores, ref propietario));
                Assert.Equal(0, errores);
                // Id 1 already exists, so its primary key makes that insert fail. The row comes
                // back in the rejected packet with ErrorCount 1, while row 3 is inserted.
                Assert.Equal("1\tOtra\n", Texto(servidor.AS_ApplyUpdates("registros", Paquete("1\tOtra\n3\tEva\n"), -1, out errores, ref propietario)));
                Assert.Equal(1, errores);

                int leidas;
                object parametros = DBNull.Value;
                // Count 2 stops the read after two rows, which leaves row 3 out.
                Assert.Equal("1\tAna\n2\tLuis\n", Texto(servidor.AS_GetRecords("registros", 2, out leidas, 0, null, ref parametros, ref propietario)));
                Assert.Equal(2, leidas);
                parametros = new object[] { "x" };
                Assert.Equal("3\tEva\n", Texto(servidor.AS_GetRecords("registros", -1, out leidas, 0, "SELECT * FROM registros WHERE id = 3", ref parametros, ref propietario)));
                Assert.Equal(1, leidas);
                // Params comes back as an empty string, although {"x"} was passed in.
                Assert.Equal("", parametros);

                // A delta whose reply timed out is not sent again after the reconnect.
                TablaLenta(cliente, "registros_lenta");
                // The delta "1\n" holds one row with the single value 1.
                Assert.Throws<COMException>(() => servidor.AS_ApplyUpdates("registros_lenta", Paquete("1\n"), -1, out errores, ref propietario));
                Assert.Equal(new object[] { "1" }, Ejecutar(cliente, "SELECT count(*) FROM registros_lenta"));
            }
        }

        [Fact]
        public void AS_GetRecords_de_una_tabla_que_no_existe_da_el_mensaje_del_servidor()
        {
            using (KNmDisfa cliente = Conectar(puerto))
            {
                int leidas;
                object parametros = "";
                object propietario = null;
                COMException ex = Assert.Throws<COMException>(() => ((IAppServer)cliente).AS_GetRecords("no_existe", -1, out leidas, 0, "", ref parametros, ref propietario));
                Assert.Contains("no such table: no_existe", ex.Message);
            }
        }

        [Fact]
        public void AS_Execute_crea_una_tabla_que_dan_AS_GetProviderNames_y_AS_GetParams()
        {
            using (KNmDisfa cliente = Conectar(puerto))
            {
                IAppServer servidor = cliente;
                object parametros = null;
                object propietario = null;
                servidor.AS_Execute("", "CREATE TABLE ejecutada(codigo TEXT, valor INTEGER)", ref parametros, ref propietario);
                Assert.Contains("ejecutada", ((string)servidor.AS_GetProviderNames()).Split(','));
                // AS_GetParams gives the table's column names, tab-separated.
                Assert.Equal("codigo\tvalor", servidor.AS_GetParams("ejecutada", ref propietario));
            }
        }

        [Fact]
        public void AS_RowRequest_da_las_filas_de_la_primera_columna()
        {
            using (KNmDisfa cliente = Conectar(puerto))
            {
                Ejecutar(cliente, "CREATE TABLE filas(id INTEGER, nombre TEXT)");
                Ejecutar(cliente, "INSERT INTO filas VALUES (1, 'Ana'), (2, 'Luis'), (2, 'Eva')");
                object propietario = null;
                Assert.Equal("2\tLuis\n2\tEva\n", Texto(((IAppServer)cliente).AS_RowRequest("filas", Paquete("2\tx\n"), 0, ref propietario)));
            }
        }

        [Fact]
        public void AS_DataRequest_con_arreglo_y_con_DBNull()
        {
            using (KNmDisfa cliente = Conectar(puerto))
            {
                IAppServer servidor = cliente;
                // The first element is the SQL and the rest are its parameters: 21 * 2 gives 42,
                // which arrives as a long.
                Assert.Equal(42L, servidor.AS_DataRequest("", new object[] { "SELECT ? * 2", 21 }));
                // DBNull goes as {""}: an empty statement, which the server refuses.
                COMException ex = Assert.Throws<COMException>(() => servidor.AS_DataRequest("", DBNull.Value));
                Assert.Contains("Empty SQL statement", ex.Message);
            }
        }

        [Fact]
        public void Generic_devuelve_la_empresa_que_dio_AsignaEmpresa()
        {
            using (KNmDisfa cliente = Conectar(puerto))
            {
                cliente.AsignaEmpresa(new object[] { "E01" });
                object salida;
                // Generic returns the number of inputs, 2, and outputs the session's user and
                // company ahead of them.
                Assert.Equal(2, cliente.Generic(new object[] { "a", "b" }, out salida));
                Assert.Equal(new object[] { "ana", "E01", "a", "b" }, (object[])salida);
            }
        }

        [Fact]
        public void BuscarFechaServidor_da_la_fecha_del_servidor()
        {
            using (KNmDisfa cliente = Conectar(puerto))
            {
                Assert.InRange(cliente.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void ActualizarSalidas_y_BuscarPathProgramaArreglo_y_GenerarRMT()
        {
            using (KNmDisfa cliente = Conectar(puerto))
            {
                cliente.ActualizarSalidas("PRG9");
                Assert.Equal(new object[] { "ana" }, Ejecutar(cliente, "SELECT usuario FROM salidas WHERE programa = ?", "PRG9"));

                Ejecutar(cliente, "INSERT INTO programas VALUES (?, ?)", "P1", "/opt/p1");
                object rutas;
                cliente.BuscarPathProgramaArreglo(new object[] { "P1", "P2" }, "-x", "A", "ana", out rutas);
                // A known code gives its path, a space and the parameters; the unknown code P2
                // gives an empty string.
                Assert.Equal(new object[] { "/opt/p1 -x", "" }, (object[])rutas);

                cliente.AsignaEmpresa(new object[] { "E02" });
                int id = cliente.GenerarRMT(new object[] { "uno", 2 });
                // GenerarRMT returns the new rowid. The row holds the company set just before it
                // and the inputs tab-joined, with the 2 turned to text.
                Assert.Equal(new object[] { "E02\tuno\t2" }, Ejecutar(cliente, "SELECT empresa, datos FROM rmt WHERE rowid = ?", id));
            }
        }

        [Fact]
        public void Tras_un_corte_se_reconecta_inicia_sesion_y_repite()
        {
            int otroPuerto = ServidorDePrueba.PuertoLibre();
            ServiceHost host = Servidor.Abrir(otroPuerto);
            using (KNmDisfa cliente = Conectar(otroPuerto))
            {
                // Closing and reopening the host breaks the session. AS_GetRecords must still
                // succeed without throwing, and SELECT 5 yields one row.
                host.Close();
                host = Servidor.Abrir(otroPuerto);
                int leidas;
                object parametros = "";
                object propietario = null;
                ((IAppServer)cliente).AS_GetRecords("programas", -1, out leidas, 0, "SELECT 5", ref parametros, ref propietario);
                Assert.Equal(1, leidas);

                // Mono reports the next broken session as a timeout, on which EjecutarSQL rebuilds the
                // session but does not run the statement again.
                host.Close();
                host = Servidor.Abrir(otroPuerto);
                object filas;
                string error;
                Assert.Throws<COMException>(() => cliente.EjecutarSQL(new object[] { "SELECT 6" }, out filas, out error));
                // The rebuilt session works: the same SELECT now returns its one row, "6".
                Assert.Equal(new object[] { "6" }, Ejecutar(cliente, "SELECT 6"));
            }
            // This host belongs to the test and not to the fixture, so the test closes it itself.
            host.Close();
        }

        [Fact]
        public void Antes_de_Set_Appserver_y_tras_Dispose_las_llamadas_dan_COMException()
        {
            object salida;
            // Before Set_Appserver a call ends in a NullReferenceException, which arrives wrapped
            // in a COMException whose message starts with that type's name.
            COMException antes = Assert.Throws<COMException>(() => new KNmDisfa().Generic(new object[0], out salida));
            Assert.StartsWith("System.NullReferenceException", antes.Message);

            KNmDisfa cliente = Conectar(puerto);
            cliente.Dispose();
            // After Dispose a call also fails with a COMException.
            Assert.Throws<COMException>(() => cliente.Generic(new object[0], out salida));
        }
    }
}
