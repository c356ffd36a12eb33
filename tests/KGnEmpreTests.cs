/*
 * Runs KGnEmpre against a real Servidor over net.tcp and checks what each member returns for the
 * seeded data. xUnit builds a new instance of this class for every test, so each test gets its own
 * server on a free port with a fresh in-memory database, and Dispose stops it afterwards. The
 * server refuses every operation but ProgramLogin on a connection that has not logged in, so most
 * tests start with Conectar. Reiniciar stops and restarts the same server to drop the client's
 * connection and reseed the data; the last test uses it to check how KGnEmpre behaves when its
 * channel falls.
 */
using System;
using System.Runtime.InteropServices;
using AppServer;
using KGnEmpreBD;
using Xunit;

namespace KGnEmpreBD.Tests
{
    /// <summary>
    /// Each test gets its own stand-in server on a free port, with a fresh database.
    /// </summary>
    public class KGnEmpreTests : IDisposable
    {
        /// <summary>
        /// Port 0 asks for a free port, so tests can run side by side; the real port is only known
        /// once Iniciar has run.
        /// </summary>
        private readonly Servidor servidor = new Servidor(0);

        public KGnEmpreTests()
        {
            this.servidor.Iniciar();
        }

        public void Dispose()
        {
            this.servidor.Detener();
        }

        /// <summary>
        /// Logs in with the seeded admin account and fails the test at once if that login does not
        /// return 0.
        /// </summary>
        private KGnEmpre Conectar()
        {
            KGnEmpre empre = new KGnEmpre();
            empre.Set_Appserver("127.0.0.1", this.servidor.Puerto.ToString());
            Assert.Equal(0, empre.ProgramLogin(new object[] { "admin", "admin123" }, out _, out _));
            return empre;
        }

        [Fact]
        public void ProgramLogin_AceptaClaveCorrectaYRechazaLaIncorrecta()
        {
            KGnEmpre empre = new KGnEmpre();
            empre.Set_Appserver("127.0.0.1", this.servidor.Puerto.ToString());
            // The wrong password matches no row in usuarios, so the server returns 1 with its own
            // message.
            Assert.Equal(1, empre.ProgramLogin(new object[] { "admin", "mala" }, out _, out string error));
            Assert.Equal("Usuario o clave incorrectos", error);
            Assert.Equal(0, empre.ProgramLogin(new object[] { "admin", "admin123" }, out object datos, out _));
            // On success the session's usuario and empresa come back as the login output, here
            // admin with the seeded EMP01.
            Assert.Equal(new object[] { "admin", "EMP01" }, datos);
        }

        [Fact]
        public void EjecutarSQL_ConsultaConParametroEfectoVistoYErrorDeSQL()
        {
            KGnEmpre empre = this.Conectar();
            Assert.Equal(0, empre.EjecutarSQL(new object[] { "SELECT nombre, fecha_retiro FROM empleados WHERE codigo = @p1", 2 }, out object filas, out _));
            // The NULL fecha_retiro arrives as null because the server turns each DBNull into null
            // when it reads a row.
            Assert.Equal(new object[] { new object[] { "Luis Perez", null } }, filas);
            Assert.Equal(0, empre.EjecutarSQL(new object[] { "UPDATE empleados SET salario = @p1 WHERE codigo = 1", 2600000 }, out object afectadas, out _));
            // An UPDATE yields no columns, so the server answers with the affected-row count
            // wrapped in a one-element array instead of rows.
            Assert.Equal(new object[] { 1 }, afectadas);
            empre.EjecutarSQL(new object[] { "SELECT salario FROM empleados WHERE codigo = 1" }, out filas, out _);
            // The salary was bound as an int but is read back as the double 2600000.0.
            Assert.Equal(new object[] { new object[] { 2600000.0 } }, filas);
            // The misspelled keyword makes SQLite throw; EjecutarSQL catches it, returns 1 and
            // passes SQLite's message on.
            Assert.Equal(1, empre.EjecutarSQL(new object[] { "SELEC nombre" }, out _, out string error));
            Assert.Contains("syntax error", error);
        }

