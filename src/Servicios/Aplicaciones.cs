using Microsoft.Win32;

namespace KitRendimiento.Servicios;

/// <summary>Un programa instalado, tal como figura en el registro.</summary>
public record AplicacionInstalada(string Id, string Nombre, string Version,
                                  string Editor, string Carpeta)
{
    /// <summary>Si lo instaló Windows Installer (MSI), su código de producto.</summary>
    public Guid? ProductoMsi { get; init; }

    /// <summary>El icono que registró el instalador.</summary>
    public string? IconoRegistrado { get; init; }
}

/// <summary>Los programas instalados, leídos del registro.</summary>
public static class Aplicaciones
{
    /// <summary>
    /// This path exists under both HKCU and HKLM; on 64-bit Windows the 32-bit programs sit under
    /// WOW6432Node.
    /// </summary>
    private const string Ruta = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";

    /// <summary>Los programas que aparecen en Aplicaciones y características. Se
    /// miran las tres ubicaciones del registro, porque las de 32 bits viven aparte.</summary>
    public static AplicacionInstalada[] Leer()
    {
        var lista = new List<AplicacionInstalada>();

        foreach (var (raiz, ruta) in new[]
        {
            (Registry.CurrentUser, Ruta),
            (Registry.LocalMachine, Ruta),
            (Registry.LocalMachine, @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"),
        })
        {
            // A hive that cannot be read is skipped, so the other hives are still listed.
            try
            {
                using var baseReg = raiz.OpenSubKey(ruta);
                // A missing key gives an empty list rather than an error.
                foreach (string claveId in baseReg?.GetSubKeyNames() ?? Array.Empty<string>())
                {
                    using RegistryKey? clave = baseReg!.OpenSubKey(claveId);
                    // Entries without a display name do not appear in Apps and features, so they
                    // are left out.
                    if (clave?.GetValue("DisplayName") is not string nombre ||
                        string.IsNullOrWhiteSpace(nombre)) continue;

                    // Los componentes del sistema no se muestran como programas.
                    if (clave.GetValue("SystemComponent") is 1) continue;

                    // Missing text values become "", but the registered icon may stay null.
                    lista.Add(new AplicacionInstalada(
                        claveId, nombre.Trim(),
                        clave.GetValue("DisplayVersion") as string ?? "",
                        clave.GetValue("Publisher") as string ?? "",
                        clave.GetValue("InstallLocation") as string ?? "")
                    {
                        // Solo cuenta como producto MSI si el nombre de la clave es un GUID válido.
                        ProductoMsi = clave.GetValue("WindowsInstaller") is 1
                                      && Guid.TryParseExact(claveId, "B", out Guid msi) ? msi : null,
                        IconoRegistrado = clave.GetValue("DisplayIcon") as string,
                    });
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException
                                                 or System.Security.SecurityException
                                                 or IOException) { }
        }

        // Un mismo programa puede figurar en más de una ubicación del registro.
        return lista.DistinctBy(p => (p.Nombre, p.Version))
                    .OrderBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase)
                    .ToArray();
    }
}
