// Stand-in for the application server behind IKNmResuvWCF: in-memory providers, one login per
// session, and one printed line per call.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Description;
using ComServiceBridge.ServiceReference;
using KactusDiscovery;

namespace AppServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession, IncludeExceptionDetailInFaults = true)]
    public class AppServer : IBridgeService
    {
        private class Proveedor
        {
            public List<object[]> Filas = new List<object[]>();
            public object[] Params = new object[0];
        }

        /// <summary>
        /// The providers live for the whole process, across sessions.
        /// </summary>
        private static readonly Dictionary<string, Proveedor> proveedores = new Dictionary<string, Proveedor>();

        private string usuario;
        private object empresa;

        /// <summary>
        /// Opens a host of this service on net.tcp://{address}/{service}, with the binding of
        /// ServiceWrapper.
        /// </summary>
        public static ServiceHost Abrir(string address, string service)
        {
            ServiceHost host = new ServiceHost(typeof(AppServer));
            ServiceEndpoint endpoint = host.AddServiceEndpoint(typeof(IBridgeService), new NetTcpBinding(SecurityMode.None), "net.tcp://" + address + "/" + service);
            KnownTypesBehavior.Aplicar(endpoint);
            host.Open();
            return host;
        }

        private static string Formato(object valor)
        {
            object[] arreglo = valor as object[];
            if (arreglo != null)
            {
                return "[" + string.Join(", ", arreglo.Select(Formato)) + "]";
            }
            return valor == null ? "null" : valor.ToString();
        }

        private static void Imprimir(string operacion, params object[] argumentos)
        {
            Console.WriteLine(operacion + " " + Formato(argumentos));
        }

        /// <summary>
        /// Prints the call and refuses it when the session has not logged in.
        /// </summary>
        private void Entrar(string operacion, params object[] argumentos)
        {
            Imprimir(operacion, argumentos);
            if (this.usuario == null)
            {
                throw new FaultException("Sesión no iniciada");
            }
        }

        private static Proveedor Buscar(string ProviderName)
        {
            Proveedor proveedor;
            if (!proveedores.TryGetValue(ProviderName, out proveedor))
            {
                throw new FaultException("Proveedor desconocido: " + ProviderName);
            }
            return proveedor;
        }

        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            Entrar("AS_ApplyUpdates", ProviderName, Delta, MaxErrors, OwnerData);
            List<object> errores = new List<object>();
            lock (proveedores)
            {
                Proveedor proveedor;
                if (!proveedores.TryGetValue(ProviderName, out proveedor))
                {
                    proveedor = proveedores[ProviderName] = new Proveedor();
                }
                foreach (object elemento in (object[])Delta)
                {
                    if (elemento is object[])
                    {
                        proveedor.Filas.Add((object[])elemento);
                    }
                    else
                    {
                        errores.Add(elemento);
                    }
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            Entrar("AS_GetRecords", ProviderName, Count, Options, CommandText, Params, OwnerData);
            lock (proveedores)
            {
                Proveedor proveedor = Buscar(ProviderName);
                proveedor.Params = Params;
                object[] filas = (Count == -1 ? proveedor.Filas : proveedor.Filas.Take(Count)).ToArray<object>();
                RecsOut = filas.Length;
                return filas;
            }
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            Entrar("AS_DataRequest", ProviderName, Data);
            lock (proveedores)
            {
                Buscar(ProviderName);
            }
            return Data;
        }

        public object AS_GetProviderNames()
        {
            Entrar("AS_GetProviderNames");
            lock (proveedores)
            {
                return string.Join(",", proveedores.Keys);
            }
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            Entrar("AS_GetParams", ProviderName, OwnerData);
            lock (proveedores)
            {
                return Buscar(ProviderName).Params;
            }
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            Entrar("AS_RowRequest", ProviderName, Row, RequestType, OwnerData);
            lock (proveedores)
            {
                return Buscar(ProviderName).Filas.FirstOrDefault(fila => Equals(fila[0], Row));
            }
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Entrar("AS_Execute", ProviderName, CommandText, Params, OwnerData);
            lock (proveedores)
            {
                Proveedor proveedor = Buscar(ProviderName);
                if (CommandText != "DELETE")
                {
                    throw new FaultException("Comando desconocido: " + CommandText);
                }
                object clave = Params;
                Params = proveedor.Filas.RemoveAll(fila => Equals(fila[0], clave));
            }
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Imprimir("ProgramLogin", pDataIN);
            string user = (string)pDataIN[0];
            pDataOUT = new object[0];
            if (string.IsNullOrEmpty(user))
            {
                pStError = "Usuario requerido";
                return 1;
            }
            this.usuario = user;
            pDataOUT = new object[] { user };
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            Entrar("Generic", pDataIN);
            pDataOUT = pDataIN;
            return pDataIN.Length;
        }

        public DateTime BuscarFechaServidor()
        {
            Entrar("BuscarFechaServidor");
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            Entrar("ActualizarSalidas", pStCodProg);
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            Entrar("BuscarPathProgramaArreglo", pArrPrograma, pStParams, pStTipUsua, pStCodUsua);
            pDataOUT = pArrPrograma.Select(codigo => (object)(codigo + ".exe")).ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            Entrar("GenerarRMT", pDataIN);
            return pDataIN.Length;
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            Entrar("AsignaEmpresa", pDataIN);
            this.empresa = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            Entrar("EjecutarSQL", pDataIN);
            string sentencia = (string)pDataIN[0];
            pDataOUT = new object[0];
            if (string.IsNullOrEmpty(sentencia))
            {
                pStError = "Sentencia vacía";
                return 1;
            }
            pDataOUT = new object[] { sentencia };
            pStError = "";
            return 0;
        }
    }
}
