/*
 * Runs a fixed sequence of Windows checks on a worker thread and gathers what they find as
 * Problema entries, each with a level, a text and an action key for the window to act on. Analizar
 * reports each step's text through the progress object, then enumerates that step's check. A check
 * that throws becomes a single Info entry under its category. The combined list is ordered by
 * severity. Informe turns such a list into plain text: level counts first, then one line per
 * entry, with the address added for "url:" actions.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

/// <summary>
/// Diagnóstico de Windows: revisa el disco, la memoria, la seguridad, las actualizaciones, los
/// dispositivos, la estabilidad, la hora y los ajustes, y deja cada hallazgo con el arreglo que la
/// ventana sabe aplicar (su <see cref="Problema.Accion"/>).
/// </summary>
public static class Diagnostico
{
    /// <summary>
    /// Each check is a lazy iterator, so its Windows reads only run when AddRange enumerates it.
    /// That is inside the try, which is why one failing check cannot stop the rest.
    /// </summary>
    public static Task<List<Problema>> Analizar(IProgress<string> avance) => Task.Run(() =>
    {
        var problemas = new List<Problema>();
        (string Texto, string Categoria, Func<IEnumerable<Problema>> Revisar)[] pasos =
        [
            ("Revisando el disco del sistema…", "Disco", Disco),
            ("Revisando la memoria…", "Memoria", MemoriaYPaginacion),
            ("Revisando los programas abiertos…", "Procesador", Procesos),
            ("Revisando la seguridad…", "Seguridad", Seguridad),
            ("Revisando Windows Update…", "Windows Update", WindowsUpdate),
            ("Revisando los dispositivos…", "Dispositivos", DispositivosConError),
            ("Revisando los cierres inesperados…", "Estabilidad", Estabilidad),
            ("Revisando la hora…", "Hora", Hora),
            ("Revisando los componentes para juegos…", "Juegos", Componentes),
            ("Revisando los drivers de video…", "Video", Video),
            ("Revisando los ajustes de Windows…", "Ajustes", Ajustes),
            ("Revisando los programas de inicio…", "Inicio", ProgramasDeInicio),
        ];
        // The order of the steps array sets the order of entries within each severity level,
        // because the final sort is stable.
        foreach (var (texto, categoria, revisar) in pasos)
        {
            avance.Report(texto);
            // A check that cannot read Windows leaves a line saying so, and the others still run.
            try { problemas.AddRange(revisar()); }
            catch (Exception ex) { problemas.Add(new Problema(categoria, "Info", "No se pudo revisar. " + ex.Message)); }
        }
        // Lo más serio primero; OrderBy es estable y deja cada nivel en el orden de los pasos.
        return problemas.OrderBy(p => p.Orden).ToList();
    });

    /// <summary>El resultado en texto, para pegarlo donde pidan ayuda.</summary>
    public static string Informe(List<Problema> problemas)
    {
        // Levels are counted by exact string. An entry whose level is not "Error", "Atención" or
        // "Info" still gets its own line but is left out of the three totals.
        int graves = problemas.Count(p => p.Nivel == "Error");
        int avisos = problemas.Count(p => p.Nivel == "Atención");
        int info = problemas.Count(p => p.Nivel == "Info");
        var s = new StringBuilder();
        s.AppendLine($"Diagnóstico de Windows · {DateTime.Now:dd-MM-yyyy HH:mm}");
        s.AppendLine($"{graves} {(graves == 1 ? "problema grave" : "problemas graves")}, {avisos} para revisar y {info} {(info == 1 ? "sugerencia" : "sugerencias")}.");
        s.AppendLine();
        foreach (var p in problemas.OrderBy(p => p.Orden))
            s.AppendLine($"[{p.Nivel}] {p.Categoria}: {p.Texto}" + (p.Accion is { } a && a.StartsWith("url:") ? $" ({a[4..]})" : ""));
        return s.ToString();
    }

    // ---------- revisiones ----------

    static IEnumerable<Problema> Disco()
    {
        // A system directory of C:\Windows\system32 gives the root "C:\" and the displayed letter
        // "C:".
        var raiz = Path.GetPathRoot(Environment.SystemDirectory)!;
        var unidad = new DriveInfo(raiz);
        var letra = unidad.Name.TrimEnd('\\');
        // NivelEspacio returns null when the free space needs no warning. The hibernation file is
        // only suggested while space is already short.
        if (unidad.IsReady && Estado.NivelEspacio(unidad.AvailableFreeSpace, unidad.TotalSize) is { } nivel)
        {
            yield return new Problema("Disco", nivel,
                $"Quedan {Formato.Bytes(unidad.AvailableFreeSpace)} libres en {letra}. Con poco espacio Windows no se actualiza y todo va más lento.",
                "limpieza", "Liberar espacio");
            // Hibernation keeps a file about the size of the RAM on the system drive.
            var hiberfil = new FileInfo(Path.Combine(raiz, "hiberfil.sys"));
            // GetValue gives the default 0 when the value is missing and null when the key is
            // missing. Only an int 1 counts, and the file must also exist.
            if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Power", "HibernateEnabled", 0) is 1 && hiberfil.Exists)
                yield return new Problema("Disco", "Atención",
                    $"La hibernación ocupa {Formato.Bytes(hiberfil.Length)} en {letra}. Si no la usas, apagarla libera ese espacio.",
                    "hibernacion", "Apagar la hibernación");
        }

        // HaySsd runs first, so the registry is read only when some disk is an SSD. A
        // DisableDeleteNotification of 1 is what marks TRIM as off.
        if (HaySsd() && Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\FileSystem", "DisableDeleteNotification", 0) is 1)
            yield return new Problema("Disco", "Atención",
                "TRIM está desactivado: los SSD pierden velocidad con el tiempo.", "trim", "Activar TRIM");

        // The controller is disposed after the check. Existe comes first because StartType cannot
        // be read for a service that is not installed.
        using (var sysMain = new ServiceController("SysMain"))
            if (Existe(sysMain) && sysMain.StartType == ServiceStartMode.Disabled)
                yield return new Problema("Disco", "Atención",
                    "SysMain está desactivado: Windows no precarga los programas que más usas y tardan más en abrir.",
                    "sysmain", "Activar SysMain");

        // Comparing with false keeps a null result, meaning a missing or unreadable task, from
        // raising a warning.
        if (TareaActiva(@"\Microsoft\Windows\Defrag", "ScheduledDefrag") == false)
            yield return new Problema("Disco", "Atención",
                "La optimización semanal de unidades está apagada: los SSD no reciben TRIM y los discos mecánicos se fragmentan.",
                "defrag", "Activarla");
    }

    static bool HaySsd()
    {
        // The Storage namespace can be missing, as in the hardware reading; then no SSD is known.
        try
        {
            // A MediaType of 4 is the only value this loop treats as an SSD. Disks reporting
            // anything else, or nothing, are not counted.
            using var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage", "SELECT MediaType FROM MSFT_PhysicalDisk");
            foreach (ManagementObject o in s.Get())
                using (o)
                    if (Convert.ToInt32(o["MediaType"] ?? 0) == 4) return true;
        }
        catch (ManagementException) { }
        return false;
    }

    static bool Existe(ServiceController servicio)
    {
        // The status read throws when the service is not installed on this edition of Windows.
        try { _ = servicio.Status; return true; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>Si la tarea programada está activa; null si no existe o no se puede leer.</summary>
    static bool? TareaActiva(string carpeta, string nombre)
    {
        // With throwOnError set, a Task Scheduler class that is not registered throws here,
        // outside the try. Disco then fails and Analizar records the Disco category as not
        // checked.
        dynamic servicio = Activator.CreateInstance(Type.GetTypeFromProgID("Schedule.Service", throwOnError: true)!)!;
        try
        {
            servicio.Connect();
            dynamic c = servicio.GetFolder(carpeta);
            // Each COM object is released in the reverse order it was obtained. The Enabled value
            // is read before the finally blocks release the task, the folder and the service.
            try
            {
                dynamic tarea = c.GetTask(nombre);
                try { return (bool)tarea.Enabled; }
                finally { Marshal.FinalReleaseComObject(tarea); }
            }
            finally { Marshal.FinalReleaseComObject(c); }
        }
        catch (Exception e) when (e is COMException or FileNotFoundException or UnauthorizedAccessException) { return null; }
        finally { Marshal.FinalReleaseComObject(servicio); }
    }

    static IEnumerable<Problema> MemoriaYPaginacion()
    {
        // A total of 0 is treated as a failed reading, so it never produces a memory warning.
        var (porcentaje, total, _) = Memoria.Estado();
        if (total > 0 && porcentaje >= 90)
            yield return new Problema("Memoria", "Atención",
                $"La memoria RAM está al {porcentaje:0} % de uso. Los programas pueden ponerse lentos.",
                "liberar-memoria", "Liberar memoria");

        // Without a paging file, a full RAM closes games and programs instead of slowing them.
        using var s = new ManagementObjectSearcher("SELECT Name FROM Win32_PageFileUsage");
        using var archivos = s.Get();
        // No Win32_PageFileUsage instances means no paging file is configured.
        if (archivos.Count == 0)
            yield return new Problema("Memoria", "Atención",
                "Windows no tiene archivo de paginación: cuando la RAM se llena, los juegos y programas se cierran de golpe.",
                "paginacion", "Abrir la memoria virtual");
    }

    static IEnumerable<Problema> Procesos()
    {
        // CPU time is sampled twice, one second apart; a program using over a quarter of the whole
        // processor in that second is reported.
        var propio = Environment.ProcessId;
        // Keyed by process id, so the second pass can find each process's earlier CPU time.
        var antes = new Dictionary<int, (string Nombre, TimeSpan Tiempo)>();
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                // Id 0 is the idle process, whose CPU time would only reflect unused capacity. The
                // app's own process is skipped too.
                if (p.Id is 0 || p.Id == propio) continue;
                // Processes that refuse access or have exited are skipped, so they never appear in
                // the second pass either.
                try { antes[p.Id] = (p.ProcessName, p.TotalProcessorTime); }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            }
        // The stopwatch starts after the first sample, so the measured interval is the real gap,
        // slightly over one second, rather than the nominal 1000 ms.
        var reloj = Stopwatch.StartNew();
        Thread.Sleep(1000);
        var pesados = new List<(string Nombre, double Porcentaje)>();
        foreach (var p in Process.GetProcesses())
            using (p)
            {
                // Processes started during the wait have no first sample and are skipped.
                if (!antes.TryGetValue(p.Id, out var previo)) continue;
                try
                {
                    // CPU milliseconds are divided by wall-clock milliseconds and by the core
                    // count. With 8 cores, 2000 ms of CPU in 1000 ms gives 2000 / 1000 / 8 × 100 =
                    // 25 %, just enough to be reported.
                    var uso = (p.TotalProcessorTime - previo.Tiempo).TotalMilliseconds / reloj.Elapsed.TotalMilliseconds / Environment.ProcessorCount * 100;
                    if (uso >= 25) pesados.Add((previo.Nombre, uso));
                }
                catch (Exception e) when (e is System.ComponentModel.Win32Exception or InvalidOperationException) { }
            }
        // The busiest programs are listed first.
        foreach (var (nombre, porcentaje) in pesados.OrderByDescending(p => p.Porcentaje))
            yield return new Problema("Procesador", "Atención",
                $"{nombre} usa el {porcentaje:0} % del procesador.", "tareas", "Abrir el Administrador de tareas");
    }

    static IEnumerable<Problema> Seguridad()
    {
        // productState: 0x1000 set = real-time protection on; 0x10 set = outdated definitions.
        var antivirus = new List<(string Nombre, int Estado)>();
        using (var s = new ManagementObjectSearcher(@"root\SecurityCenter2", "SELECT displayName, productState FROM AntiVirusProduct"))
            foreach (ManagementObject o in s.Get())
                using (o)
                    antivirus.Add((o["displayName"]?.ToString() ?? "Antivirus", Convert.ToInt32(o["productState"] ?? 0)));
        // A productState of 0x061100 masks to 0x1000 here, so it counts as active. Its 0xF0 bits
        // are 0x00, so its definitions count as current.
        var activos = antivirus.Where(a => (a.Estado & 0xF000) == 0x1000).ToList();
        // Installed products whose real-time protection is off do not count, so this is an error
        // even when some antivirus is present.
        if (activos.Count == 0)
            yield return new Problema("Seguridad", "Error", "No hay un antivirus activo.", "seguridad", "Abrir Seguridad de Windows");
        foreach (var a in activos.Where(a => (a.Estado & 0xF0) == 0x10))
            yield return new Problema("Seguridad", "Atención", $"{a.Nombre} tiene las definiciones desactualizadas.", "seguridad", "Abrir Seguridad de Windows");
        if (activos.Count > 1)
            yield return new Problema("Seguridad", "Atención",
                $"Hay {activos.Count} antivirus activos a la vez ({string.Join(", ", activos.Select(a => a.Nombre))}): se estorban y frenan el equipo. Deja uno.",
                "programas", "Abrir aplicaciones instaladas");
    }

    static IEnumerable<Problema> WindowsUpdate()
    {
        // When the service is disabled, yield break skips the update-age check, since the disabled
        // state already explains any gap.
        using (var servicio = new ServiceController("wuauserv"))
            if (servicio.StartType == ServiceStartMode.Disabled)
            {
                yield return new Problema("Windows Update", "Error",
                    "Windows Update está desactivado: el equipo no recibe parches de seguridad ni drivers.",
                    "windows-update", "Abrir Windows Update");
                yield break;
            }

        // InstalledOn comes as M/d/yyyy on most systems; other forms are tried with the local culture.
        DateTime? ultima = null;
        using (var s = new ManagementObjectSearcher("SELECT InstalledOn FROM Win32_QuickFixEngineering"))
            foreach (ManagementObject o in s.Get())
                using (o)
                {
                    var texto = o["InstalledOn"]?.ToString() ?? "";
                    // Dates that match neither form are ignored. The newest parsed date wins.
                    if (DateTime.TryParseExact(texto, "M/d/yyyy", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
                        || DateTime.TryParse(texto, CultureInfo.CurrentCulture, DateTimeStyles.None, out fecha))
                        if (ultima is null || fecha > ultima) ultima = fecha;
                }
        // With no parseable date nothing is reported. At 61 days a warning appears; at exactly 60
        // it does not.
        if (ultima is { } f && (DateTime.Today - f).TotalDays > 60)
            yield return new Problema("Windows Update", "Atención",
                $"La última actualización de Windows se instaló hace {(DateTime.Today - f).TotalDays:0} días.",
                "windows-update", "Buscar actualizaciones");
    }

    static IEnumerable<Problema> DispositivosConError() =>
        Estado.DispositivosConError().Select(d => new Problema("Dispositivos", "Atención",
            $"{d.Nombre}: {d.Problema}.", "dispositivos", "Abrir el Administrador de dispositivos"));

    static IEnumerable<Problema> Estabilidad()
    {
        // 1001 from WER-SystemErrorReporting is written after each blue screen.
        var consulta = new EventLogQuery("System", PathType.LogName,
            "*[System[Provider[@Name='Microsoft-Windows-WER-SystemErrorReporting'] and EventID=1001 and TimeCreated[timediff(@SystemTime) <= 2592000000]]]");
        int pantallazos = 0;
        // Every event is disposed as soon as it is counted. Only the count is kept.
        using (var lector = new EventLogReader(consulta))
            for (var evento = lector.ReadEvent(); evento != null; evento = lector.ReadEvent())
                using (evento) pantallazos++;
        if (pantallazos > 0)
            yield return new Problema("Estabilidad", "Error",
                $"Windows se detuvo con pantallazo azul {pantallazos} {(pantallazos == 1 ? "vez" : "veces")} en los últimos 30 días. Reparar los archivos de Windows descarta que la causa sea el sistema.",
                "sfc", "Reparar archivos de Windows");
    }

    static IEnumerable<Problema> Hora()
    {
        // The Date header of a well-known site is the reference; without internet nothing is said.
        DateTimeOffset? servidor = null;
        try
        {
            // The five-second timeout ends the synchronous Send when there is no connection. That
            // cancellation is among the exceptions caught below.
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            using var respuesta = http.Send(new HttpRequestMessage(HttpMethod.Head, "https://www.microsoft.com"));
            servidor = respuesta.Headers.Date;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
        // Abs makes a clock that is 2 minutes early or late equally reportable. A response without
        // a Date header leaves servidor null, and nothing is said.
        if (servidor is { } fecha && Math.Abs((DateTimeOffset.UtcNow - fecha).TotalMinutes) >= 2)
            yield return new Problema("Hora", "Atención",
                $"El reloj del equipo está desfasado {Math.Abs((DateTimeOffset.UtcNow - fecha).TotalMinutes):0} minutos: fallan los inicios de sesión de juegos y las páginas seguras.",
                "hora", "Sincronizar la hora");
    }

    static IEnumerable<Problema> Componentes()
    {
        // A missing key returns null and a missing value returns 0. Both fail the "is not 1" test,
        // so either is reported as .NET 3.5 being absent.
        if (Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\NET Framework Setup\NDP\v3.5", "Install", 0) is not 1)
            yield return new Problema("Juegos", "Info",
                "Falta .NET Framework 3.5: algunos juegos y programas antiguos lo piden al abrir.", "net35", "Activar .NET 3.5");
    }

    static IEnumerable<Problema> Video()
    {
        using var s = new ManagementObjectSearcher("SELECT Name, DriverDate FROM Win32_VideoController");
        foreach (ManagementObject o in s.Get())
            using (o)
            {
                var nombre = o["Name"]?.ToString() ?? "";
                // DriverDate is a CIM datetime whose first eight characters are yyyyMMdd. For
                // example, "20230115000000.000000-000" becomes 15-01-2023. Shorter or unparseable
                // values are skipped.
                var cim = o["DriverDate"]?.ToString() ?? "";
                // The same one-year limit as the hardware reading's alert.
                if (cim.Length < 8 || !DateTime.TryParseExact(cim[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var fecha)
                    || (DateTime.Today - fecha).TotalDays <= 365) continue;
                // Vendors are matched case-insensitively in the order NVIDIA, AMD or Radeon, then
                // Intel. The first match chooses the page.
                var pagina = nombre.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase) ? "https://www.nvidia.com/es-la/geforce/drivers/"
                    : nombre.Contains("AMD", StringComparison.OrdinalIgnoreCase) || nombre.Contains("Radeon", StringComparison.OrdinalIgnoreCase) ? "https://www.amd.com/es/support/download/drivers.html"
                    : nombre.Contains("Intel", StringComparison.OrdinalIgnoreCase) ? "https://www.intel.la/content/www/xl/es/support/detect.html"
                    : null;
                var texto = $"El driver de {nombre} es del {fecha:dd-MM-yyyy}: tiene más de un año. Uno nuevo corrige fallas y mejora los juegos.";
                // When no vendor matches, the action falls back to Windows Update instead of a
                // "url:" action.
                yield return pagina is null
                    ? new Problema("Video", "Info", texto, "windows-update", "Buscar en Windows Update")
                    : new Problema("Video", "Info", texto, "url:" + pagina, "Abrir la página del fabricante");
            }
    }

    static IEnumerable<Problema> Ajustes()
    {
        // ToDictionary throws on a repeated Id. That would end this check, and Analizar would
        // record the Ajustes category as not checked.
        var catalogo = Optimizacion.Catalogo().ToDictionary(a => a.Id);
        // Windows' own game settings: on by default for games, and easy to lose after an update.
        foreach (var id in new[] { "modojuego", "gamedvr" })
            if (catalogo.TryGetValue(id, out var ajuste) && !Optimizacion.Aplicado(ajuste))
                yield return new Problema("Ajustes", "Info", $"Sin aplicar: {ajuste.Nombre}. {ajuste.Descripcion}".TrimEnd(),
                    "ajuste:" + id, "Aplicar");

        // The performance power plan drains the battery; on battery it is better undone.
        if (catalogo.TryGetValue("energia", out var energia) && Optimizacion.TieneRespaldo(energia)
            && Optimizacion.Aplicado(energia) && EnBateria())
            yield return new Problema("Ajustes", "Atención",
                $"«{energia.Nombre}» está aplicado y el equipo funciona con batería: se descarga más rápido.",
                "deshacer:energia", "Deshacer");
    }

    static bool EnBateria()
    {
        // BatteryStatus 1 means the battery is discharging, that is, the charger is unplugged.
        using var s = new ManagementObjectSearcher("SELECT BatteryStatus FROM Win32_Battery");
        // Any discharging battery is enough. A machine with no Win32_Battery instance returns
        // false.
        foreach (ManagementObject o in s.Get())
            using (o)
                if (Convert.ToInt32(o["BatteryStatus"] ?? 0) == 1) return true;
        return false;
    }

    static IEnumerable<Problema> ProgramasDeInicio()
    {
        // Only entries marked active count toward the limit of 10.
        var activos = Inicio.Leer().Count(p => p.Activo);
        if (activos >= 10)
            yield return new Problema("Inicio", "Atención",
                $"{activos} programas abren con Windows: retrasan el inicio y ocupan memoria.", "optimizar-inicio", "Ver programas de inicio");
    }
}
