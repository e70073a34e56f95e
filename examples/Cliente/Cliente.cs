/*
 * Drives one KNmDisfa session from the command line. It points the object at the host and port,
 * logs in with the user and password, and runs each argument from the sixth on as SQL. It then
 * asks for the server's date and, through the Midas IAppServer interface, for the provider names
 * and every record of the provider named by the fifth argument. A rejected login ends the program
 * with exit code 1 before any SQL runs; otherwise it returns 0 after the using block has disposed
 * the connection.
 */
using System;
using System.Text;
using KNmDisfaBD;
using Midas;

namespace Cliente
{
    /// <summary>
    /// Does the host's part, as the Delphi client does on Windows:
    /// Cliente.exe HOST PORT USER PASSWORD PROVIDER [SQL ...]
    /// </summary>
    static class Programa
    {
        static int Main(string[] args)
        {
            using (KNmDisfa servidor = new KNmDisfa())
            {
                servidor.Set_Appserver(args[0], args[1]);

                object datos;
                string error;
                int login = servidor.ProgramLogin(new object[] { args[2], args[3] }, out datos, out error);
                if (login == 1)
                {
                    Console.WriteLine("ProgramLogin rechazado: " + error);
                    return 1;
                }
                Console.WriteLine("ProgramLogin: {0} {1}{2}", login, Lista(datos), error);

                for (int i = 5; i < args.Length; i++)
                {
                    int salida = servidor.EjecutarSQL(new object[] { args[i] }, out datos, out error);
                    Console.WriteLine("EjecutarSQL: {0} {1}{2}", salida, Lista(datos), error);
                }

                Console.WriteLine("BuscarFechaServidor: " + servidor.BuscarFechaServidor());

                IAppServer appServer = servidor;
                Console.WriteLine("AS_GetProviderNames: " + appServer.AS_GetProviderNames());
                int filas;
                object parametros = DBNull.Value;
                object propietario = null;
                object paquete = appServer.AS_GetRecords(args[4], -1, out filas, 0, null, ref parametros, ref propietario);
                Console.WriteLine("AS_GetRecords: {0} filas", filas);
                Console.Write(Encoding.UTF8.GetString((byte[])paquete));
            }
            return 0;
        }

        private static string Lista(object datos)
        {
            // Only an object[] result is printed, as {a, b} followed by a space; anything else,
            // null included, prints nothing, so the error text follows directly.
            return datos is object[] ? "{" + string.Join(", ", (object[])datos) + "} " : "";
        }
    }
}
