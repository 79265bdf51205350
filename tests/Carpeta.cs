using System.Runtime.CompilerServices;
using KitRendimiento.Servicios;

namespace KitRendimiento.Tests;

/// <summary>Antes de que Config se use, la carpeta de datos pasa a una carpeta temporal propia
/// de esta ejecución (la misma variable apaga el envío de diagnóstico).</summary>
static class Carpeta
{
    [ModuleInitializer]
    internal static void Preparar()
        => Environment.SetEnvironmentVariable(Config.VariableCarpeta,
            Path.Combine(Path.GetTempPath(), "kit-pruebas-" + Guid.NewGuid().ToString("N")));
}
