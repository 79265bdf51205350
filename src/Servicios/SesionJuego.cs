using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

/// <summary>
/// Prepara la máquina para jugar y la devuelve a la normalidad al terminar: frena los procesos ajenos, reparte el juego entre los hilos de rendimiento, pausa Windows Update y cierra y reabre los programas que se elijan.
///
/// <para>Lo que el juego gana son los procesos ajenos frenados a <see cref="System.Diagnostics.ProcessPriorityClass.BelowNormal"/> y en modo eficiencia para que no empujen la frecuencia. La vuelta atrás cuida dos casos:</para>
/// <list type="bullet">
///   <item><description>Un servicio registrado en el estado solo se vuelve a arrancar si sigue parado.</description></item>
///   <item><description>Se comprueba la hora de inicio: Windows reparte los ID de proceso y el ajuste guardado tiene que volver al mismo proceso, no a otro que haya heredado el número.</description></item>
/// </list>
/// </summary>
public sealed class SesionJuego
{
    // Nunca tocados: el núcleo, los servicios que el juego necesita, la GPU y el audio. Enfriar cualquiera de esos es pelearse con el propio juego.
    private static readonly string[] PrefijosIntocables = ["nv", "amd", "radeon", "igfx", "intel", "audio", "realtek"];

    private static readonly HashSet<string> Intocables = new(StringComparer.OrdinalIgnoreCase)
    {
        "Idle", "System", "Registry", "smss", "csrss", "wininit", "winlogon", "services", "lsass", "svchost",
        "dwm", "audiodg", "explorer", "sihost", "ctfmon", "fontdrvhost", "ShellExperienceHost",
        "StartMenuExperienceHost", "SearchHost", "TextInputHost", "RuntimeBroker", "conhost",
        "MsMpEng", "NisSrv", "SecurityHealthService", "Memory Compression",
        // El programa en sí mismo (su ejecutable toma el nombre del proyecto).
        "KitRendimiento",
        // Grabación y transmisión: frenarlas tira los fotogramas.
        "obs64", "obs32", "obs", "Streamlabs OBS", "XSplit.Core",
        // Voz y mensajería: cortarlas a mitad de partida es peor que no ganar los megas que liberan.
        "Discord", "TeamSpeak", "ts3client_win64", "ms-teams", "Teams", "Zoom",
        // Antitrampas.
        "EasyAntiCheat", "EasyAntiCheat_EOS", "BEService", "BEService_x64", "vgc", "vgtray", "FACEIT", "faceitservice",
        "EAAntiCheat.GameService",
        // Medición.
        "PresentMon-2.6.0-x64",
        // El ayudante del cliente de Steam.
        "steamwebhelper",
        // Controladores de periférico.
        "RtkUWP", "LogiOverlay", "lghub", "lghub_agent", "lghub_system_tray", "RtkAudUService64", "NahimicSvc64",
        // WebView2.
        "msedgewebview2",
        // "olk" = el «nuevo Outlook», que llega sin llamarse Outlook.
        "olk"
    };

    // Trabajadores que Windows despierta solo y que arrastran el disco, los hilos y el reloj sin que nadie los haya pedido.
    private static readonly HashSet<string> TrabajadoresWindows = new(StringComparer.OrdinalIgnoreCase)
    {
        "SearchIndexer", "SearchProtocolHost", "SearchFilterHost",
        "MoUsoCoreWorker", "TiWorker", "CompatTelRunner", "DeviceCensus", "WaaSMedicAgent", "wsqmcons"
    };

    // Windows Update: se pausa unas horas, lo que cubre la sesión con margen.
    private const string ClaveUpdate = @"SOFTWARE\Microsoft\WindowsUpdate\UX\Settings";

    private static readonly string[] ValoresPausa =
        ["PauseUpdatesStartTime", "PauseUpdatesExpiryTime", "PauseFeatureUpdatesStartTime", "PauseFeatureUpdatesEndTime",
         "PauseQualityUpdatesStartTime", "PauseQualityUpdatesEndTime"];

    private const double UmbralCpu = 4;

