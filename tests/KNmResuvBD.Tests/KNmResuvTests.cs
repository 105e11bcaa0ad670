/*
 * Tests KNmResuv against AppServer, hosted in this process. xunit makes a new instance for each
 * test, so each test gets its own host, opened in the constructor and aborted in Dispose. Conectar
 * and Ingresar build a client that is not logged in or is logged in, and Aplicar and Leer hide the
 * out and ref plumbing of AS_ApplyUpdates and AS_GetRecords. The assertions fix how values cross
 * the COM boundary: server null becomes DBNull.Value, a DBNull argument arrives as {""}, and
 * server faults arrive as COMException carrying the fault text.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.ServiceModel;
using Xunit;

namespace KNmResuvBD.Tests
{
    /// <summary>
    /// Each test does a COM caller's part against the stand-in server, started on a free loopback
    /// port; provider names differ between tests because its tables live for the process.
    /// </summary>
    public class KNmResuvTests : IDisposable
    {
        private const string Servicio = "KNmResuvWCF";
        private readonly string address;
        /// <summary>
        /// This field is not readonly because the session-cut test closes this host and puts a new
        /// one on the same address.
        /// </summary>
        private ServiceHost host;

        public KNmResuvTests()
        {
            // Port 0 makes the OS pick a free loopback port. The listener is stopped only to
            // release that port for the host.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            this.address = "127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            this.host = AppServer.AppServer.Abrir(this.address, Servicio);
        }

        public void Dispose()
        {
            // Abort ends the host at once, without waiting for the sessions that clients still
            // hold open.
            this.host.Abort();
        }

        private KNmResuv Conectar()
        {
            KNmResuv servidor = new KNmResuv();
            servidor.Set_Appserver(this.address, Servicio);
            return servidor;
        }

        private KNmResuv Ingresar(string usuario = "ana")
        {
            KNmResuv servidor = this.Conectar();
            object datosSalida;
            string error;
            // The result is not checked. With an empty user the server answers 1 and the session
            // stays without a login, which the session-cut test relies on.
            servidor.ProgramLogin(new object[] { usuario, "clave" }, out datosSalida, out error);
            return servidor;
        }

        private static object Aplicar(KNmResuv servidor, string proveedor, params object[][] filas)
        {
            int errores;
            object ownerData = null;
            // The rows become an object[] whose elements are object[] rows, the shape the server
            // iterates. Any element that is not an object[] would be counted there as an error.
            return servidor.AS_ApplyUpdates(proveedor, filas.ToArray<object>(), 0, out errores, ref ownerData);
        }

        private static object Leer(KNmResuv servidor, string proveedor, ref object parametros, out int registros)
        {
            object ownerData = null;
            // With Count -1 the server returns all rows; the server only prints Options and
            // CommandText.
            return servidor.AS_GetRecords(proveedor, -1, out registros, 0, null, ref parametros, ref ownerData);
        }

        [Fact]
        public void Set_Appserver_y_ProgramLogin_devuelven_la_respuesta_del_servidor()
        {
            using (KNmResuv servidor = this.Conectar())
            {
                object datosSalida;
                string error;
                Assert.Equal(0, servidor.ProgramLogin(new object[] { "ana", "clave" }, out datosSalida, out error));
                Assert.Equal(new object[] { "ana" }, datosSalida);
                // An empty user gives result 1 and the server's text, and leaves the earlier login
                // in place.
                Assert.Equal(1, servidor.ProgramLogin(new object[] { "", "clave" }, out datosSalida, out error));
                Assert.Equal("Usuario requerido", error);
            }
        }

        [Fact]
        public void AS_ApplyUpdates_y_AS_GetRecords_devuelven_las_filas_aplicadas()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                // Both elements are rows, so the server returns null for no errors, and the client
                // is expected to give DBNull.Value.
                Assert.Equal(DBNull.Value, Aplicar(servidor, "CLIENTES", new object[] { 1, "Ana" }, new object[] { 2, "Luis" }));
                object parametros = "filtro";
                int registros;
                object filas = Leer(servidor, "CLIENTES", ref parametros, out registros);
                Assert.Equal(new object[] { new object[] { 1, "Ana" }, new object[] { 2, "Luis" } }, filas);
                Assert.Equal(2, registros);
                // The ref argument was sent as "filtro" and is expected back as an empty string,
                // not as the value sent.
                Assert.Equal("", parametros);
            }
        }

        [Fact]
        public void AS_GetProviderNames_incluye_el_proveedor()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                Aplicar(servidor, "NOMBRES", new object[] { 1 });
                // The provider table lives for the whole process, so names from other tests may
                // also be present; only containment is checked.
                Assert.Contains("NOMBRES", ((string)servidor.AS_GetProviderNames()).Split(','));
            }
        }

        [Fact]
        public void AS_GetParams_devuelve_los_parametros_normalizados()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                Aplicar(servidor, "PARAMS", new object[] { 1 });
                object ownerData = null;
                int registros;
                object parametros = 5;
                // The scalar 5 reaches the server as {5}, which AS_GetRecords stores as the
                // provider's Params and AS_GetParams returns. A later read with DBNull replaces it
                // with {""}.
                Leer(servidor, "PARAMS", ref parametros, out registros);
                Assert.Equal(new object[] { 5 }, servidor.AS_GetParams("PARAMS", ref ownerData));
                parametros = DBNull.Value;
                Leer(servidor, "PARAMS", ref parametros, out registros);
                Assert.Equal(new object[] { "" }, servidor.AS_GetParams("PARAMS", ref ownerData));
            }
        }

        [Fact]
        public void AS_RowRequest_devuelve_la_fila_pedida()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                Aplicar(servidor, "FILAS", new object[] { 1, "Ana" }, new object[] { 2, "Luis" });
                object ownerData = null;
                // The server compares Row with the first column of each row using Equals. The int
                // 2 matches the second row, so {2, "Luis"} comes back.
                Assert.Equal(new object[] { 2, "Luis" }, servidor.AS_RowRequest("FILAS", 2, 0, ref ownerData));
            }
        }

        [Fact]
        public void AS_DataRequest_envia_DBNull_como_arreglo_vacio()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                Aplicar(servidor, "DATOS", new object[] { 1 });
                // The server echoes Data, so the result shows exactly what the client sent in
                // place of DBNull.
                Assert.Equal(new object[] { "" }, servidor.AS_DataRequest("DATOS", DBNull.Value));
            }
        }

        [Fact]
        public void AS_Execute_devuelve_Params_del_servidor()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                // Two rows have key 1, so the server's RemoveAll removes both and puts the count 2
                // into Params. The client is expected to hand that count back through the ref
                // argument.
                Aplicar(servidor, "BORRAR", new object[] { 1, "Ana" }, new object[] { 1, "Luis" }, new object[] { 2, "Eva" });
                object parametros = 1;
                object ownerData = null;
                servidor.AS_Execute("BORRAR", "DELETE", ref parametros, ref ownerData);
                Assert.Equal(2, parametros);
            }
        }

        [Fact]
        public void Generic_devuelve_la_respuesta_del_servidor()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                object datosSalida;
                Assert.Equal(2, servidor.Generic(new object[] { "a", 1 }, out datosSalida));
                Assert.Equal(new object[] { "a", 1 }, datosSalida);
                // DBNull goes out as {""}, one element, so Generic returns the length 1 and echoes
                // that array.
                Assert.Equal(1, servidor.Generic(DBNull.Value, out datosSalida));
                Assert.Equal(new object[] { "" }, datosSalida);
            }
        }

        [Fact]
        public void BuscarFechaServidor_devuelve_la_fecha_del_servidor()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                // Both ends read this machine's clock, so the one-minute window is only slack for
                // the call itself.
                Assert.InRange(servidor.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
            }
        }

        [Fact]
        public void ActualizarSalidas_y_AsignaEmpresa_piden_sesion_iniciada()
        {
            using (KNmResuv servidor = this.Conectar())
            {
                // The connection is open but has no login, so the server's login check refuses
                // these calls before doing their work.
                Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => servidor.ActualizarSalidas("NM001")).Message);
                Assert.Equal("Sesión no iniciada", Assert.Throws<COMException>(() => servidor.AsignaEmpresa(new object[] { "01" })).Message);
            }
            using (KNmResuv servidor = this.Ingresar())
            {
                servidor.ActualizarSalidas("NM001");
                servidor.AsignaEmpresa(new object[] { "01" });
            }
        }

        [Fact]
        public void BuscarPathProgramaArreglo_devuelve_las_rutas()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                object rutas;
                servidor.BuscarPathProgramaArreglo(new object[] { "NM001", "NM002" }, "", "U", "ana", out rutas);
                // The server maps each program code to the code plus ".exe", keeping the order.
                Assert.Equal(new object[] { "NM001.exe", "NM002.exe" }, rutas);
            }
        }

        [Fact]
        public void GenerarRMT_devuelve_la_respuesta_del_servidor()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                // The server returns the number of elements it got, here 3.
                Assert.Equal(3, servidor.GenerarRMT(new object[] { "a", "b", "c" }));
            }
        }

        [Fact]
        public void EjecutarSQL_devuelve_datos_y_error()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                object datosSalida;
                string error;
                Assert.Equal(0, servidor.EjecutarSQL(new object[] { "SELECT 1" }, out datosSalida, out error));
                Assert.Equal(new object[] { "SELECT 1" }, datosSalida);
                // An empty statement gives result 1 and the server's error text instead of data.
                Assert.Equal(1, servidor.EjecutarSQL(new object[] { "" }, out datosSalida, out error));
                Assert.Equal("Sentencia vacía", error);
            }
        }

        [Fact]
        public void Dispose_cierra_el_canal()
        {
            KNmResuv servidor = this.Ingresar();
            servidor.Dispose();
            // After Dispose, any call is expected to fail as a COMException.
            Assert.Throws<COMException>(() => servidor.BuscarFechaServidor());
        }

        [Fact]
        public void Un_fallo_del_servidor_llega_con_su_texto()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                object parametros = DBNull.Value;
                int registros;
                // No test creates NINGUNO, so the server's lookup fails and names the provider in
                // its fault.
                Assert.Equal("Proveedor desconocido: NINGUNO", Assert.Throws<COMException>(() => Leer(servidor, "NINGUNO", ref parametros, out registros)).Message);
            }
        }

        [Fact]
        public void Tras_un_corte_de_sesion_reconectan_solo_las_llamadas_que_reintentan()
        {
            KNmResuv lectura = this.Ingresar();
            KNmResuv escritura = this.Ingresar();
            KNmResuv sql = this.Ingresar();
            KNmResuv generica = this.Ingresar();
            KNmResuv login = this.Ingresar();
            KNmResuv sinUsuario = this.Ingresar("");
            Aplicar(lectura, "CORTE", new object[] { 1 });

            // Reopening on the same address drops every session, so no client has a valid channel
            // or login on the new host. The static provider table survives, so CORTE keeps its
            // row.
            this.host.Close();
            this.host = AppServer.AppServer.Abrir(this.address, Servicio);

            object parametros = DBNull.Value;
            int registros;
            // The first read after the cut is expected to succeed with the old row, so
            // AS_GetRecords must recover the session by itself.
            Assert.Equal(new object[] { new object[] { 1 } }, Leer(lectura, "CORTE", ref parametros, out registros));
            // The first write after the cut is expected to fail with the inactivity text, and the
            // same call repeated on the next line to succeed.
            Assert.Contains("El tiempo de inactividad ha sido superado", Assert.Throws<COMException>(() => Aplicar(escritura, "CORTE", new object[] { 2 })).Message);
            Assert.Equal(DBNull.Value, Aplicar(escritura, "CORTE", new object[] { 2 }));
            // The reader now sees both rows, showing that the retried write reached the reopened
            // host.
            Assert.Equal(new object[] { new object[] { 1 }, new object[] { 2 } }, Leer(lectura, "CORTE", ref parametros, out registros));
            object datosSalida;
            string error;
            // EjecutarSQL is expected to recover like the read, with no failure shown to the
            // caller.
            Assert.Equal(0, sql.EjecutarSQL(new object[] { "SELECT 1" }, out datosSalida, out error));
            // Generic is expected to surface the cut instead of recovering.
            Assert.Contains("El tiempo de inactividad ha sido superado", Assert.Throws<COMException>(() => generica.Generic(new object[] { 1 }, out datosSalida)).Message);
            // Login is expected to succeed, yet with a nonempty error text.
            Assert.Equal(0, login.ProgramLogin(new object[] { "ana", "clave" }, out datosSalida, out error));
            Assert.NotEmpty(error);
            // This client never logged in. "Usuario requerido" comes only from the server's
            // ProgramLogin, so the read is expected to log in again with the empty user and fail
            // with that text.
            Assert.Equal("Usuario requerido", Assert.Throws<COMException>(() => Leer(sinUsuario, "CORTE", ref parametros, out registros)).Message);
        }

        [Fact]
        public void Una_entrada_que_no_es_arreglo_falla()
        {
            using (KNmResuv servidor = this.Ingresar())
            {
                object datosSalida;
                string error;
                // A login argument that is a string rather than an array is expected to fail as a
                // COMException. AS_DataRequest with a string is expected to throw
                // InvalidCastException instead.
                Assert.Throws<COMException>(() => servidor.ProgramLogin("ana", out datosSalida, out error));
                Assert.Throws<InvalidCastException>(() => servidor.AS_DataRequest("DATOS", "x"));
            }
        }
    }
}
