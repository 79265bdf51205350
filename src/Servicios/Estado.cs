using System.IO;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

/// <summary>
/// Avisos de la portada: temperaturas, lo que encontró la lectura del equipo, reinicio pendiente,
/// memoria, procesador, espacio, Windows Update, el driver de sensores, el WiFi y los dispositivos
/// con error. Cada aviso lleva la acción que la ventana sabe resolver.
/// </summary>
public static class Estado
{
    /// <summary>¿Está instalado el driver PawnIO, que lee la temperatura y el consumo del procesador?</summary>
    public static bool PawnIOInstalado()
    {
        // The installer registers the driver as a kernel service, so its service key is enough.
        try
        {
            using var servicio = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Services\PawnIO");
            return servicio is not null;
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException) { return false; }
    }

    /// <summary>
    /// Avisos de temperatura con los mismos umbrales que colorean los azulejos: desde el primero
    /// es Atención (naranja) y desde el segundo, Error (rojo).
    /// </summary>
    public static IEnumerable<Aviso> Termicas(List<Lectura> lecturas)
    {
        var avisos = new List<Aviso>();
        // The same sensors as the tiles: the package or hottest core, else the hottest CPU sensor.
        var cpu = lecturas.Where(x => x.HwTipo == "Cpu" && x.Tipo == "Temperature" && x.Valor != null).ToList();
        var tCpu = cpu.FirstOrDefault(x => x.Nombre is "CPU Package" or "Core Max")?.Valor ?? cpu.Max(x => x.Valor);
        if (Calor("El procesador", tCpu, 80, 92, "sensores", "Ver sensores", "temp-cpu") is { } procesador)
            avisos.Add(procesador);

        // A dedicated card is preferred over an integrated Intel one, as on the tile.
        var gpuHw = lecturas.Where(x => x.HwTipo is "GpuNvidia" or "GpuAmd").Select(x => x.Hw).FirstOrDefault()
            ?? lecturas.Where(x => x.HwTipo == "GpuIntel").Select(x => x.Hw).FirstOrDefault();
        var gpu = lecturas.Where(x => x.Hw == gpuHw && x.Tipo == "Temperature" && x.Valor != null).ToList();
        var tGpu = gpu.FirstOrDefault(x => x.Nombre == "GPU Core")?.Valor ?? gpu.Max(x => x.Valor);
        if (gpuHw != null && Calor("La tarjeta de video", tGpu, 78, 87, "ventiladores", "Ver ventiladores", "temp-gpu") is { } video)
            avisos.Add(video);

        // One reading per drive, its first temperature sensor.
        foreach (var disco in lecturas.Where(x => x.HwTipo == "Storage" && x.Tipo == "Temperature" && x.Valor != null)
                     .GroupBy(x => x.Hw).Select(g => g.First()))
            if (Calor("El disco " + disco.Hw, disco.Valor, 55, 65, "sensores", "Ver sensores", "temp-disco:" + disco.Hw) is { } caliente)
                avisos.Add(caliente);
        return avisos;
    }

    /// <summary>
    /// The text names the threshold, not the live value, so the notice stays the same from one
    /// second to the next and the list isn't rebuilt on every reading.
    /// </summary>
    static Aviso? Calor(string pieza, float? temperatura, double tibio, double caliente, string accion, string boton, string clave)
        => temperatura is not { } t || t < tibio ? null
         : t >= caliente
            ? new Aviso("Error", $"{pieza} llegó a {caliente:0} °C o más: baja su velocidad para no dañarse. Cierra lo que no uses y revisa que entre y salga el aire.", accion, boton, clave)
            : new Aviso("Atención", $"{pieza} pasa de {tibio:0} °C. Revisa que las rejillas no estén tapadas y que los ventiladores giren.", accion, boton, clave);

    /// <summary>
    /// Avisos generales. Cada revisión lee Windows por su cuenta: si una falla, solo falta su
    /// aviso.
    /// </summary>
    public static List<Aviso> Revisar(List<Lectura> lecturas, bool esAdmin)
    {
        // What the hardware reading found (disk health, battery wear, single-channel RAM, old
        // video driver).
        var avisos = new List<Aviso>(EquipoInfo.Alertas);
        Func<Aviso?>[] revisiones =
        [
            () => Mantenimiento.MotivoReinicio() is { } motivo ? new Aviso("Atención", motivo, null, null, "reinicio") : null,
            () => Procesador(lecturas),
            MemoriaAlta,
            Espacio,
            WindowsUpdate,
            () => PawnIOInstalado() ? null : new Aviso("Info",
                "Falta el driver PawnIO: sin él no se leen la temperatura ni el consumo del procesador.",
                "pawnio", "Instalar driver", "pawnio"),
            // Revisar already runs off the interface thread, so waiting here blocks nothing.
            () => AudioVuelo.WifiAsync(esAdmin).GetAwaiter().GetResult(),
        ];
        foreach (var revisar in revisiones)
        {
            try { if (revisar() is { } aviso) avisos.Add(aviso); }
            catch (Exception) { }
        }
        return avisos;
    }