    public ProcessPriorityClass? PrioridadJuego { get; set; }
    public int PrioridadRepuesta { get; private set; }
    public bool FrenarProgramas { get; set; } = true;
    public bool FrenarWindows { get; set; }
    public int Frenados => _frenados.Count;
    /// <summary>Nombres distintos con repetidos dentro: un navegador o un instalador abren varios procesos y, en la lista de lo que se está toqueteando, esos diez identificadores son una sola cosa que el cliente tiene abierta.</summary>
    public IEnumerable<string> NombresFrenados => _frenados.Values.Select(f => f.Nombre).Distinct();
    public int[] Protegidos => [.. _juego];

    private readonly Dictionary<int, TimeSpan> _cpuAnterior = new();
    private readonly Dictionary<int, Frenado> _frenados = new();

    public SesionJuego(IEnumerable<int> pidsJuego) => _juego = [.. pidsJuego];

    private readonly HashSet<int> _juego;
    private DateTime _medidoEn;

    public void AgregarJuego(IEnumerable<int> pids)
    {
        foreach (int p in pids)
        {
            _juego.Add(p);                            // a partir de ahora cuenta como juego: no se le toca la planificación
            // A pid already slowed down that turns out to belong to the game gets its saved
            // priority back and leaves efficiency mode, and it stops counting as slowed down.
            if (_frenados.Remove(p, out Frenado? frenado))
            {
                try
                {
                    using Process proceso = Process.GetProcessById(p);
                    proceso.PriorityClass = frenado.Antes;
                    ModoEficiencia(p, false);           // un proceso frenado puede resultar ser parte del juego
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
    }

    /// <summary>
    /// Una pasada de la sesión: suma al juego los procesos nuevos con los nombres de
    /// <paramref name="nombresJuego"/>, le repone <see cref="PrioridadJuego"/> si se la quitaron, frena
    /// los trabajadores de Windows (con <see cref="FrenarWindows"/>) y los programas que pasan de
    /// <see cref="UmbralCpu"/> % de procesador entre dos pasadas (con <see cref="FrenarProgramas"/>), y
    /// olvida los procesos que ya cerraron. Este programa es intocable: nunca se frena.
    /// </summary>
    public void Vigilar(string[]? nombresJuego)
    {
        if (nombresJuego is { Length: > 0 })
        {
            List<int> nuevos = [];
            foreach (string nombre in nombresJuego.Distinct(StringComparer.OrdinalIgnoreCase))
                foreach (Process p in Process.GetProcessesByName(nombre))
                    using (p) if (!_juego.Contains(p.Id)) nuevos.Add(p.Id);
            if (nuevos.Count > 0) AgregarJuego(nuevos);
        }

        foreach (int pid in _juego.ToArray())
        {
            try
            {
                using Process p = Process.GetProcessById(pid);
                if (PrioridadJuego is { } clase && p.PriorityClass != clase)
                {
                    p.PriorityClass = clase;
                    PrioridadRepuesta++;
                }
            }
            catch (ArgumentException) { _juego.Remove(pid); }   // el proceso ya cerró
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }

        foreach ((int pid, Frenado f) in _frenados.ToArray())
        {
            try
            {
                using Process p = Process.GetProcessById(pid);
                if (p.StartTime != f.Inicio) _frenados.Remove(pid);   // otro proceso heredó el número
            }
            catch (ArgumentException) { _frenados.Remove(pid); }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }

        // El uso de procesador es el tiempo consumido entre dos pasadas, sobre todos los hilos del equipo.
        DateTime ahora = DateTime.UtcNow;
        double segundos = (ahora - _medidoEn).TotalSeconds * Environment.ProcessorCount;
        bool hayAnterior = _medidoEn != default && ahora > _medidoEn;
        int sesion = Process.GetCurrentProcess().SessionId;
        Dictionary<int, TimeSpan> medidos = [];
        foreach (Process p in Process.GetProcesses())
        {
            using (p)
            {
                try
                {
                    if (_juego.Contains(p.Id) || _frenados.ContainsKey(p.Id)) continue;
                    if (TrabajadoresWindows.Contains(p.ProcessName))
                    {
                        if (FrenarWindows) Frenar(p);
                        continue;
                    }
                    if (!FrenarProgramas || p.SessionId != sesion || EsIntocable(p.ProcessName)) continue;
                    TimeSpan cpu = p.TotalProcessorTime;
                    medidos[p.Id] = cpu;
                    if (hayAnterior && _cpuAnterior.TryGetValue(p.Id, out TimeSpan antes)
                        && (cpu - antes).TotalSeconds / segundos * 100 > UmbralCpu)
                        Frenar(p);
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            }
        }
        _cpuAnterior.Clear();
        foreach ((int pid, TimeSpan cpu) in medidos) _cpuAnterior[pid] = cpu;
        _medidoEn = ahora;
    }

    public static bool EsIntocable(string nombre) => Intocables.Contains(nombre) || PrefijosIntocables.Any(p => nombre.StartsWith(p, StringComparison.OrdinalIgnoreCase));

    private void Frenar(Process p)
    {
        ProcessPriorityClass antes = p.PriorityClass;
        // Only Normal and AboveNormal are lowered; High, Realtime and already-low classes keep
        // their priority, yet the original value is still recorded so release can compare against
        // it.
        if (antes is ProcessPriorityClass.Normal or ProcessPriorityClass.AboveNormal)
            p.PriorityClass = ProcessPriorityClass.BelowNormal;
        ModoEficiencia(p.Id, true);
        // The start time is saved here so that release can tell this process apart from a later
        // one with the same pid.
        _frenados[p.Id] = new Frenado(p.Id, p.StartTime, p.ProcessName, antes);
    }

    public void Soltar()
    {
        Soltar(_frenados.Values);
        _frenados.Clear();
    }

    public List<Frenado> Lista => [.. _frenados.Values];

    public static void Soltar(IEnumerable<Frenado> frenados)
    {
        foreach (Frenado f in frenados)
        {
            try
            {
                using Process proceso = Process.GetProcessById(f.Pid);
                // A pid Windows has reused belongs to a different process, so only a process with
                // the same start time gets its saved priority and efficiency setting back.
                if (proceso.StartTime != f.Inicio) continue;   // otro proceso que ha heredado el número
                // Priority is restored only while it is still BelowNormal, so a value the user or
                // the process set in the meantime is left alone.
                if (proceso.PriorityClass == ProcessPriorityClass.BelowNormal) proceso.PriorityClass = f.Antes;
                ModoEficiencia(f.Pid, false);
            }
            catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
    }

    private static bool ModoEficiencia(int pid, bool activar)
    {
        // Opens the handle with set-information access only; if the process is gone or protected
        // the handle is zero and the method returns false without touching anything.
        IntPtr hProceso = OpenProcess(0x0200, false, pid);   // PROCESS_SET_INFORMATION
        if (hProceso == IntPtr.Zero) return false;
        try
        {
            // Version 1 with both masks set turns efficiency mode on; ControlMask 1 with StateMask
            // 0 would force it off, while both at zero hand the decision back to Windows, which is
            // what releasing uses.
            PROCESS_POWER_THROTTLING_STATE estado = new()
            {
                Version = 1,
                ControlMask = activar ? 1u : 0u,
                StateMask = activar ? 1u : 0u
            };
            // Information class 4 is the power-throttling class; the size passed must match the
            // three-uint struct, 12 bytes, or the call fails.
            return SetProcessInformation(hProceso, 4, ref estado, (uint)Marshal.SizeOf<PROCESS_POWER_THROTTLING_STATE>());
        }
        finally { CloseHandle(hProceso); }
    }

    private struct PROCESS_POWER_THROTTLING_STATE
    {
        public uint Version;
        public uint ControlMask;
        public uint StateMask;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessInformation(IntPtr hProceso, int clase, ref PROCESS_POWER_THROTTLING_STATE estado, uint largo);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern IntPtr OpenProcess(uint acceso, bool heredar, int pid);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(IntPtr h);

    // ── Reparto del juego entre los hilos de la máquina ───────────────────────────────────

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetSystemCpuSetInformation(IntPtr info, uint largo, out uint devuelto, IntPtr proceso, uint flags);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessDefaultCpuSets(IntPtr proceso, uint[] ids, uint cantidad);

    private record NucleoLogico(uint Id, ushort Grupo, byte Indice, byte Eficiencia, byte Cache);

    private static List<NucleoLogico> Nucleos()
    {
        // The first call with a null buffer only reports the size needed; a size of zero means
        // there is no information, and an empty list is returned.
        GetSystemCpuSetInformation(IntPtr.Zero, 0, out uint tam, IntPtr.Zero, 0);
        if (tam == 0) return [];
        IntPtr buffer = Marshal.AllocHGlobal((int)tam);
        try
        {
            if (!GetSystemCpuSetInformation(buffer, tam, out tam, IntPtr.Zero, 0)) return [];
            List<NucleoLogico> lista = [];
            // SYSTEM_CPU_SET_INFORMATION: Size, Type, Id (0x08), Group (0x0C), LogicalProcessorIndex (0x0E), LastLevelCacheIndex (0x10) y EfficiencyClass (0x12).
            for (int i = 0; i < (long)tam;)
            {
                int largo = Marshal.ReadInt32(buffer, i);
                // A record of zero or negative length would keep the walk stuck in place, so the
                // walk stops there.
                if (largo <= 0) break;
                // Type 0 marks a logical processor entry; any other type is skipped.
                if (Marshal.ReadInt32(buffer, i + 4) == 0)   // solo hilos reales
                    lista.Add(new NucleoLogico(
                        Id: (uint)Marshal.ReadInt32(buffer, i + 0x08),
                        Grupo: (ushort)Marshal.ReadInt16(buffer, i + 0x0C),
                        Indice: Marshal.ReadByte(buffer, i + 0x0E),
                        Eficiencia: Marshal.ReadByte(buffer, i + 0x12),
                        Cache: Marshal.ReadByte(buffer, i + 0x10)));
                // Records vary in length, so each step advances by the size read from the record
                // itself, not by a fixed stride.
                i += largo;
            }
            return lista;
        }
        finally { Marshal.FreeHGlobal(buffer); }
    }

    /// <summary>Tamaño de la caché L3 de cada procesador lógico del grupo 0, indexado por su número de procesador.</summary>
    private static Dictionary<int, long> CacheL3()
    {
        Dictionary<int, long> cache = [];
        uint tam = 0;
        GetLogicalProcessorInformationEx(2, IntPtr.Zero, ref tam);
        if (tam == 0) return cache;
        IntPtr buffer = Marshal.AllocHGlobal((int)tam);
        try
        {
            if (!GetLogicalProcessorInformationEx(2, buffer, ref tam)) return cache;
            for (int i = 0; i < (long)tam;)
            {
                // In this layout the size sits at offset 4, after the relationship field at offset
                // 0, unlike the cpu-set buffer where it comes first.
                int largo = Marshal.ReadInt32(buffer, i + 4);
                if (largo <= 0) break;
                // Level 3 cache whose mask belongs to group 0, which matches the check that every
                // core lies in group 0.
                if (Marshal.ReadByte(buffer, i + 8) == 3 && Marshal.ReadInt16(buffer, i + 48) == 0)
                {
                    long tamano = (uint)Marshal.ReadInt32(buffer, i + 12);
                    ulong mascara = (ulong)Marshal.ReadInt64(buffer, i + 40);
                    // Each set bit of the 64-bit mask is a processor index sharing that cache; for
                    // a mask of 0xFF, processors 0 to 7 get its size.
                    for (int b = 0; b < 64; b++)
                        if ((mascara & 1UL << b) != 0) cache[b] = tamano;
                }
                i += largo;
            }
        }
        finally { Marshal.FreeHGlobal(buffer); }
        return cache;
    }

    /// <summary>El conjunto de hilos de rendimiento, y por qué. Devuelve <c>null</c> si no hay nada que repartir (todo a una clase) o el reparto dejaría menos de 8 hilos.</summary>
    public static (uint[] Ids, string Motivo)? NucleosPreferidos()
    {
        List<NucleoLogico> todos = Nucleos();
        // Cores outside group 0 make the 64-bit masks and byte indices incomplete, so no split is
        // offered on such machines.
        if (todos.Count == 0 || todos.Any(n => n.Grupo != 0)) return null;

        // Primer criterio: la clase de eficiencia, si el modelo reporta al menos dos.
        byte[] clases = [.. todos.Select(n => n.Eficiencia).Distinct()];
        if (clases.Length > 1)
        {
            // Windows gives the highest efficiency class to the fastest cores.
            NucleoLogico[] deRendimiento = [.. todos.Where(n => n.Eficiencia == clases.Max())];
            // Por debajo de los ocho hilos no hay reparto que defender: tomar solo los de rendimiento deja un conjunto demasiado pequeño y la partida va peor que sin hacer nada.
            return deRendimiento.Length >= 8 ? ([.. deRendimiento.Select(n => n.Id)], $"{deRendimiento.Length} hilos de rendimiento") : null;
        }

        // Segundo criterio: la caché L3.
        Dictionary<int, long> cache = CacheL3();
        long[] tamanos = [.. todos.Select(n => cache.GetValueOrDefault(n.Indice)).Distinct()];
        // A single size means nothing to tell apart, and a size of 0 means some processor had no
        // L3 entry, so no split is offered.
        if (tamanos.Length < 2 || tamanos.Contains(0)) return null;
        NucleoLogico[] conCache = [.. todos.Where(n => cache[n.Indice] == tamanos.Max())];
        // Dividing by 1048576 turns bytes into MB; 33554432 bytes shows as 32 MB.
        return conCache.Length >= 8 ? ([.. conCache.Select(n => n.Id)], $"{conCache.Length} hilos con {tamanos.Max() / 1048576} MB de caché") : null;
    }

    /// <summary>Fija los hilos que el proceso <paramref name="pid"/> usa por defecto. PROCESS_SET_LIMITED_INFORMATION (0x2000) basta y no exige privilegios extra.</summary>
    public static bool AsignarNucleos(int pid, uint[] ids)
    {
        IntPtr hProceso = OpenProcess(0x2000, false, pid);
        if (hProceso == IntPtr.Zero) return false;
        try { return SetProcessDefaultCpuSets(hProceso, ids, (uint)ids.Length); }
        finally { CloseHandle(hProceso); }
    }

    // ── Windows Update ────────────────────────────────────────────────────────────────────

    /// <summary>Pausa Windows Update unas horas y guarda en <paramref name="estado"/> los valores que había. Devuelve lo que acaba hecho, que es lo que se le cuenta al cliente.</summary>
    public static List<string> PausarWindows(PausaJuego estado)
    {
        List<string> hecho = [];
        using RegistryKey clave = Registry.LocalMachine.CreateSubKey(ClaveUpdate, true)!;
        // A pause that already runs more than four hours ahead is kept as it is and nothing is
        // saved, so resuming will not shorten a pause the user set.
        bool yaPausado = DateTime.TryParse(clave.GetValue("PauseUpdatesExpiryTime") as string, System.Globalization.CultureInfo.InvariantCulture,
                                           System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime expiry)
                         && expiry > DateTime.UtcNow.AddHours(4);
        if (!yaPausado)
        {
            // The previous values are saved before writing; a null means the value did not exist
            // and is deleted again on resume.
            foreach (string valor in ValoresPausa) estado.ValoresUpdate[valor] = clave.GetValue(valor) as string;
            string ahora = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            string fin = DateTime.UtcNow.AddHours(4).ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture);
            foreach (string valor in ValoresPausa)
                clave.SetValue(valor, valor.Contains("Start") ? ahora : fin, RegistryValueKind.String);
            hecho.Add("Windows Update en pausa");
        }
        return hecho;
    }

    public static void ReanudarWindows(PausaJuego estado)
    {
        if (estado.ValoresUpdate.Count > 0)
        {
            try
            {
                using RegistryKey clave = Registry.LocalMachine.CreateSubKey(ClaveUpdate, true)!;
                foreach ((string valor, string? anterior) in estado.ValoresUpdate)
                    if (anterior is null) clave.DeleteValue(valor, false); else clave.SetValue(valor, anterior, RegistryValueKind.String);
                // If writing fails the saved values stay in place, so a later call can try to
                // restore them again.
                estado.ValoresUpdate.Clear();              // solo se borra si de verdad se ha podido devolver
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or System.IO.IOException) { }
        }

        foreach (string servicio in estado.Servicios.ToArray())
        {
            try
            {
                using ServiceController controlador = new(servicio);
                // A service is started only if it is stopped, so one the user has started again in
                // the meantime is left alone.
                if (controlador.Status == ServiceControllerStatus.Stopped) controlador.Start();
                estado.Servicios.Remove(servicio);
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // A service that is missing or will not start is dropped from the list anyway, so
                // it is not retried every time.
                estado.Servicios.Remove(servicio);
            }
        }
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GetLogicalProcessorInformationEx(int relacion, IntPtr buffer, ref uint largo);

    // ── Programas abiertos ─────────────────────────────────────────────────────────────────

    /// <summary>Programas con ventana en la sesión actual que no son de Windows ni intocables: su descripción y su ruta, sin repetir rutas.</summary>
    public static List<(string Nombre, string Ruta)> AplicacionesAbiertas()
    {
        List<(string Nombre, string Ruta)> lista = [];
        int sesion = Process.GetCurrentProcess().SessionId;
        foreach (Process proceso in Process.GetProcesses())
        {
            using (proceso)
            {
                try
                {
                    if (proceso.SessionId != sesion || proceso.MainWindowHandle == IntPtr.Zero || EsIntocable(proceso.ProcessName)) continue;
                    string? ruta = RutaProceso.De(proceso);
                    // Anything under the Windows folder counts as part of the system and is never
                    // offered for closing.
                    if (ruta is null || ruta.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.Windows), StringComparison.OrdinalIgnoreCase)) continue;
                    string? descripcion = FileVersionInfo.GetVersionInfo(ruta).FileDescription;
                    lista.Add((string.IsNullOrWhiteSpace(descripcion) ? proceso.ProcessName : descripcion.Trim(), ruta));
                }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
            }
        }
        // The same executable with several windows shows up only once, and the list is sorted by
        // name for display.
        return [.. lista.DistinctBy(x => x.Ruta, StringComparer.OrdinalIgnoreCase).OrderBy(x => x.Nombre, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>Cierra los programas de <paramref name="rutas"/>: primero les pide cerrar la ventana, espera hasta cinco segundos y termina los que sigan abiertos. Lo cerrado queda en <paramref name="estado"/> para reabrirlo.</summary>
    public static List<string> CerrarProgramas(IEnumerable<string> rutas, PausaJuego estado)
    {
        List<string> cerrados = [];
        foreach (string ruta in rutas)
        {
            string nombre = Path.GetFileNameWithoutExtension(ruta);
            if (EsIntocable(nombre)) continue;
            // Matching is by name and then by full path, so a different program that shares the
            // same file name is never closed.
            Process[] abiertos = Procesos();
            // A program that is not running is not recorded, so it will not be reopened later.
            if (abiertos.Length == 0) continue;

            foreach (Process p in abiertos)
            {
                try { p.CloseMainWindow(); } catch (InvalidOperationException) { }
            }
            DateTime limite = DateTime.UtcNow.AddSeconds(5);
            // A process that throws on HasExited counts as gone, so it never holds up the
            // five-second wait.
            while (DateTime.UtcNow < limite && abiertos.Any(p =>
            {
                try { return !p.HasExited; } catch { return false; }
            }))
                Thread.Sleep(200);

            // The list is taken again after the wait, so processes that have already closed or
            // that started since then are handled too.
            foreach (Process resto in Procesos())
            {
                using (resto)
                {
                    try { resto.Kill(); }
                    catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                }
            }
            foreach (Process p in abiertos) p.Dispose();
            estado.Cerrados.Add(ruta);
            cerrados.Add(nombre);

            Process[] Procesos() => [.. Process.GetProcessesByName(nombre).Where(p =>
            {
                try { return string.Equals(RutaProceso.De(p), ruta, StringComparison.OrdinalIgnoreCase); }
                catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { return false; }
            })];
        }
        return cerrados;
    }

    public static void ReabrirProgramas(PausaJuego estado)
    {
        foreach (string ruta in estado.Cerrados.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // A program is reopened only if the file still exists and nothing with that name
                // is running, which avoids starting a second copy.
                if (File.Exists(ruta) && Process.GetProcessesByName(Path.GetFileNameWithoutExtension(ruta)).Length == 0)
                {
                    ProcessStartInfo inicio = new(ruta)
                    {
                        UseShellExecute = true,
                        WorkingDirectory = Path.GetDirectoryName(ruta)
                    };
                    Process.Start(inicio)?.Dispose();
                }
            }
            catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException) { }
        }
        // The list is cleared even when a launch fails, so a failed reopen is not tried again.
        estado.Cerrados.Clear();
    }
}
