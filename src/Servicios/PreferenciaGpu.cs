using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

/// <summary>
/// La tarjeta de video que Windows da a cada juego: la misma preferencia que Configuración →
/// Pantalla → Gráficos guarda por ejecutable en el registro del usuario.
/// </summary>
public static class PreferenciaGpu
{
    public enum Modo { Rendimiento, Ahorro }

    private const string Clave = @"Software\Microsoft\DirectX\UserGpuPreferences";

    // Instaladores, desinstaladores y ayudantes que viven junto al juego y nunca son el juego.
    private static readonly Regex Ayudante = new("unins|setup|redist|prereq|crash|helper|updater", RegexOptions.IgnoreCase);

    /// <summary>
    /// El ejecutable del juego: el que ya se conoce o, en su carpeta (hasta cuatro niveles), el que
    /// lleva uno de sus nombres de proceso. Sin nombres, el ejecutable real de Unreal
    /// (…-Shipping.exe) o, si no, el más cercano a la carpeta y más grande que no sea un ayudante.
    /// </summary>
    public static string? Ejecutable(Juego juego)
    {
        if (juego.Ejecutable is { } conocido && File.Exists(conocido)) return conocido;
        if (juego.Carpeta is not { } carpeta || !Directory.Exists(carpeta)) return null;
        string[] ejecutables;
        try
        {
            ejecutables = Directory.GetFiles(carpeta, "*.exe", new EnumerationOptions
            {
                RecurseSubdirectories = true, MaxRecursionDepth = 4,
                IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive
            });
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
        if (juego.Procesos.Length > 0)
            return ejecutables.FirstOrDefault(e => juego.Procesos.Contains(Path.GetFileNameWithoutExtension(e), StringComparer.OrdinalIgnoreCase));
        return ejecutables
            .Where(e => !Ayudante.IsMatch(Path.GetFileName(e)))
            .OrderByDescending(e => Path.GetFileNameWithoutExtension(e).EndsWith("-Shipping", StringComparison.OrdinalIgnoreCase))
            .ThenBy(e => Path.GetRelativePath(carpeta, e).Count(c => c == Path.DirectorySeparatorChar))
            .ThenByDescending(e => new FileInfo(e).Length)
            .FirstOrDefault();
    }

    /// <summary>El valor guardado para ese ejecutable; null si no tiene.</summary>
    public static string? Leer(string ejecutable)
    {
        using RegistryKey? clave = Registry.CurrentUser.OpenSubKey(Clave);
        return clave?.GetValue(ejecutable) as string;
    }

    /// <summary>Fija la tarjeta del ejecutable y conserva las demás opciones que el valor ya tenga.</summary>
    public static void Fijar(string ejecutable, Modo modo)
    {
        using RegistryKey clave = Registry.CurrentUser.CreateSubKey(Clave, true);
        string resto = Regex.Replace(clave.GetValue(ejecutable) as string ?? "", @"GpuPreference=\d+;?", "");
        // 2 = alto rendimiento, 1 = ahorro de energía.
        clave.SetValue(ejecutable, resto + $"GpuPreference={(modo == Modo.Rendimiento ? 2 : 1)};", RegistryValueKind.String);
    }

    /// <summary>Deja el valor como estaba; null lo borra.</summary>
    public static void Devolver(string ejecutable, string? anterior)
    {
        using RegistryKey clave = Registry.CurrentUser.CreateSubKey(Clave, true);
        if (anterior is null) clave.DeleteValue(ejecutable, false);
        else clave.SetValue(ejecutable, anterior, RegistryValueKind.String);
    }
}
