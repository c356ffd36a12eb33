// Stand-in for the application server: one session's side of the IKGnEmpreWCF contract, with its
// results computed from the caller's input and the stand-in's SQLite database.
using System;
using System.Collections.Generic;
using System.Linq;
using KGnEmpreBD.ServiceReference;
using Microsoft.Data.Sqlite;

namespace AppServer
{
    public class ServicioKGnEmpre : IKGnEmpreWCF
    {
        private readonly SqliteConnection db;
        private object usuario;
        private object empresa;

        public ServicioKGnEmpre(SqliteConnection db)
        {
            this.db = db;
        }

        public bool Autenticado
        {
            get { return this.usuario != null; }
        }

        /// <summary>
        /// A command with valores bound as @p1, @p2…; a null value is bound as NULL.
        /// </summary>
        private SqliteCommand Comando(string sql, IEnumerable<object> valores)
        {
            SqliteCommand cmd = this.db.CreateCommand();
            cmd.CommandText = sql;
            int i = 1;
            foreach (object valor in valores ?? new object[0])
            {
                cmd.Parameters.AddWithValue("@p" + i++, valor ?? DBNull.Value);
            }
            return cmd;
        }

        /// <summary>
        /// At most max rows (every row when max &lt; 0), each an object[]; NULL becomes null.
        /// </summary>
        private static object[] Filas(SqliteDataReader lector, int max)
        {
            List<object> filas = new List<object>();
            while ((max < 0 || filas.Count < max) && lector.Read())
            {
                object[] fila = new object[lector.FieldCount];
                lector.GetValues(fila);
                filas.Add(Array.ConvertAll(fila, v => v is DBNull ? null : v));
            }
            return filas.ToArray();
        }

        private object[] Consultar(string sql, IEnumerable<object> valores, int max)
        {
            using (SqliteCommand cmd = this.Comando(sql, valores))
            using (SqliteDataReader lector = cmd.ExecuteReader())
            {
                return Filas(lector, max);
            }
        }

        private object[] Columna(string sql, params object[] valores)
        {
            return this.Consultar(sql, valores, -1).Select(f => ((object[])f)[0]).ToArray();
        }

        private int Ejecutar(string sql, IEnumerable<object> valores)
        {
            using (SqliteCommand cmd = this.Comando(sql, valores))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        private static string Tabla(string nombre)
        {
            return "\"" + nombre.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// MaxErrors and OwnerData are ignored, and each row is run as an INSERT. An IAppServer
        /// provider applies the delta's inserts, updates and deletes, and stops once the errors
        /// pass MaxErrors (-1 means no limit).
        /// </summary>
        public object AS_ApplyUpdates(string ProviderName, object Delta, int MaxErrors, out int ErrorCount, ref object OwnerData)
        {
            List<object> errores = new List<object>();
            foreach (object[] fila in (object[])Delta)
            {
                string marcas = string.Join(", ", Enumerable.Range(1, fila.Length).Select(i => "@p" + i));
                try
                {
                    this.Ejecutar("INSERT INTO " + Tabla(ProviderName) + " VALUES (" + marcas + ")", fila);
                }
                catch (SqliteException e)
                {
                    errores.Add(e.Message);
                }
            }
            ErrorCount = errores.Count;
            return errores.Count == 0 ? null : errores.ToArray();
        }

        public object AS_GetRecords(string ProviderName, int Count, out int RecsOut, int Options, string CommandText, ref object[] Params, ref object OwnerData)
        {
            string sql = string.IsNullOrEmpty(CommandText) ? "SELECT * FROM " + Tabla(ProviderName) : CommandText;
            object[] filas = this.Consultar(sql, Params, Count);
            RecsOut = filas.Length;
            return filas;
        }

        public object AS_DataRequest(string ProviderName, object[] Data)
        {
            return Data;
        }

        public object AS_GetProviderNames()
        {
            return string.Join(",", this.Columna("SELECT name FROM sqlite_master WHERE type = 'table' ORDER BY name"));
        }

        public object AS_GetParams(string ProviderName, ref object OwnerData)
        {
            return this.Columna("SELECT name FROM pragma_table_info(@p1)", ProviderName);
        }

        public object AS_RowRequest(string ProviderName, object Row, int RequestType, ref object OwnerData)
        {
            return this.Consultar("SELECT * FROM " + Tabla(ProviderName) + " WHERE rowid = @p1", new[] { Row }, 1).FirstOrDefault();
        }

        public void AS_Execute(string ProviderName, string CommandText, ref object Params, ref object OwnerData)
        {
            Params = this.Ejecutar(CommandText, Params as object[] ?? new[] { Params });
        }

        public int ProgramLogin(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pDataOUT = (object[])this.Consultar("SELECT usuario, empresa FROM usuarios WHERE usuario = @p1 AND clave = @p2", pDataIN, 1).FirstOrDefault();
            if (pDataOUT == null)
            {
                pStError = "Usuario o clave incorrectos";
                return 1;
            }
            this.usuario = pDataOUT[0];
            this.empresa = pDataOUT[1];
            pStError = "";
            return 0;
        }

        public int Generic(object[] pDataIN, out object[] pDataOUT)
        {
            pDataOUT = new object[] { this.usuario, this.empresa }.Concat(pDataIN).ToArray();
            return 0;
        }

        public DateTime BuscarFechaServidor()
        {
            return DateTime.Now;
        }

        public void ActualizarSalidas(string pStCodProg)
        {
            this.Ejecutar("INSERT INTO salidas (usuario, empresa, programa, fecha) VALUES (@p1, @p2, @p3, @p4)", new object[] { this.usuario, this.empresa, pStCodProg, DateTime.Now });
        }

        public void BuscarPathProgramaArreglo(object[] pArrPrograma, string pStParams, string pStTipUsua, string pStCodUsua, out object[] pDataOUT)
        {
            pDataOUT = pArrPrograma.Select(codigo => this.Columna("SELECT ruta FROM programas WHERE codigo = @p1", codigo).FirstOrDefault() ?? "").ToArray();
        }

        public int GenerarRMT(object[] pDataIN)
        {
            this.Ejecutar("INSERT INTO rmt (usuario, empresa, datos) VALUES (@p1, @p2, @p3)", new object[] { this.usuario, this.empresa, string.Join("|", pDataIN) });
            return Convert.ToInt32(this.Columna("SELECT COUNT(*) FROM rmt WHERE usuario = @p1", this.usuario)[0]);
        }

        public void AsignaEmpresa(object[] pDataIN)
        {
            this.empresa = pDataIN[0];
        }

        public int EjecutarSQL(object[] pDataIN, out object[] pDataOUT, out string pStError)
        {
            pStError = "";
            try
            {
                using (SqliteCommand cmd = this.Comando((string)pDataIN[0], pDataIN.Skip(1)))
                using (SqliteDataReader lector = cmd.ExecuteReader())
                {
                    pDataOUT = lector.FieldCount == 0 ? new object[] { lector.RecordsAffected } : Filas(lector, -1);
                }
                return 0;
            }
            catch (SqliteException e)
            {
                pDataOUT = null;
                pStError = e.Message;
                return 1;
            }
        }
    }
}
