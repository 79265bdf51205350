using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

/// <summary>
/// Programas del perfil detectado. Solo se lee lo que ya es accesible sin elevar: el inventario de
/// aplicaciones instaladas, los paquetes de usuario de AppModel y las entradas de App Paths.
/// Si nada de eso confirma un programa, se muestra como no encontrado; nunca se inventa.
/// </summary>
public static class ProgramasPerfil
{
    /// <summary>Catálogo de programas: patrón del inventario, procesos que se cuentan y consejo.</summary>
    private static readonly Definicion[] Catalogo =
    [
        new("Teams", "^(Microsoft )?Teams(?: \\((?:personal|trabajo o escuela|work or school)\\))?$", ["ms-teams", "Teams"], "Prueba micrófono y salida en Periféricos antes de una reunión."),
        new("Word", @"^Microsoft Word\b", ["WINWORD"], "Con documentos grandes, reduce las pestañas abiertas si falta memoria."),
        new("Excel", @"^Microsoft Excel\b", ["EXCEL"], "Cierra libros pesados que no estés usando antes de recalcular."),
        new("Chrome", @"^Google Chrome\b", ["chrome"], "Usa el ahorro de memoria de Chrome si mantienes muchas pestañas abiertas."),
        new("OBS Studio", @"^OBS Studio\b", ["obs64", "obs32"], "En OBS revisa por separado los fotogramas perdidos por red y por codificación.")
    ];

    public static ProgramaPerfil[] Leer(string perfil)
    {
        // Unknown profiles yield an empty list, so the caller gets no rows rather than an error.
        var deseados = perfil switch
        {
            "teletrabajo" => new[] { "Teams", "Word", "Chrome" },
            "oficina" => new[] { "Word", "Excel", "Chrome", "Teams" },
            "stream" or "creador" or "gamer" => new[] { "OBS Studio", "Chrome" },
            "basico" => new[] { "Chrome", "Teams", "Word" },
            _ => Array.Empty<string>()
        };
        if (deseados.Length == 0) return [];

        // Una sola lectura del inventario para todos los programas.
        var instalados = Aplicaciones.Leer();
        var lecturas = new List<(string Nombre, long Memoria)>();
        // Every Process from this snapshot holds a handle, so the finally block disposes all of
        // them, including those skipped or failing.
        var procesos = Process.GetProcesses();
        try
        {
            foreach (var proceso in procesos)
            {
                try
                {
                    var nombre = proceso.ProcessName;
                    // Process names come without ".exe" and matching ignores case, so "chrome" and
                    // "Chrome" count alike.
                    if (Catalogo.Any(d => d.Procesos.Contains(nombre, StringComparer.OrdinalIgnoreCase)))
                        lecturas.Add((nombre, proceso.WorkingSet64));
                }
                // Proceso que terminó durante la enumeración, o sin acceso a su nombre. Se omite.
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }

            // Teams nuevo se identifica por su paquete MSIX, registrado por usuario.
            using var paquetes = Registry.CurrentUser.OpenSubKey(
                @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
            // Without the per-user package key the result is false, not null; the "== true"
            // collapses a null key to not found.
            var teamsMsix = paquetes?.GetSubKeyNames().Any(p => p.StartsWith("MSTeams_", StringComparison.OrdinalIgnoreCase)) == true;

            // Output follows the order of the profile list, not the catalogue order.
            return deseados.Select(nombre =>
            {
                // Single throws if a profile lists a name missing from the catalogue or duplicated
                // in it, so both lists must stay in step.
                var definicion = Catalogo.Single(d => d.Nombre == nombre);
                // Memory is the sum of working sets of every matching process, so a multi-process
                // browser reports its total, and zero when none runs.
                var procesosDelPrograma = lecturas.Where(x => definicion.Procesos.Contains(x.Nombre, StringComparer.OrdinalIgnoreCase)).ToArray();
                // Identificado como paquete MSIX de usuario (el nuevo Teams), presente en el
                // inventario de aplicaciones o registrado en App Paths.
                var instalado = (definicion.Nombre == "Teams" && teamsMsix)
                    || instalados.Any(a => Regex.IsMatch(a.Nombre, definicion.Patron, RegexOptions.IgnoreCase))
                    || definicion.Procesos.Any(RegistradoEnAppPaths);
                // The criterion key tells the caller which section a program relates to; anything
                // but Teams and OBS falls back to "herramientas".
                var criterio = definicion.Nombre switch { "Teams" => "perifericos", "OBS Studio" => "red", _ => "herramientas" };
                return new ProgramaPerfil(
                    definicion.Nombre,
                    instalado,
                    procesosDelPrograma.Length,
                    procesosDelPrograma.Sum(p => p.Memoria),
                    definicion.Consejo,
                    criterio);
            }).ToArray();
        }
        finally
        {
            foreach (var proceso in procesos) proceso.Dispose();
        }
    }

    public static (bool Teams, bool Obs) AplicacionesSensibles() => (EnEjecucion("Teams", "ms-teams"), EnEjecucion("obs64", "obs32"));

    private static bool EnEjecucion(params string[] nombres)
    {
        foreach (var nombre in nombres)
        {
            var procesos = Process.GetProcessesByName(nombre);
            // Handles are released before the count is checked; only the array length is used
            // afterwards.
            foreach (var proceso in procesos) proceso.Dispose();
            if (procesos.Length > 0) return true;
        }
        return false;
    }

    private static bool RegistradoEnAppPaths(string proceso)
    {
        foreach (var raiz in new RegistryKey?[] { Registry.CurrentUser, Registry.LocalMachine })
        {
            using var clave = raiz?.OpenSubKey($@"Software\Microsoft\Windows\CurrentVersion\App Paths\{proceso}.exe");
            // App Paths default values are often quoted, so quotes are trimmed before checking
            // that the file exists.
            if (clave?.GetValue(null) is string ruta && File.Exists(ruta.Trim('"'))) return true;
        }
        return false;
    }

    private sealed record Definicion(string Nombre, string Patron, string[] Procesos, string Consejo);
}