    static Aviso? Procesador(List<Lectura> lecturas)
    {
        var uso = lecturas.FirstOrDefault(x => x.HwTipo == "Cpu" && x.Tipo == "Load" && x.Nombre == "CPU Total")?.Valor;
        return uso is >= 90
            ? new Aviso("Atención", $"El procesador está al {uso:0} % de uso. Revisa qué programa lo ocupa.", "tareas", "Ver qué lo usa", "cpu-alta")
            : null;
    }

    static Aviso? MemoriaAlta()
    {
        var (porcentaje, total, _) = Memoria.Estado();
        // A failed reading gives zeros, which never reach the threshold.
        return total > 0 && porcentaje >= 90
            ? new Aviso("Atención", $"La memoria RAM está al {porcentaje:0} % de uso. Los programas pueden ponerse lentos.", "liberar-memoria", "Liberar memoria", "memoria-alta")
            : null;
    }

    static Aviso? Espacio()
    {
        var unidad = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
        if (!unidad.IsReady || NivelEspacio(unidad.AvailableFreeSpace, unidad.TotalSize) is not { } nivel) return null;
        var letra = unidad.Name.TrimEnd('\\');
        return new Aviso(nivel,
            $"Quedan {Formato.Bytes(unidad.AvailableFreeSpace)} libres en {letra}. Con poco espacio Windows no actualiza y todo se pone lento.",
            "limpieza", "Liberar espacio", "espacio:" + letra) { Unidad = letra };
    }

    /// <summary>Nivel del aviso de espacio: Error bajo el 5 % libre, Atención bajo el 10 %, si no null.</summary>
    public static string? NivelEspacio(long libre, long total)
        => total <= 0 ? null
         : libre * 100.0 / total < 5 ? "Error"
         : libre * 100.0 / total < 10 ? "Atención"
         : null;

    static Aviso? WindowsUpdate()
    {
        using var servicio = new ServiceController("wuauserv");
        return servicio.StartType == ServiceStartMode.Disabled
            ? new Aviso("Atención", "Windows Update está desactivado: el equipo no recibe parches de seguridad ni drivers.", "windows-update", "Abrir Windows Update", "windows-update")
            : null;
    }

    /// <summary>Un aviso por dispositivo con error en el Administrador de dispositivos.</summary>
    public static Aviso[] DispositivosConProblemas()
    {
        try
        {
            return DispositivosConError()
                .Select(d => new Aviso("Atención", $"{d.Nombre}: {d.Problema}.", "dispositivos", "Abrir dispositivos", "dispositivo:" + d.Id))
                .ToArray();
        }
        catch (Exception e) when (e is ManagementException or System.Runtime.InteropServices.COMException or UnauthorizedAccessException)
        {
            return [];
        }
    }

    /// <summary>
    /// Dispositivos presentes que Windows marca con un código de error. El 22 (desactivado por el
    /// usuario) no es una falla.
    /// </summary>
    internal static List<(string Id, string Nombre, string Problema)> DispositivosConError()
    {
        var lista = new List<(string, string, string)>();
        using var s = new ManagementObjectSearcher(
            "SELECT Name, PNPDeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity WHERE ConfigManagerErrorCode <> 0 AND ConfigManagerErrorCode <> 22");
        foreach (ManagementObject o in s.Get())
            using (o)
            {
                var codigo = Convert.ToInt32(o["ConfigManagerErrorCode"] ?? 0);
                var problema = codigo switch
                {
                    28 => "no tiene el driver instalado",
                    10 => "no pudo iniciar",
                    43 => "Windows lo detuvo porque informó un problema",
                    _ => $"Windows informa el código de error {codigo}",
                };
                lista.Add((o["PNPDeviceID"]?.ToString() ?? "", o["Name"]?.ToString() ?? "Dispositivo sin nombre", problema));
            }
        return lista;
    }
}