        [Fact]
        public void AS_GetRecords_FilasDelProveedorYParametroEscalarEnvuelto()
        {
            KGnEmpre empre = this.Conectar();
            object parametros = DBNull.Value, dueno = null;
            // With a null CommandText the server selects every column of the table, and Count 2
            // stops it after two rows; cuantas is the number of rows returned.
            object filas = empre.AS_GetRecords("empleados", 2, out int cuantas, 0, null, ref parametros, ref dueno);
            Assert.Equal(2, cuantas);
            // SQLite hands the integer codigo back as a long, so 1L is needed for Equal to match.
            Assert.Equal(new object[] { 1L, "Ana Gomez", 2500000.0, null }, ((object[])filas)[0]);
            parametros = 3;
            // The scalar 3 in parametros must reach the server as an array to be bound as @p1,
            // which is what the test name says KGnEmpre does.
            filas = empre.AS_GetRecords("empleados", -1, out cuantas, 0, "SELECT nombre FROM empleados WHERE codigo = @p1", ref parametros, ref dueno);
            Assert.Equal(new object[] { new object[] { "Marta Ruiz" } }, filas);
            Assert.Equal("", parametros);
        }

        [Fact]
        public void AS_ApplyUpdates_InsertaFilasYDevuelveDBNullSinErrores()
        {
            KGnEmpre empre = this.Conectar();
            object dueno = null;
            // The server returns null when no insert failed; the test expects KGnEmpre to give
            // DBNull.Value in its place.
            object resultado = empre.AS_ApplyUpdates("empleados", new object[] { new object[] { 4, "Rosa Diaz", 2000000.0, null } }, 0, out int errores, ref dueno);
            Assert.Equal(DBNull.Value, resultado);
            Assert.Equal(0, errores);
            object parametros = 4;
            // Reading the new codigo 4 back shows the insert really happened.
            object filas = empre.AS_GetRecords("empleados", -1, out _, 0, "SELECT nombre FROM empleados WHERE codigo = @p1", ref parametros, ref dueno);
            Assert.Equal(new object[] { new object[] { "Rosa Diaz" } }, filas);
        }

        [Fact]
        public void AS_Execute_EjecutaYDevuelveLasFilasAfectadas()
        {
            KGnEmpre empre = this.Conectar();
            object parametros = 3, dueno = null;
            empre.AS_Execute("empleados", "DELETE FROM empleados WHERE codigo = @p1", ref parametros, ref dueno);
            // The server replaces the ref Params with the ExecuteNonQuery count, so one deleted
            // row gives 1.
            Assert.Equal(1, parametros);
            parametros = DBNull.Value;
            empre.AS_GetRecords("empleados", -1, out int cuantas, 0, "", ref parametros, ref dueno);
            // Only 2 of the 3 seeded empleados remain after the delete.
            Assert.Equal(2, cuantas);
        }

        [Fact]
        public void AS_GetProviderNames_AS_GetParams_Y_AS_RowRequest_DescribenLasTablas()
        {
            KGnEmpre empre = this.Conectar();
            object dueno = null;
            // Provider names are the table names in alphabetical order, joined with commas.
            Assert.Equal("empleados,programas,rmt,salidas,usuarios", empre.AS_GetProviderNames());
            Assert.Equal(new object[] { "codigo", "nombre", "salario", "fecha_retiro" }, empre.AS_GetParams("empleados", ref dueno));
            // AS_RowRequest looks the row up by its rowid, here 2.
            Assert.Equal(new object[] { 2L, "Luis Perez", 1800000.0, null }, empre.AS_RowRequest("empleados", 2, 0, ref dueno));
        }

        [Fact]
        public void AS_DataRequest_DevuelveLosDatosYEnviaDBNullComoCadenaVacia()
        {
            KGnEmpre empre = this.Conectar();
            Assert.Equal(new object[] { 7, "x" }, empre.AS_DataRequest("empleados", new object[] { 7, "x" }));
            // The server echoes whatever it receives, so { "" } shows that DBNull is sent as an
            // array holding one empty string.
            Assert.Equal(new object[] { "" }, empre.AS_DataRequest("empleados", DBNull.Value));
        }

        [Fact]
        public void BuscarFechaServidor_DevuelveLaHoraDelServidor()
        {
            KGnEmpre empre = this.Conectar();
            // The server runs on this machine, so its time must fall within a minute of the test's
            // own.
            Assert.InRange(empre.BuscarFechaServidor(), DateTime.Now.AddMinutes(-1), DateTime.Now.AddMinutes(1));
        }

        [Fact]
        public void AsignaEmpresa_ActualizarSalidas_Y_GenerarRMT_QuedanRegistrados()
        {
            KGnEmpre empre = this.Conectar();
            // Changes the session's empresa from EMP01 to EMP07; the writes that follow record the
            // new value.
            empre.AsignaEmpresa(new object[] { "EMP07" });
            empre.ActualizarSalidas("NMNOMINA");
            // GenerarRMT joins its input with "|" (so { "A", 5 } is stored as A|5) and returns how
            // many rmt rows this user has: 1, then 2.
            Assert.Equal(1, empre.GenerarRMT(new object[] { "A", 5 }));
            Assert.Equal(2, empre.GenerarRMT(new object[] { "B" }));
            empre.EjecutarSQL(new object[] { "SELECT usuario, empresa, programa FROM salidas UNION ALL SELECT usuario, empresa, datos FROM rmt" }, out object filas, out _);
            Assert.Equal(new object[] { new object[] { "admin", "EMP07", "NMNOMINA" }, new object[] { "admin", "EMP07", "A|5" }, new object[] { "admin", "EMP07", "B" } }, filas);
        }

