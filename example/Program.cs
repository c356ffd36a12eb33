// Example: what a desktop data client does with KGnEmpre, against the application server (here
// the stand-in in stubs/AppServer). Run: dotnet run --project example -- HOST PORT USER PASSWORD
using System;
using KGnEmpreBD;

KGnEmpre empre = new KGnEmpre();
empre.Set_Appserver(args[0], args[1]);
if (empre.ProgramLogin(new object[] { args[2], args[3] }, out object sesion, out string error) != 0)
{
    Console.WriteLine("ProgramLogin: " + error);
    return 1;
}
Mostrar("ProgramLogin (usuario, empresa)", sesion);
Mostrar("BuscarFechaServidor", empre.BuscarFechaServidor());
Mostrar("AS_GetProviderNames", empre.AS_GetProviderNames());
object parametros = DBNull.Value, dueno = null;
Mostrar("AS_GetRecords de empleados", empre.AS_GetRecords("empleados", -1, out _, 0, "", ref parametros, ref dueno));
empre.EjecutarSQL(new object[] { "SELECT nombre, salario FROM empleados WHERE salario > @p1", 2000000 }, out object filas, out error);
Mostrar("EjecutarSQL con salario > 2000000", filas ?? error);
empre.Dispose();
return 0;

// Prints an array item by item, and each row as its values separated by " | ".
static void Mostrar(string titulo, object valor)
{
    Console.WriteLine(titulo + ":");
    foreach (object item in valor as object[] ?? new[] { valor })
    {
        Console.WriteLine("  " + (item is object[] fila ? string.Join(" | ", fila) : item));
    }
}
