using System.Security;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

/// <summary>
/// Los servicios que arrancan solos durante el arranque normal. Usa el
/// retraso estándar de Windows: el servicio sigue iniciándose; solo no
/// intenta entrar justo durante la ráfaga inicial de discos y red.
///
/// Solo compite con el juego lo que arranca solo y consume discos o red.
/// <br/>
/// Windows clasifica como automáticas muchas piezas discretas de fabricante
/// que no compiten con un juego. Retrasarlas no mueve la FPS, pero sí puede
/// afectar al software que mantiene el teclado, la pantalla y la
/// refrigeración funcionando de verdad.
///
/// Se filtran nombres y rutas sospechosos para no tocar nunca servicios de
/// seguridad, audio, red, entrada, energía ni gestión térmica.
/// </summary>
public static class ServiciosInicio
{
    /// <summary>
    /// Matched as substrings against name, display name and path together, ignoring case. A short
    /// entry such as "fan" or "input" also excludes any service whose text merely contains it.
    /// </summary>
    private static readonly string[] Excluir =
    {
        "defender", "antivirus", "antimalware", "security", "avast", "avg", "kaspersky", "eset",
        "ekrn", "mcafee", "norton", "symantec", "bitdefender", "sophos", "malwarebytes", "mbam",
        "trend micro", "panda", "webroot", "crowdstrike", "csagent", "sentinel", "cylance",
        "carbon black", "cb defense", "f-secure", "avira", "comodo", "zonealarm", "firewall",
        "audio", "sound", "realtek", "nahimic", "dolby", "waves", "conexant", "bluetooth",
        "synaptics", "elan", "touchpad", "precision", "wacom", "fingerprint", "biometric",
        "keyboard", "mouse", "input", "controller", "vpn", "wireguard", "tailscale",
        "zerotier", "teamviewer", "anydesk", "rustdesk", "parsec", "thermal", "esif",
        "dptf", "fan", "power", "battery", "nitro", "predator", "armoury", "lenovo",
        "dell", "omen", "clicktorun", "officesvc",
    };

    private const string Raiz = @"SYSTEM\CurrentControlSet\Services";

    /// <summary>Servicios de terceros (Start=2, automático) que aún no tienen el retraso puesto.</summary>
    public static List<(string Nombre, string Etiqueta)> Candidatos()
    {
        var salida = new List<(string Nombre, string Etiqueta)>();
        try
        {
            using var sys = Registry.LocalMachine.OpenSubKey(Raiz);
            if (sys is null) return salida;
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
            foreach (var nombre in sys.GetSubKeyNames())
                try
                {
                    using var sub = sys.OpenSubKey(nombre);
                    // Start 2 is automatic; manual, disabled and boot or system drivers are left
                    // out.
                    if (sub?.GetValue("Start") is not int start || start != 2) continue;
                    // Bits 0x30 are the own-process and shared-process service types, so kernel
                    // and file-system drivers are skipped.
                    if (sub.GetValue("Type") is not int type || (type & 0x30) == 0) continue;
                    if (sub.GetValue("DelayedAutostart") is int retrasado && retrasado == 1) continue;
                    var ruta = Environment.ExpandEnvironmentVariables(sub.GetValue("ImagePath") as string ?? "")
                        .Trim('"', ' ');
                    // Anything under the Windows folder, or written with the \SystemRoot or bare
                    // system32 forms, counts as part of Windows and is never offered.
                    if (ruta.Length == 0 || ruta.Contains(windows, StringComparison.OrdinalIgnoreCase)
                        || ruta.StartsWith(@"\SystemRoot", StringComparison.OrdinalIgnoreCase)
                        || ruta.StartsWith("system32", StringComparison.OrdinalIgnoreCase)) continue;
                    var etiqueta = sub.GetValue("DisplayName") as string ?? nombre;
                    // A DisplayName starting with '@' is a resource reference, so the key name is
                    // shown instead of raw text.
                    if (etiqueta.StartsWith('@')) etiqueta = nombre;     // referencia sin resolver
                    var texto = $"{nombre} {etiqueta} {ruta}";
                    if (Excluir.Any(x => texto.Contains(x, StringComparison.OrdinalIgnoreCase))) continue;
                    salida.Add((nombre, etiqueta));
                }
                catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException) { }
        }
        catch (Exception ex) when (ex is SecurityException or UnauthorizedAccessException) { }
        return salida.OrderBy(x => x.Etiqueta, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>
    /// Format is "name=value|name=value". Since only candidates are listed, the value is 0, or -1
    /// when DelayedAutostart did not exist.
    /// </summary>
    public static string Respaldar()
        => string.Join("|", Candidatos().Select(c =>
        {
            using var k = Registry.LocalMachine.OpenSubKey(Raiz + "\\" + c.Nombre);
            return $"{c.Nombre}={k?.GetValue("DelayedAutostart") as int? ?? -1}";
        }));

    /// <summary>
    /// Only services named in the backup are touched, so anything not backed up keeps its setting.
    /// </summary>
    public static void Retrasar(string respaldo)
    {
        foreach (var nombre in Leer(respaldo).Keys)
            using (var k = Registry.LocalMachine.OpenSubKey(Raiz + "\\" + nombre, true))
                k?.SetValue("DelayedAutostart", 1, RegistryValueKind.DWord);
    }

    public static void Volver(string respaldo)
    {
        foreach (var (nombre, valor) in Leer(respaldo))
            using (var k = Registry.LocalMachine.OpenSubKey(Raiz + "\\" + nombre, true))
            {
                if (k is null) continue;
                // -1 means the value was absent, so it is deleted rather than written as a number.
                if (valor < 0) k.DeleteValue("DelayedAutostart", false);
                else k.SetValue("DelayedAutostart", valor, RegistryValueKind.DWord);
            }
    }

    /// <summary>
    /// Entries that are malformed, non-numeric or contain '\' are dropped, so a backup can only
    /// name direct children of Services.
    /// </summary>
    private static Dictionary<string, int> Leer(string respaldo)
        => (respaldo ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Split('=', StringSplitOptions.None))
            .Where(x => x.Length == 2 && int.TryParse(x[1], out _) && !x[0].Contains('\\'))
            .ToDictionary(x => x[0], x => int.Parse(x[1]), StringComparer.OrdinalIgnoreCase);
}
