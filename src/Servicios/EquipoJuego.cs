using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace KitRendimiento.Servicios;

/// <summary>
/// Lo que este equipo puede dar en un juego: la RAM y sus módulos, los hilos, las tarjetas de video
/// integrada y dedicada, la batería y la pantalla. De ahí salen su nivel (0 básico a 3 muy alto) y
/// el punto de partida gráfico de cada juego.
/// </summary>
public sealed class EquipoJuego
{
    private static readonly string[] Niveles = ["Básico", "Medio", "Alto", "Muy alto"];

    /// <summary>Juegos del catálogo donde cuentan más los FPS que el detalle de la imagen.</summary>
    private static readonly HashSet<string> Competitivos =
        ["lol", "valorant", "cs2", "fortnite", "rocketleague", "dota2", "cod", "apex", "overwatch", "r6", "pubg"];

    public double RamGb { get; init; }
    public int Modulos { get; init; }
    public int Hilos { get; init; }
    /// <summary>Tiene batería: es un portátil.</summary>
    public bool Notebook { get; init; }
    /// <summary>Funcionaba con la batería al leerlo.</summary>
    public bool EnBateria { get; init; }
    /// <summary>Nombre de la tarjeta integrada; null si no hay.</summary>
    public string? Integrada { get; init; }
    /// <summary>Nombre de la tarjeta dedicada; null si no hay.</summary>
    public string? Dedicada { get; init; }
    /// <summary>Todas las tarjetas de video físicas.</summary>
    public List<string> Adaptadores { get; init; } = [];
    /// <summary>Modo de la pantalla principal; null si no se pudo leer.</summary>
    public ModoPantalla? Pantalla { get; init; }

    public bool GpuDedicada => Dedicada is not null;
    public string Gpu => Dedicada ?? Integrada ?? "";

    /// <summary>
    /// Con gráficos integrados el tope es 1 (medio). Con una dedicada, la RAM y los hilos deciden:
    /// 16 GB y 12 hilos dan 3, 12 GB y 8 hilos dan 2, menos da 1.
    /// </summary>
    public int Nivel => !GpuDedicada
        ? (RamGb >= 8 && Hilos >= 4 ? 1 : 0)
        : RamGb >= 16 && Hilos >= 12 ? 3 : RamGb >= 12 && Hilos >= 8 ? 2 : 1;

    public string NombreNivel => Niveles[Nivel];

    public string Resumen =>
        $"{RamGb:0} GB de RAM en {Modulos} {(Modulos == 1 ? "módulo" : "módulos")} · {Hilos} hilos · " +
        (Gpu.Length == 0 ? "tarjeta de video no detectada" : Gpu + (GpuDedicada ? " (dedicada)" : " (integrada)")) +
        (Notebook ? " · portátil" : "") +
        (Pantalla is { } p ? $" · pantalla a {p.Hz} Hz" : "");

    /// <summary>
    /// Punto de partida gráfico: la calidad es el nivel del equipo, un punto menos en los juegos
    /// competitivos y con el perfil de stream (el codificador también necesita la tarjeta). Las
    /// texturas suben un punto con tarjeta dedicada y 16 GB. El límite de FPS son los Hz de la
    /// pantalla (60 si no se conocen), y 60 como mucho con el perfil de stream o, fuera de los
    /// competitivos, en un equipo de nivel 0 o 1.
    /// </summary>
    public PlanGrafico PlanPara(Juego? juego, string? perfil)
    {
        bool competitivo = juego is not null && Competitivos.Contains(juego.Id);
        bool stream = perfil == "stream";
        int hz = Math.Max(Pantalla?.Hz ?? 60, 60);
        int calidad = Math.Max(0, Nivel - (competitivo || stream ? 1 : 0));
        int texturas = Math.Min(3, Nivel + (GpuDedicada && RamGb >= 16 ? 1 : 0));
        int resolucion = Nivel switch { 0 => 75, 1 => 85, _ => 100 };
        int fps = stream || (!competitivo && Nivel <= 1) ? Math.Min(hz, 60) : hz;
        return new PlanGrafico(calidad, texturas, resolucion, fps);
    }

    /// <summary>Lee este equipo por WMI. Solo Windows.</summary>
    public static EquipoJuego Leer()
    {
        long bytes = 0;
        int modulos = 0;
        using (var s = new ManagementObjectSearcher("SELECT Capacity FROM Win32_PhysicalMemory"))
            foreach (ManagementObject o in s.Get())
            {
                bytes += Convert.ToInt64(o["Capacity"] ?? 0L);
                modulos++;
            }

        List<string> adaptadores = [];
        string? integrada = null, dedicada = null;
        using (var s = new ManagementObjectSearcher("SELECT Name, PNPDeviceID FROM Win32_VideoController"))
            foreach (ManagementObject o in s.Get())
            {
                // Solo tarjetas del bus PCI: quedan fuera los adaptadores virtuales (escritorio
                // remoto, pantallas inalámbricas, el adaptador básico de Microsoft).
                if (o["PNPDeviceID"]?.ToString()?.StartsWith(@"PCI\", StringComparison.OrdinalIgnoreCase) != true) continue;
                string nombre = o["Name"]?.ToString()?.Trim() ?? "";
                if (nombre.Length == 0) continue;
                adaptadores.Add(nombre);
                if (EsIntegrada(nombre)) integrada ??= nombre;
                else dedicada ??= nombre;
            }

        bool bateria;
        using (var s = new ManagementObjectSearcher("SELECT BatteryStatus FROM Win32_Battery"))
            bateria = s.Get().Count > 0;

        return new EquipoJuego
        {
            RamGb = bytes / 1_073_741_824.0,
            Modulos = modulos,
            Hilos = Environment.ProcessorCount,
            Notebook = bateria,
            EnBateria = EnBateriaAhora(),
            Integrada = integrada,
            Dedicada = dedicada,
            Adaptadores = adaptadores,
            Pantalla = Pantallas.Principal()
        };
    }

    /// <summary>El equipo funciona ahora con la batería (sin cargador).</summary>
    public static bool EnBateriaAhora() => GetSystemPowerStatus(out EstadoEnergia e) && e.ACLineStatus == 0;

    /// <summary>
    /// Las integradas se anuncian como «Graphics» (Intel UHD/Iris Xe Graphics, AMD Radeon(TM)
    /// Graphics, Radeon 780M Graphics) o son Adreno; las Arc dedicadas llevan su modelo (A770, B580).
    /// </summary>
    private static bool EsIntegrada(string nombre) =>
        !nombre.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase)
        && (nombre.Contains("Adreno", StringComparison.OrdinalIgnoreCase)
            || nombre.Contains("Graphics", StringComparison.OrdinalIgnoreCase)
               && !Regex.IsMatch(nombre, @"\bArc\b.*\b[AB]\d{3}\b", RegexOptions.IgnoreCase));

    [StructLayout(LayoutKind.Sequential)]
    private struct EstadoEnergia
    {
        public byte ACLineStatus;
        public byte BatteryFlag;
        public byte BatteryLifePercent;
        public byte SystemStatusFlag;
        public int BatteryLifeTime;
        public int BatteryFullLifeTime;
    }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out EstadoEnergia estado);
}
