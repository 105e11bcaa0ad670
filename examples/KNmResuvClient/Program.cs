/*
 * Runs KNmResuv from the command line in a fixed order: Set_Appserver, ProgramLogin,
 * AS_ApplyUpdates, AS_GetRecords, then AS_GetProviderNames and BuscarFechaServidor. It writes each
 * result to the console. It exits with 1 only when login returns nonzero, and with 0 otherwise.
 */
using System;
using System.Linq;
using KNmResuvBD;

namespace KNmResuvClient
{
    /// <summary>
    /// Does a COM caller's part: connects, logs in, applies one row to a provider and reads it back.
    /// Arguments: address service user password provider value...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            using (KNmResuv servidor = new KNmResuv())
            {
                servidor.Set_Appserver(args[0], args[1]);
                object datosSalida;
                string error;
                // A nonzero result means the login failed; the server's error text is printed
                // instead of the login data.
                if (servidor.ProgramLogin(new object[] { args[2], args[3] }, out datosSalida, out error) != 0)
                {
                    Console.WriteLine(error);
                    return 1;
                }
                Console.WriteLine("Login: " + string.Join(", ", (object[])datosSalida));

                object ownerData = null;
                int errores;
                // Every argument from the sixth on becomes a column of one row, and that row is
                // the only element of the delta. So "prov 1 Ana" sends the single row {"1",
                // "Ana"}, with both values as strings.
                servidor.AS_ApplyUpdates(args[4], new object[] { args.Skip(5).ToArray<object>() }, 0, out errores, ref ownerData);
                Console.WriteLine("AS_ApplyUpdates: " + errores + " errores");

                int registros;
                object parametros = DBNull.Value;
                object[] filas = (object[])servidor.AS_GetRecords(args[4], -1, out registros, 0, null, ref parametros, ref ownerData);
                Console.WriteLine("AS_GetRecords: " + registros + " filas");
                foreach (object fila in filas)
                {
                    Console.WriteLine("  " + string.Join(", ", (object[])fila));
                }

                Console.WriteLine("AS_GetProviderNames: " + servidor.AS_GetProviderNames());
                Console.WriteLine("BuscarFechaServidor: " + servidor.BuscarFechaServidor());
            }
            return 0;
        }
    }
}