        [Fact]
        public void Generic_EnviaDBNullComoCadenaVacia()
        {
            KGnEmpre empre = this.Conectar();
            Assert.Equal(0, empre.Generic(DBNull.Value, out object datos));
            // Generic puts the session's usuario and empresa in front of its input, and DBNull is
            // sent as a single empty string.
            Assert.Equal(new object[] { "admin", "EMP01", "" }, datos);
        }

        [Fact]
        public void BuscarPathProgramaArreglo_DevuelveLaRutaDeCadaPrograma()
        {
            KGnEmpre empre = this.Conectar();
            empre.BuscarPathProgramaArreglo(new object[] { "GNEMPRE", "NOEXISTE" }, "", "U", "admin", out object rutas);
            // A code with no row in programas gives an empty string rather than null.
            Assert.Equal(new object[] { @"C:\Kactus\General\Empresas.exe", "" }, rutas);
        }

        [Fact]
        public void Dispose_CierraElCanal()
        {
            KGnEmpre empre = this.Conectar();
            empre.Dispose();
            // After Dispose the call fails, and the COMException's message names the
            // ObjectDisposedException behind it.
            Assert.Contains("ObjectDisposedException", Assert.Throws<COMException>(() => empre.BuscarFechaServidor()).Message);
        }

        [Fact]
        public void FallaDelServidor_LlegaComoCOMExceptionConSuMensaje()
        {
            KGnEmpre empre = new KGnEmpre();
            empre.Set_Appserver("127.0.0.1", this.servidor.Puerto.ToString());
            // No ProgramLogin was made on this connection, so the server faults, and the fault's
            // message reaches the caller unchanged inside a COMException.
            COMException e = Assert.Throws<COMException>(() => empre.Generic(new object[0], out _));
            Assert.Equal("La sesion no ha iniciado: llame primero a ProgramLogin", e.Message);
        }

        [Fact]
        public void EntradaQueNoEsArreglo_FallaElCastAntesOdentroDelTry()
        {
            KGnEmpre empre = this.Conectar();
            // Passing a string where an array is expected gives InvalidCastException for Generic
            // and AS_DataRequest, but a COMException for ProgramLogin.
            Assert.Throws<InvalidCastException>(() => empre.Generic("texto", out _));
            Assert.Throws<InvalidCastException>(() => empre.AS_DataRequest("empleados", "texto"));
            Assert.Throws<COMException>(() => empre.ProgramLogin("texto", out _, out _));
        }

        [Fact]
        public void CanalCaido_LosMiembrosReintentadosEntranDeNuevoYLosDemasFallan()
        {
            KGnEmpre empre = this.Conectar();
            object parametros = DBNull.Value, dueno = null;
            // Each restart drops the connection and reseeds the data, so the 3 rows counted next
            // come from a fresh database, not from the earlier session.
            this.Reiniciar();
            empre.AS_GetRecords("empleados", -1, out int cuantas, 0, "", ref parametros, ref dueno);
            Assert.Equal(3, cuantas);
            this.Reiniciar();
            Assert.Equal(0, empre.EjecutarSQL(new object[] { "SELECT COUNT(*) FROM usuarios" }, out object filas, out _));
            Assert.Equal(new object[] { new object[] { 2L } }, filas);
            this.Reiniciar();
            parametros = 3;
            // AS_Execute is expected to fail after the restart, and the failure also leaves later
            // calls failing with a message telling the user to log in again.
            Assert.Throws<COMException>(() => empre.AS_Execute("empleados", "DELETE FROM empleados WHERE codigo = @p1", ref parametros, ref dueno));
            Assert.EndsWith("por favor ingrese nuevamente", Assert.Throws<COMException>(() => empre.BuscarFechaServidor()).Message);
            empre.Dispose();
        }

        /// <summary>
        /// Iniciar reuses Puerto, which the first Iniciar set to the port it took, so the client's
        /// address still reaches the server after the restart.
        /// </summary>
        private void Reiniciar()
        {
            this.servidor.Detener();
            this.servidor.Iniciar();
        }
    }
}
