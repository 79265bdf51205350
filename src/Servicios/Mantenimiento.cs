/*
 * Builds the list of cleanup categories and then measures or empties each one. The fixed system
 * folders come first, then caches of the browsers found on disk, then logs, shader caches, memory
 * dumps and the Recycle Bin. Each category carries a lambda that yields its root folders, plus an
 * optional age window, file pattern and flags. Medir and Limpiar both walk the same filtered set
 * (RaicesValidas, then Archivos), so the measured size matches what deletion targets. The Recycle
 * Bin skips that walk and goes through shell32 instead. MotivoReinicio is independent of the
 * cleanup and reads Config.Actual and the registry.
 */
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

/// <summary>
/// Limpieza de archivos residuales y vaciado de la Papelera de reciclaje.
/// </summary>
public static class Mantenimiento
{
    /// <summary>
    /// These are getters, so the special-folder path is looked up again on every access rather than
    /// cached.
    /// </summary>
    static string Local => Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    static string Win => Environment.GetFolderPath(Environment.SpecialFolder.Windows);
    static string Datos => Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    /// <summary>Recorrido recursivo que omite lo inaccesible y los enlaces.</summary>
    static readonly EnumerationOptions Opciones = new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = true,
        AttributesToSkip = FileAttributes.ReparsePoint, // no salta a enlaces ajenos
    };

    /// <summary>Describe por qué conviene reiniciar el equipo, o null si no hace falta.</summary>
    public static string? MotivoReinicio()
    {
        // Lo acaba de pedir el propio Kit: su resumen ya advierte del reinicio.
        var pedido = Config.Actual.ReinicioSolicitadoEn;
        // TickCount64 is milliseconds since system start, so UtcNow minus it approximates boot
        // time. With 2 hours of uptime, a request made 30 minutes ago counts, while one made
        // yesterday predates the boot and is ignored, so the check falls through to the registry.
        if (pedido is { } cuando && cuando >= DateTime.UtcNow.AddMilliseconds(-Environment.TickCount64))
            return "Hay ajustes de rendimiento que requieren reiniciar para que surtan efecto.";

        // Only the existence of the keys is tested. A permission error is swallowed, and the
        // method then returns null as if no restart were pending.
        try
        {
            using var actualizar = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\WindowsUpdate\Auto Update\RebootRequired");
            using var pendienteComponentes = Registry.LocalMachine.OpenSubKey(
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Component Based Servicing\RebootPending");
            if (actualizar is not null || pendienteComponentes is not null)
                return "Windows tiene cambios o actualizaciones pendientes de un reinicio.";
        }
        catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException) { }

        return null;
    }

    /// <summary>
    /// Returns a new list on every call, so Elegida and the measured values start fresh each time.
    /// Browser categories are inserted between the four fixed ones and the logs, which fixes their
    /// display order.
    /// </summary>
    public static List<CategoriaLimpieza> Categorias()
    {
        var categorias = new List<CategoriaLimpieza>
        {
            new()
            {
                // A one-day Antiguedad means Archivos skips any file written within the last 24
                // hours, because it compares the file's write time against now minus this span.
                Id = "temp-usuario", Nombre = "Archivos temporales de tu cuenta", Elegida = true,
                BorrarCarpetas = true, Descripcion = "Restos de instalaciones y programas. Se omiten los usados en las últimas 24 horas.",
                Antiguedad = TimeSpan.FromDays(1),
                Raices = () => [Path.GetTempPath()],
            },
            new()
            {
                Id = "temp-windows", Nombre = "Archivos temporales de Windows", Elegida = true, Admin = true,
                BorrarCarpetas = true, Descripcion = "Carpeta Temp del sistema. Se omiten los usados en las últimas 24 horas.",
                Antiguedad = TimeSpan.FromDays(1),
                Raices = () => [Path.Combine(Win, "Temp")],
            },
            new()
            {
                Id = "windows-update", Nombre = "Descargas de Windows Update", Elegida = true, Admin = true,
                BorrarCarpetas = true, Descripcion = "Instaladores de actualizaciones ya descargados. Windows vuelve a bajar lo que necesite.",
                Antiguedad = TimeSpan.FromHours(6),
                Raices = () => [Path.Combine(Win, "SoftwareDistribution", "Download")],
            },
            new()
            {
                Id = "informes", Nombre = "Informes de errores", Elegida = true, Admin = true, BorrarCarpetas = true,
                Descripcion = "Informes de cierres inesperados que Windows ya envió o archivó.",
                Raices = () => [Path.Combine(Datos, "Microsoft", "Windows", "WER", "ReportArchive"),
                                Path.Combine(Datos, "Microsoft", "Windows", "WER", "ReportQueue"),
                                Path.Combine(Local, "Microsoft", "Windows", "WER", "ReportArchive"),
                                Path.Combine(Local, "Microsoft", "Windows", "WER", "ReportQueue"),
                                Path.Combine(Local, "CrashDumps")],
            },
        };

        // Only browsers with an existing cache folder or executable produce a category, so the
        // list length varies between machines.
        categorias.AddRange(CategoriasNavegador());

        categorias.Add(new()
        {
            Id = "registros", Nombre = "Registros antiguos de Windows", Admin = true, Elegida = true,
            Patron = "*.log", Descripcion = "Registros de instalación y mantenimiento con más de 14 días.",
            Antiguedad = TimeSpan.FromDays(14),
            Raices = () => [Path.Combine(Win, "Logs", "CBS"), Path.Combine(Win, "Logs", "DISM"), Path.Combine(Win, "Panther")],
        });

        categorias.Add(new()
        {
            Id = "shaders", Nombre = "Caché de sombreadores (shaders)",
            Descripcion = "Útil si un juego tiene tirones tras actualizar el driver de video. La primera partida carga un poco más lenta.",
            Raices = () => [Path.Combine(Local, "D3DSCache"),
                            Path.Combine(Local, "NVIDIA", "DXCache"), Path.Combine(Local, "NVIDIA", "GLCache"),
                            Path.Combine(Local, "AMD", "DxCache"), Path.Combine(Local, "AMD", "DxcCache"), Path.Combine(Local, "AMD", "VkCache"),
                            Path.Combine(Local, "Intel", "ShaderCache")],
        });

        categorias.Add(new()
        {
            Id = "volcados", Nombre = "Volcados de memoria", Admin = true,
            Descripcion = "Archivos de pantallazos azules. Bórralos si el equipo ya funciona bien.",
            Raices = () => [Path.Combine(Win, "Minidump"), Path.Combine(Win, "LiveKernelReports")],
        });

        // No Raices is set here. Medir and Limpiar branch on EsPapelera before they ever call
        // RaicesValidas.
        categorias.Add(new()
        {
            Id = "papelera", Nombre = "Papelera de reciclaje", EsPapelera = true,
            Descripcion = "Vacía la Papelera de todas las unidades. Lo que está ahí ya no se podrá recuperar.",
        });

        return categorias;
    }

    /// <summary>
    /// Lazy iterator, evaluated when AddRange enumerates it. Each tuple pairs candidate cache
    /// folders with candidate executable paths. A category is produced when at least one cache
    /// folder exists or an executable is found.
    /// </summary>
    static IEnumerable<CategoriaLimpieza> CategoriasNavegador()
    {
        var archivosPrograma = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        var archivosProgramaX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);

        var navegadores = new (string Id, string Nombre, IEnumerable<string> Raices, string[] Ejecutables)[]
        {
            ("chrome", "Google Chrome", CachesChromium(["Google", "Chrome"]),
             [Path.Combine(archivosPrograma, "Google", "Chrome", "Application", "chrome.exe"),
              Path.Combine(archivosProgramaX86, "Google", "Chrome", "Application", "chrome.exe")]),
            ("edge", "Microsoft Edge", CachesChromium(["Microsoft", "Edge"]),
             [Path.Combine(archivosProgramaX86, "Microsoft", "Edge", "Application", "msedge.exe"),
              Path.Combine(archivosPrograma, "Microsoft", "Edge", "Application", "msedge.exe")]),
            ("brave", "Brave", CachesChromium(["BraveSoftware", "Brave-Browser"]),
             [Path.Combine(archivosPrograma, "BraveSoftware", "Brave-Browser", "Application", "brave.exe"),
              Path.Combine(Local, "BraveSoftware", "Brave-Browser", "Application", "brave.exe")]),
            ("vivaldi", "Vivaldi", CachesChromium(["Vivaldi"]),
             [Path.Combine(Local, "Vivaldi", "Application", "vivaldi.exe"),
              Path.Combine(archivosPrograma, "Vivaldi", "Application", "vivaldi.exe")]),
            ("opera", "Opera",
             Carpetas(Path.Combine(Local, "Opera Software")).Select(p => Path.Combine(p, "Cache")),
             [Path.Combine(Local, "Programs", "Opera", "launcher.exe"),
              Path.Combine(archivosPrograma, "Opera", "launcher.exe")]),

            ("firefox", "Mozilla Firefox",
             Carpetas(Path.Combine(Local, "Mozilla", "Firefox", "Profiles")).Select(p => Path.Combine(p, "cache2")),
             [Path.Combine(archivosPrograma, "Mozilla Firefox", "firefox.exe"),
              Path.Combine(archivosProgramaX86, "Mozilla Firefox", "firefox.exe")]),
        };

        foreach (var (id, nombre, lugares, ejecutables) in navegadores)
        {
            // The existing roots are computed once and captured, so this category's Raices lambda
            // returns that snapshot. Fixed categories instead rebuild their paths on every call.
            var raices = lugares.Where(Directory.Exists).ToArray();
            // The first existing executable becomes the icon source, so the order of the paths in
            // each tuple decides which install is preferred.
            var icono = ejecutables.FirstOrDefault(File.Exists);
            if (raices.Length == 0 && icono is null) continue;

            yield return new CategoriaLimpieza
            {
                Id = $"navegador-{id}", Nombre = $"Caché de {nombre}", ArchivoIcono = icono,
                Descripcion = "Archivos de caché del navegador. Cierra el navegador para liberar los archivos en uso.",
                Raices = () => raices,
            };
        }
    }

    /// <summary>Carpetas de caché de cada perfil de un navegador basado en Chromium.</summary>
    internal static IEnumerable<string> CachesChromium(string[] marca)
    {
        // The spread builds, for example, Local\Google\Chrome\User Data from the marca ["Google",
        // "Chrome"].
        var raiz = Path.Combine([Local, .. marca, "User Data"]);
        // Every immediate subfolder of User Data is treated as a profile. The combined paths that
        // do not exist are dropped by the Directory.Exists filter in CategoriasNavegador.
        foreach (var perfil in Carpetas(raiz))
            foreach (var cache in new[] { Path.Combine("Cache", "Cache_Data"), "Code Cache", "GPUCache" })
                yield return Path.Combine(perfil, cache);
    }

    /// <summary>
    /// Returns immediate subdirectories only. A missing folder, an I/O error or denied access all
    /// yield an empty array.
    /// </summary>
    static string[] Carpetas(string ruta)
    {
        try { return Directory.Exists(ruta) ? Directory.GetDirectories(ruta) : []; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>Raíces existentes, sin enlaces ajenos y que no son la raíz de una unidad.</summary>
    static IEnumerable<DirectoryInfo> RaicesValidas(CategoriaLimpieza c)
    {
        // Windows paths are case-insensitive, so duplicates differing only in case are collapsed.
        // Otherwise the same files would be measured and deleted twice.
        foreach (var ruta in c.Raices().Distinct(StringComparer.OrdinalIgnoreCase))
        {
            DirectoryInfo raiz;
            try
            {
                raiz = new DirectoryInfo(ruta);
                // A null Parent means the path is a drive root such as C:\, which is never used as
                // a root. Reparse-point roots are also skipped so a link cannot redirect the
                // cleanup.
                if (!raiz.Exists || (raiz.Attributes & FileAttributes.ReparsePoint) != 0 || raiz.Parent is null)
                    continue;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { continue; }

            yield return raiz;
        }
    }

    /// <summary>
    /// Archivos de la categoría con su ventana de antigüedad.
    /// </summary>
    /// <remarks>
    /// Se usa la fecha de escritura en UTC: `LastWriteTime` deriva de ella y puede ser otra
    /// con el cambio de hora de verano.
    /// </remarks>
    static IEnumerable<FileInfo> Archivos(CategoriaLimpieza c)
    {
        // With Antiguedad of 14 days, a log written 13 days ago is later than limite and is kept,
        // while one from 15 days ago is yielded.
        var limite = DateTime.UtcNow - c.Antiguedad;

        foreach (var raiz in RaicesValidas(c))
        {
            IEnumerable<FileInfo> archivos;
            // EnumerateFiles is lazy, so this catch only covers starting the walk. Errors raised
            // while iterating propagate to the caller, which is why Medir wraps its loop in an
            // outer catch.
            try { archivos = raiz.EnumerateFiles(c.Patron, Opciones); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { continue; }

            foreach (var f in archivos)
                if (f.LastWriteTimeUtc <= limite) yield return f;
        }
    }

    // --- Papelera de reciclaje ----------------------------------------------------------

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHQUERYRBINFO { public int cbSize; public long i64Size; public long i64NumItems; }

    /// <summary>
    /// Both shell32 calls return an HRESULT, where 0 means success. A null root string makes them
    /// act on the bins of all drives.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHQueryRecycleBin(string? raiz, ref SHQUERYRBINFO info);

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern int SHEmptyRecycleBin(IntPtr ventana, string? raiz, uint opciones);

    /// <summary>
    /// The three flags are OR-ed in Limpiar so emptying runs with no confirmation prompt, no
    /// progress window and no sound.
    /// </summary>
    const uint SHERB_NOCONFIRMATION = 0x1;
    const uint SHERB_NOPROGRESSUI = 0x2;
    const uint SHERB_NOSOUND = 0x4;

    // --- Medición y limpieza ------------------------------------------------------------

    public static void Medir(CategoriaLimpieza c)
    {
        // Unavailable categories report zero so stale values from an earlier measurement do not
        // linger.
        if (!c.Disponible) { c.Bytes = 0; c.Archivos = 0; return; }

        if (c.EsPapelera)
        {
            // cbSize must hold the struct size before the call, or the shell rejects the request.
            var info = new SHQUERYRBINFO { cbSize = Marshal.SizeOf<SHQUERYRBINFO>() };
            var ok = SHQueryRecycleBin(null, ref info) == 0;
            c.Bytes = ok ? info.i64Size : 0;
            // The item count is a 64-bit value clamped to int.MaxValue before the cast so it
            // cannot wrap to a negative number.
            c.Archivos = ok ? (int)Math.Min(int.MaxValue, info.i64NumItems) : 0;
            return;
        }

        long bytes = 0; int archivos = 0;

        try
        {
            foreach (var f in Archivos(c))
            {
                // Length can throw if the file vanished after enumeration. That file is then left
                // out of both totals.
                try { bytes += f.Length; archivos++; }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }

        // Files that failed to read are simply absent from these totals. Likewise, a walk
        // interrupted by an outer exception keeps whatever was counted up to that point.
        c.Bytes = bytes;
        c.Archivos = archivos;
    }

    public static ResultadoLimpieza Limpiar(CategoriaLimpieza c)
    {
        if (!c.Disponible) return new ResultadoLimpieza(0, 0, 0);

        if (c.EsPapelera)
        {
            // The bin is measured first because after emptying its size reads as zero, and the
            // result must report what was removed.
            Medir(c);
            var tamano = c.Bytes;      // capturado antes de vaciarla
            var items = c.Archivos;
            var hr = SHEmptyRecycleBin(IntPtr.Zero, null, SHERB_NOCONFIRMATION | SHERB_NOPROGRESSUI | SHERB_NOSOUND);
            // On failure, all measured items are reported in the third field and nothing counts as
            // recovered.
            return hr == 0
                ? new ResultadoLimpieza(items, tamano, 0)
                : new ResultadoLimpieza(0, 0, items);   // ninguna salió bien pese a detectarla
        }

        int borrados = 0, enUso = 0;
        long recuperado = 0;

        // Se materializa antes de borrar; si no, la enumeración pierde el cursor.
        foreach (var f in Archivos(c).ToList())
        {
            try
            {
                // Recuperado grows only after Delete succeeds, so a file that fails to delete adds
                // nothing to the recovered bytes.
                var tamano = f.Length;
                // A read-only file makes Delete throw UnauthorizedAccessException, so the
                // attribute is cleared first. Any I/O or access error is counted in enUso, not
                // only files locked by another process.
                if ((f.Attributes & FileAttributes.ReadOnly) != 0)
                    f.Attributes &= ~FileAttributes.ReadOnly;
                f.Delete();
                borrados++;
                recuperado += tamano;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { enUso++; }
        }

        // Empty folders are removed only after the files are deleted, since folders holding kept
        // recent files are still non-empty and survive. The roots themselves are never deleted.
        if (c.BorrarCarpetas)
            foreach (var raiz in RaicesValidas(c))
                BorrarVacias(raiz, esRaiz: true);

        return new ResultadoLimpieza(borrados, recuperado, enUso);
    }

    /// <summary>
    /// Works depth-first and handles children before checking the parent, so a chain of nested
    /// empty folders disappears in one pass. Subfolders that are reparse points are neither entered
    /// nor deleted. An exception at any level abandons the rest of that folder but not its
    /// siblings' earlier results.
    /// </summary>
    static void BorrarVacias(DirectoryInfo carpeta, bool esRaiz)
    {
        try
        {
            foreach (var sub in carpeta.EnumerateDirectories())
            {
                if ((sub.Attributes & FileAttributes.ReparsePoint) != 0) continue;
                BorrarVacias(sub, esRaiz: false);
            }
            // EnumerateFileSystemInfos sees both files and subfolders, so a folder is deleted only
            // when nothing at all remains in it.
            if (!esRaiz && !carpeta.EnumerateFileSystemInfos().Any())
                carpeta.Delete();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
