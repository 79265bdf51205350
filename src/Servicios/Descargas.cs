/*
 * Installs programs from a fixed catalog and finds hardware drivers, with one shared HttpClient
 * serving page scrapes, API lookups and file downloads. Instalar tries winget first when the entry
 * has a package id and winget answers. Otherwise it resolves the entry's download link on demand,
 * streams the file with Bajar into the user's Downloads\NorvoLio folder and passes it to
 * InstalarArchivo. InstalarArchivo runs an installer only after Firma has checked its Authenticode
 * signature through WinVerifyTrust and, when a publisher is given, matched the signer's name
 * against it. BuscarDrivers builds driver entries from WMI data, and the NVIDIA and AMD entries
 * carry resolvers that fill in the link and status later.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace KitRendimiento.Servicios;

/// <summary>
/// Descarga e instala programas y drivers desde fuentes oficiales. Cada instalador se verifica
/// con su firma digital antes de ejecutarse: si el certificado no es válido o no es del
/// fabricante esperado, no se instala nada.
/// </summary>
public static class Descargas
{
    // Un cliente para toda la app: cada HttpClient nuevo abre conexiones TCP/TLS desde cero.
    private static readonly HttpClient Http = Crear();

    /// <summary>
    /// Builds the single client used by Texto and Bajar, so every request shares its handler,
    /// redirect policy, timeout and User-Agent.
    /// </summary>
    private static HttpClient Crear()
    {
        // Redirects are followed automatically, up to 8 hops, so short or "latest" links arrive at
        // the real file. Bajar depends on this to read the final address from the response.
        var h = new HttpClient(new HttpClientHandler
        {
            AllowAutoRedirect = true,
            MaxAutomaticRedirections = 8
        });
        // The 30-minute limit replaces the default 100 seconds, which large installers could
        // exceed.
        h.Timeout = TimeSpan.FromMinutes(30);
        // Algunos sitios rechazan los pedidos sin agente de usuario de navegador.
        h.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64) NorvoLio");
        return h;
    }

    /// <summary>
    /// Downloads always land in the user's Downloads\NorvoLio folder. Bajar creates it if needed.
    /// </summary>
    public static string Carpeta => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "NorvoLio");

    /// <summary>
    /// Fetches a page or API response as one string, using the shared client's redirect and header
    /// settings. A non-success status throws, which ends whichever resolver or lookup called it.
    /// </summary>
    private static async Task<string> Texto(string url) => await Http.GetStringAsync(url);

    // Catálogo de programas: nombre exacto con el que aparecen en "programas instalados" y
    // cómo se instalan. Las direcciones de descarga directa son permanentes (el link aparece
    // en cada página oficial); si alguna cambia, el programa se instala igual con winget o
    // lleva el enlace para ir a la página oficial.
    /// <summary>
    /// Wraps a fixed link so it has the same lazy resolver shape as the entries that scrape a page
    /// or call an API.
    /// </summary>
    private static Func<Task<string?>> Fija(string url) => () => Task.FromResult<string?>(url);

    /// <summary>
    /// Each resolver is only a delegate, so no page is scraped and no API is called until Instalar
    /// needs that entry's link. A network or parse failure in one resolver therefore only affects
    /// that one install. Entries whose resolver is null can only be installed through winget or
    /// opened through their page link.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<ProgramaCatalogo> Catalogo { get; } = new[]
    {
        // ---- Navegadores
        new ProgramaCatalogo("chrome", "Google Chrome", "Navegadores", "Navegador de Google.",
            "Google.Chrome", "Google Chrome", "Google LLC", "/qn", "https://www.google.com/chrome/",
            Fija("https://dl.google.com/dl/chrome/install/googlechromestandaloneenterprise64.msi")),
        new ProgramaCatalogo("firefox", "Mozilla Firefox", "Navegadores", "Navegador de código abierto.",
            "Mozilla.Firefox", "Mozilla Firefox", "Mozilla Corporation", "/S",
            "https://www.mozilla.org/es-CL/firefox/new/",
            Fija("https://download.mozilla.org/?product=firefox-latest-ssl&os=win64&lang=es-CL")),
        new ProgramaCatalogo("brave", "Brave", "Navegadores", "Navegador con bloqueo de anuncios.",
            "Brave.Brave", "Brave", "Brave Software", "/silent /install", "https://brave.com/es/download/",
            Fija("https://laptop-updates.brave.com/latest/winx64")),
        new ProgramaCatalogo("operagx", "Opera GX", "Navegadores", "Navegador para jugadores con límites de RAM y CPU.",
            "Opera.OperaGX", "Opera GX", null, null, "https://www.opera.com/es-419/gx", null),

        // ---- Comunicación
        new ProgramaCatalogo("discord", "Discord", "Comunicación", "Voz y chat para jugar.",
            "Discord.Discord", "Discord", "Discord Inc.", "-s", "https://discord.com/download",
            Fija("https://discord.com/api/downloads/distributions/app/installers/latest?channel=stable&platform=win&arch=x64")),
        new ProgramaCatalogo("zoom", "Zoom", "Comunicación", "Videollamadas.",
            "Zoom.Zoom", "Zoom", "Zoom", "/qn", "https://zoom.us/download",
            Fija("https://zoom.us/client/latest/ZoomInstallerFull.msi?archType=x64")),
        new ProgramaCatalogo("teams", "Microsoft Teams", "Comunicación", "Reuniones y chat de trabajo.",
            "Microsoft.Teams", "Microsoft Teams", null, null, "https://www.microsoft.com/es-cl/microsoft-teams/download-app", null),
        new ProgramaCatalogo("telegram", "Telegram", "Comunicación", "Mensajería.",
            "Telegram.TelegramDesktop", "Telegram", null, null, "https://desktop.telegram.org/", null),

        // ---- Juegos
        new ProgramaCatalogo("steam", "Steam", "Juegos", "Tienda y biblioteca de Valve.",
            "Valve.Steam", "Steam", "Valve", "/S", "https://store.steampowered.com/about/",
            Fija("https://cdn.akamai.steamstatic.com/client/installer/SteamSetup.exe")),
        new ProgramaCatalogo("epic", "Epic Games Launcher", "Juegos", "Fortnite y juegos gratis semanales.",
            "EpicGames.EpicGamesLauncher", "Epic Games Launcher", "Epic Games", "/qn",
            "https://store.epicgames.com/es-ES/download",
            Fija("https://launcher-public-service-prod06.ol.epicgames.com/launcher/api/installer/download/EpicGamesLauncherInstaller.msi")),
        new ProgramaCatalogo("ea", "EA app", "Juegos", "Juegos de Electronic Arts.",
            "ElectronicArts.EADesktop", "EA app", null, null, "https://www.ea.com/es-es/ea-app", null),
        new ProgramaCatalogo("ubisoft", "Ubisoft Connect", "Juegos", "Juegos de Ubisoft.",
            "Ubisoft.Connect", "Ubisoft Connect", null, null, "https://ubisoftconnect.com/", null),
        new ProgramaCatalogo("battlenet", "Battle.net", "Juegos", "Juegos de Blizzard y Call of Duty.",
            "Blizzard.BattleNet", "Battle.net", null, null, "https://download.battle.net/", null),
        new ProgramaCatalogo("gog", "GOG GALAXY", "Juegos", "Juegos sin DRM.",
            "GOG.Galaxy", "GOG GALAXY", null, null, "https://www.gog.com/galaxy", null),

        // ---- Multimedia
        new ProgramaCatalogo("vlc", "VLC", "Multimedia", "Reproduce cualquier video o audio.",
            "VideoLAN.VLC", "VLC media player", "VideoLAN", "/S", "https://www.videolan.org/vlc/",
            async () => { var m = Regex.Match(await Texto("https://get.videolan.org/vlc/last/win64/"), @"vlc-[\d.]+-win64\.exe"); return m.Success ? "https://get.videolan.org/vlc/last/win64/" + m.Value : null; }),
        new ProgramaCatalogo("obs", "OBS Studio", "Multimedia", "Grabar y transmitir.",
            "OBSProject.OBSStudio", "OBS Studio", "OBS Project", "/S", "https://obsproject.com/es/download",
            async () => { using var doc = JsonDocument.Parse(await Texto("https://api.github.com/repos/obsproject/obs-studio/releases/latest")); return doc.RootElement.GetProperty("assets").EnumerateArray().Select(a => a.GetProperty("browser_download_url").GetString()).FirstOrDefault(u => u != null && Regex.IsMatch(u, @"Windows-x64-Installer\.exe$")); }),
        new ProgramaCatalogo("spotify", "Spotify", "Multimedia", "Música.",
            "Spotify.Spotify", "Spotify", null, null, "https://www.spotify.com/cl/download/windows/", null),
        new ProgramaCatalogo("audacity", "Audacity", "Multimedia", "Editar audio.",
            "Audacity.Audacity", "Audacity", null, null, "https://www.audacityteam.org/download/", null),
        new ProgramaCatalogo("klite", "K-Lite Codec Pack", "Multimedia", "Códecs de video.",
            "CodecGuide.K-LiteCodecPack.Standard", "K-Lite Codec Pack", null, null, "https://codecguide.com/download_k-lite_codec_pack_standard.htm", null),

        // ---- Componentes que piden los juegos
        new ProgramaCatalogo("vcx64", "Visual C++ 2015-2022 (x64)", "Componentes", "Evita errores de MSVCP140.dll en juegos y programas.",
            "Microsoft.VCRedist.2015+.x64", "Microsoft Visual C++ 2015-2022 Redistributable (x64)", "Microsoft Corporation", "/install /quiet /norestart", null,
            Fija("https://aka.ms/vs/17/release/vc_redist.x64.exe")),
        new ProgramaCatalogo("vcx86", "Visual C++ 2015-2022 (x86)", "Componentes", "La versión de 32 bits que piden los juegos antiguos.",
            "Microsoft.VCRedist.2015+.x86", "Microsoft Visual C++ 2015-2022 Redistributable (x86)", "Microsoft Corporation", "/install /quiet /norestart", null,
            Fija("https://aka.ms/vs/17/release/vc_redist.x86.exe")),
        new ProgramaCatalogo("directx", "DirectX (componentes antiguos)", "Componentes", "d3dx9, xinput y otros que piden juegos antiguos.",
            "Microsoft.DirectX", "DirectX", "Microsoft Corporation", "/Q", null,
            Fija("https://download.microsoft.com/download/1/7/1/1718CCC4-6315-4D8E-9543-8E28A4E18C4C/dxwebsetup.exe")),
        new ProgramaCatalogo("net8", ".NET Desktop Runtime 8", "Componentes", "Lo piden muchos programas modernos.",
            "Microsoft.DotNet.DesktopRuntime.8", "Microsoft Windows Desktop Runtime - 8", "Microsoft Corporation", "/install /quiet /norestart", null,
            Fija("https://aka.ms/dotnet/8.0/windowsdesktop-runtime-win-x64.exe")),

        // ---- Utilidades
        new ProgramaCatalogo("7zip", "7-Zip", "Utilidades", "Abrir ZIP, RAR y 7z.",
            "7zip.7zip", "7-Zip", null, null, "https://www.7-zip.org/", null),
        new ProgramaCatalogo("powertoys", "PowerToys", "Utilidades", "Herramientas extra de Microsoft.",
            "Microsoft.PowerToys", "PowerToys", null, null, "https://learn.microsoft.com/es-es/windows/powertoys/install", null),
        new ProgramaCatalogo("notepadpp", "Notepad++", "Utilidades", "Editor de texto.",
            "Notepad++.Notepad++", "Notepad++", null, null, "https://notepad-plus-plus.org/downloads/", null),
        new ProgramaCatalogo("sharex", "ShareX", "Utilidades", "Capturas y grabación de pantalla.",
            "ShareX.ShareX", "ShareX", null, null, "https://getsharex.com/", null),

        // ---- Diagnóstico
        new ProgramaCatalogo("cpuz", "CPU-Z", "Diagnóstico", "Detalle del procesador y la RAM.",
            "CPUID.CPU-Z", "CPU-Z", null, null, "https://www.cpuid.com/softwares/cpu-z.html", null),
        new ProgramaCatalogo("gpuz", "GPU-Z", "Diagnóstico", "Detalle de la tarjeta de video.",
            "TechPowerUp.GPU-Z", "GPU-Z", null, null, "https://www.techpowerup.com/gpuz/", null),
        new ProgramaCatalogo("cdi", "CrystalDiskInfo", "Diagnóstico", "Salud S.M.A.R.T. de los discos.",
            "CrystalDewWorld.CrystalDiskInfo", "CrystalDiskInfo", null, null, "https://crystalmark.info/en/software/crystaldiskinfo/", null),
        new ProgramaCatalogo("mbam", "Malwarebytes", "Diagnóstico", "Segunda opinión contra malware.",
            "Malwarebytes.Malwarebytes", "Malwarebytes", null, null, "https://www.malwarebytes.com/es/mwb-download", null),

        // ---- Oficina
        new ProgramaCatalogo("libreoffice", "LibreOffice", "Oficina", "Documentos, planillas y presentaciones gratis.",
            "TheDocumentFoundation.LibreOffice", "LibreOffice", null, null, "https://es.libreoffice.org/descarga/", null),
        new ProgramaCatalogo("acrobat", "Adobe Acrobat Reader", "Oficina", "Leer y firmar PDF.",
            "Adobe.Acrobat.Reader.64-bit", "Adobe Acrobat", null, null, "https://get.adobe.com/es/reader/", null),
        new ProgramaCatalogo("sumatra", "SumatraPDF", "Oficina", "Lector de PDF liviano.",
            "SumatraPDF.SumatraPDF", "SumatraPDF", null, null, "https://www.sumatrapdfreader.org/download-free-pdf-viewer", null),
    };

    /// <summary>
    /// Caches the winget probe: null means not yet checked, and true or false is the result reused
    /// by every later call in this process.
    /// </summary>
    private static bool? _winget;

    public static bool HayWinget()
    {
        // After the first call no new process is started, so a winget installed while the app is
        // running is not noticed until restart.
        if (_winget != null) return _winget.Value;
        try
        {
            // Runs "winget --version" without a window and redirects its output. A missing
            // executable makes Process.Start throw, which the catch turns into false.
            using var p = Process.Start(new ProcessStartInfo("winget", "--version")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true });
            if (p == null) { _winget = false; return false; }
            // The output is read to the end before waiting, so winget cannot block on a full pipe
            // while the probe waits for it to exit.
            p.StandardOutput.ReadToEnd();
            // Waits at most 10 seconds. If winget is still running, reading ExitCode throws, and
            // the catch records false.
            p.WaitForExit(10000);
            _winget = p.ExitCode == 0;
        }
        catch { _winget = false; }
        return _winget.Value;
    }

    /// <summary>Estado del catálogo en esta PC (instalado/no) comparando por el nombre exacto del registro.</summary>
    public static List<FilaPrograma> Filas()
    {
        // Loads the installed program names once, so the catalog scan below does not read the
        // installed-programs list again for each entry.
        var instalados = Aplicaciones.Leer().Select(a => a.Nombre).ToList();
        // An entry counts as installed when any installed name starts with its Detectar text,
        // ignoring case. For example, "Microsoft Windows Desktop Runtime - 8" matches "Microsoft
        // Windows Desktop Runtime - 8.0.x (x64)". Estado is "Instalado" or an empty string.
        return Catalogo.Select(p => new FilaPrograma
        {
            Programa = p,
            Instalado = instalados.Any(n => n.StartsWith(p.Detectar, StringComparison.OrdinalIgnoreCase)),
        }).Select(f => { f.Estado = f.Instalado ? "Instalado" : ""; return f; }).ToList();
    }

    /// <summary>
    /// Instala un programa: primero con winget cuando existe el id en el repositorio oficial
    /// (winget verifica el hash y la firma del instalador), si no, baja el instalador oficial
    /// y lo comprueba con su firma digital antes de ejecutarlo.
    /// </summary>
    public static async Task<string> Instalar(ProgramaCatalogo p, IProgress<string> avance, CancellationToken cancelar)
    {
        // winget is tried only when the entry has a package id and the probe succeeded. Otherwise
        // control goes straight to the direct download.
        if (p.Winget != null && HayWinget())
        {
            avance.Report("Instalando con winget…");
            // The id is matched exactly against the winget source only, and runs silently with
            // agreements pre-accepted, so no prompt can stall the hidden process.
            var (codigo, salida) = await Ejecutar("winget",
                $"install --id {p.Winget} --exact --source winget --silent --accept-package-agreements --accept-source-agreements --disable-interactivity", cancelar);
            // Exit code 0 ends the method here, and the direct download is skipped.
            if (codigo == 0) return "Instalado.";
            // Either the English "already installed" text in stdout or that one specific exit code
            // counts as success without reinstalling.
            if (salida.Contains("already installed", StringComparison.OrdinalIgnoreCase) || codigo == -1978335189)
                return "Ya estaba instalado.";
            // A failed winget attempt without a direct link reports winget's exit code in hex.
            // With a link, the method continues to the download path below.
            if (p.Url == null) throw new InvalidOperationException($"winget no pudo instalarlo (código {codigo:X}).");
        }
        // Reached when winget is unavailable, when the entry has no winget id, or when winget
        // failed but a resolver exists.
        if (p.Url == null) throw new InvalidOperationException("Sin descarga directa: usa la página oficial.");
        // Runs the resolver now. A null result, such as VLC's listing having no matching file
        // name, becomes an error instead of a download.
        var enlace = (await p.Url()) ?? throw new InvalidOperationException("El fabricante no publicó el enlace de descarga.");
        // No referer is sent for catalog downloads. The returned path points at the finished file,
        // never at the .parcial copy.
        var archivo = await Bajar(enlace, null, avance, cancelar);
        // The catalog's publisher and silent-install arguments are passed on, so the signature
        // check uses that entry's expected signer.
        await InstalarArchivo(archivo, p.Editor, p.Argumentos, avance);
        return "Instalado desde el servidor oficial.";
    }

    /// <summary>Actualiza todos los programas que winget conoce como tales.</summary>
    public static async Task<string> ActualizarTodo(CancellationToken cancelar)
    {
        // Upgrades every package winget knows, including ones whose installed version it cannot
        // determine. stdout is captured but not used.
        var (codigo, salida) = await Ejecutar("winget",
            "upgrade --all --silent --accept-package-agreements --accept-source-agreements --disable-interactivity --include-unknown", cancelar);
        // Any non-zero code is reported in hex as a partial failure. The method does not tell
        // which packages failed.
        return codigo == 0 ? "Programas actualizados." : $"winget terminó con código {codigo:X}: algunos programas no se pudieron actualizar.";
    }

    /// <summary>
    /// Starts a process with hidden output and returns its exit code with its full stdout.
    /// Process.Start returning null becomes an exception.
    /// </summary>
    private static async Task<(int Codigo, string Salida)> Ejecutar(string exe, string args, CancellationToken cancelar)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        }) ?? throw new InvalidOperationException("No se pudo iniciar " + exe + ".");
        // Both outputs are read while the process runs. Waiting for exit first can deadlock once
        // winget fills a pipe buffer. Cancelling ends winget and what it started.
        var salida = p.StandardOutput.ReadToEndAsync(cancelar);
        // stderr is drained so that pipe cannot fill up, but its text is discarded, so only stdout
        // reaches callers.
        _ = p.StandardError.ReadToEndAsync(cancelar);
        // On cancellation the whole process tree is killed before the exception is rethrown, so no
        // winget child keeps installing after the user cancels.
        try { await p.WaitForExitAsync(cancelar); }
        catch (OperationCanceledException) { p.Kill(true); throw; }
        // ExitCode is read only after the process has exited, and stdout is awaited last because
        // the reader finishes only when the stream closes.
        return (p.ExitCode, await salida);
    }

    /// <summary>
    /// Baja el archivo a Descargas\NorvoLio. El nombre se toma del enlace final (después de
    /// cualquier redirección) o del encabezado Content-Disposition; nunca se deja un .exe sin
    /// extensión: NorvoLio.exe obligaba a Windows a "buscar una aplicación" y dejaba la
    /// descarga bloqueada aunque ya estuviera bajada.
    /// </summary>
    public static async Task<string> Bajar(string url, string? referer, IProgress<string> avance, CancellationToken cancelar)
    {
        // Creates Downloads\NorvoLio on first use. The call does nothing if the folder already
        // exists.
        Directory.CreateDirectory(Carpeta);
        using var pedido = new HttpRequestMessage(HttpMethod.Get, url);
        // Only some drivers send a referer, such as the AMD entry, presumably because those sites
        // expect a request coming from their own domain.
        if (referer != null) pedido.Headers.Referrer = new Uri(referer);
        // ResponseHeadersRead returns as soon as headers arrive, so the body is streamed in chunks
        // below instead of being buffered in memory. A non-success status throws at the next line.
        using var r = await Http.SendAsync(pedido, HttpCompletionOption.ResponseHeadersRead, cancelar);
        r.EnsureSuccessStatusCode();

        // RequestUri on the response's request is the address after redirects. The check rejects a
        // chain that ends on plain http even when the starting link was https.
        var final = r.RequestMessage?.RequestUri ?? new Uri(url);
        if (final.Scheme != Uri.UriSchemeHttps)
            throw new InvalidOperationException("La descarga no usa una conexión segura.");

        // The file name comes from Content-Disposition first (the encoded filename* form, then the
        // plain form), then from the last path segment of the final URL. For example,
        // ".../SteamSetup.exe" gives "SteamSetup.exe".
        var nombre = r.Content.Headers.ContentDisposition?.FileNameStar
                     ?? r.Content.Headers.ContentDisposition?.FileName
                     ?? Path.GetFileName(final.LocalPath);
        // Splitting on invalid file-name characters and joining the pieces deletes those
        // characters. Quotes around a Content-Disposition name are trimmed first.
        nombre = string.Concat(nombre.Trim('"').Split(Path.GetInvalidFileNameChars()));
        // Names without .exe or .msi get an extension. For example, a final path ending in
        // "winx64" becomes "winx64.exe", or "winx64.msi" when the server labels the body
        // application/x-ole-storage.
        if (!Regex.IsMatch(nombre, @"\.(exe|msi)$", RegexOptions.IgnoreCase))
            nombre += r.Content.Headers.ContentType?.MediaType == "application/x-ole-storage" ? ".msi" : ".exe";

        var destino = Path.Combine(Carpeta, nombre);
        // Data is written to "<name>.parcial" and renamed only when the download completes. A
        // cancelled or failed download leaves only the .parcial file, never a truncated file under
        // the final name.
        var temporal = destino + ".parcial";
        var total = r.Content.Headers.ContentLength;
        using (var origen = await r.Content.ReadAsStreamAsync(cancelar))
        using (var archivo = File.Create(temporal))
        {
            // Reads in 1 MiB chunks. ReadAsync returning 0 marks the end of the body.
            var buffer = new byte[1024 * 1024];
            long leidos = 0;
            var reloj = Stopwatch.StartNew();
            int n;
            while ((n = await origen.ReadAsync(buffer, cancelar)) > 0)
            {
                await archivo.WriteAsync(buffer.AsMemory(0, n), cancelar);
                leidos += n;
                // Progress is reported at most about every 400 ms, however small the chunks are,
                // so the UI is not flooded.
                if (reloj.ElapsedMilliseconds > 400)
                {
                    reloj.Restart();
                    // The percentage uses integer math on the byte counts. For example, 50 MiB of
                    // 200 MiB gives 50*100/200 = 25 %. Without a known positive length, only the
                    // downloaded amount is shown.
                    avance.Report(total is > 0
                        ? $"Descargando {Formato.Bytes(leidos)} de {Formato.Bytes(total.Value)} ({leidos * 100 / total.Value} %)…"
                        : $"Descargando {Formato.Bytes(leidos)}…");
                }
            }
        }
        // The rename overwrites any earlier download with the same name, so a repeated install
        // replaces the old installer.
        File.Move(temporal, destino, true);
        return destino;
    }

    // --- Verificación de firma digital (Authenticode) vía wintrust.dll.
    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid accion, ref WINTRUST_DATA datos);

    /// <summary>
    /// Sequential layout and Unicode strings make the struct match the native file-info struct that
    /// WinVerifyTrust reads through WINTRUST_DATA.pFile.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        /// <summary>
        /// Set to the marshalled size so the native side can tell which struct version it received.
        /// </summary>
        public uint cbStruct;
        /// <summary>
        /// Marshalled as a wide native string when the struct is copied to unmanaged memory in
        /// Firma.
        /// </summary>
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    /// <summary>
    /// Field order mirrors the native WINTRUST_DATA. Firma sets only the size, UI mode, union
    /// choice, file pointer and provider flags, and leaves every other field zero.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        /// <summary>
        /// UI mode 2 keeps the check silent, so no trust dialog appears.
        /// </summary>
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        /// <summary>
        /// Union choice 1 tells WinVerifyTrust that pFile holds a file-info pointer.
        /// </summary>
        public uint dwUnionChoice;
        public IntPtr pFile;
        /// <summary>
        /// Left at zero, so no verification state is kept and hWVTStateData stays unused.
        /// </summary>
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    /// <summary>Nombre del firmante si el archivo tiene una firma digital válida; null si no.</summary>
    public static string? Firma(string archivo)
    {
        // The size field is filled from the managed layout, and the path points at the downloaded
        // file.
        var info = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = archivo };
        // WINTRUST_DATA needs a pointer to the file info, so the struct is copied into unmanaged
        // memory. The finally block frees that memory, and DestroyStructure first releases the
        // native copy of the path string.
        var pInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            // false because the freshly allocated block holds no earlier structure whose fields
            // would need freeing.
            Marshal.StructureToPtr(info, pInfo, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2 /*WTD_UI_NONE*/, dwUnionChoice = 1 /*WTD_CHOICE_FILE*/,
                pFile = pInfo,
                dwProvFlags = 0x40 /*WTD_REVOCATION_CHECK_CHAIN*/,
            };
            var accion = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE"); // WINTRUST_ACTION_GENERIC_VERIFY_V2
            // Any non-zero result, such as an unsigned file, a broken signature or an untrusted
            // chain, is reported only as null. The caller cannot tell which of these happened.
            if (WinVerifyTrust(IntPtr.Zero, ref accion, ref data) != 0) return null;
        }
        finally { Marshal.DestroyStructure<WINTRUST_FILE_INFO>(pInfo); Marshal.FreeHGlobal(pInfo); }
        // Reached only after verification passed. It reads the signer certificate embedded in the
        // file to get the publisher name.
        using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(archivo));
        // Returns the certificate's simple name, usually its common name, which InstalarArchivo
        // compares with the expected publisher.
        return cert.GetNameInfo(X509NameType.SimpleName, false);
    }

    /// <summary>Ejecuta el instalador solo si está firmado por el editor esperado.</summary>
    public static async Task InstalarArchivo(string archivo, string? editor, string? argumentos, IProgress<string> avance)
    {
        // The signature is checked before anything runs, and every failure throws before a process
        // is started.
        avance.Report("Revisando la firma digital…");
        var firmante = Firma(archivo)
            ?? throw new InvalidOperationException("El instalador no tiene una firma digital válida. No se ejecutó.");
        // The match is a case-insensitive substring test. For example, a signer named "Valve
        // Corp." passes for editor "Valve". With a null editor, any validly signed file is
        // accepted.
        if (editor != null && !firmante.Contains(editor, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException($"El instalador está firmado por «{firmante}» y no por {editor}. No se ejecutó.");

        avance.Report("Instalando (firmado por " + firmante + ")…");
        // MSI packages go through msiexec with /i and the quoted path, and /norestart is added
        // after the catalog arguments. Executables run directly with their own arguments, or with
        // none.
        var psi = archivo.EndsWith(".msi", StringComparison.OrdinalIgnoreCase)
            ? new ProcessStartInfo("msiexec.exe", $"/i \"{archivo}\" {argumentos} /norestart")
            : new ProcessStartInfo(archivo, argumentos ?? "");
        // Shell execution is needed for the runas verb to work, and it also means no output is
        // redirected.
        psi.UseShellExecute = true;
        // When App.EsAdmin is false, runas makes Windows show an elevation prompt. Declining it
        // makes Process.Start throw.
        if (!App.EsAdmin) psi.Verb = "runas";
        using var p = Process.Start(psi) ?? throw new InvalidOperationException("No se pudo iniciar el instalador.");
        // No cancellation token here, so once an installer has started the method waits until it
        // exits.
        await p.WaitForExitAsync();
        // Besides 0, two more exit codes are accepted as success. Any other code is reported with
        // its number.
        if (!(p.ExitCode is 0 or 3010 or 1641))
            throw new InvalidOperationException($"El instalador terminó con código {p.ExitCode}.");
    }

    // ---------------------------- Drivers de hardware

    /// <summary>
    /// Busca en esta PC los componentes con driver actualizable: GPU, placa madre con su
    /// enlace al soporte del fabricante, procesador y tarjeta de red/Wi-Fi. Los que se pueden
    /// bajar e instalar directo (NVIDIA, AMD) llevan Url + Editor; el resto abre la página de
    /// descarga y explica cómo instalar.
    /// </summary>
    public static async Task<List<DriverEncontrado>> BuscarDrivers()
    {
        // Entries are added in this order: GPUs, the system or board support page, a processor
        // chipset entry, then one entry per distinct Realtek physical adapter name. Realtek names
        // containing "Wireless" or "Wi-Fi" link to the wireless download page. Only NVIDIA and AMD
        // GPU entries carry resolvers. Intel entries start with a fixed Url, and the rest only
        // have a page.
        var lista = new List<DriverEncontrado>();
        var gpus = new List<string>();
        using (var q = new System.Management.ManagementObjectSearcher(
                   "SELECT Name, DriverVersion, DriverDate FROM Win32_VideoController"))
        {
            foreach (System.Management.ManagementObject o in q.Get())
            {
                var nombre = o["Name"]?.ToString() ?? "";
                // Skips unnamed adapters and names matching the Basic, Remote, Virtual, Parsec or
                // DisplayLink patterns, so only real GPUs reach the vendor checks.
                if (nombre.Length == 0 || Regex.IsMatch(nombre, "Basic|Remote|Virtual|Parsec|DisplayLink", RegexOptions.IgnoreCase)) continue;
                gpus.Add(nombre);
                var fecha = o["DriverDate"] as string;
                // DriverDate arrives as a WMI datetime string that starts with yyyyMMdd. For
                // example, "20240315000000.000000-000" becomes "15-03-2024". Shorter or non-string
                // values show "sin fecha".
                var fechaFmt = fecha is { Length: >= 8 } ? $"{fecha[6..8]}-{fecha[4..6]}-{fecha[0..4]}" : "sin fecha";
                var detalle = $"Instalado: {o["DriverVersion"]} del {fechaFmt}";
                // Vendor checks run in order, NVIDIA then AMD/Radeon then Intel, and a GPU
                // matching none of them is recorded in gpus but gets no entry. The NVIDIA resolver
                // captures this iteration's nombre, because a foreach variable is fresh on each
                // pass and each lambda keeps its own GPU name.
                if (nombre.Contains("NVIDIA", StringComparison.OrdinalIgnoreCase))
                    lista.Add(new DriverEncontrado { Componente = nombre, Detalle = detalle, Editor = "NVIDIA",
                        Pagina = "https://www.nvidia.com/es-la/drivers/",
                        Resolver = d => Nvidia(d, nombre) });
                else if (Regex.IsMatch(nombre, "AMD|Radeon", RegexOptions.IgnoreCase))
                    lista.Add(new DriverEncontrado { Componente = nombre, Detalle = detalle, Editor = "Advanced Micro Devices",
                        Referer = "https://www.amd.com/", Pagina = "https://www.amd.com/es/support/download/drivers.html",
                        Resolver = Amd });
                else if (nombre.Contains("Intel", StringComparison.OrdinalIgnoreCase))
                    lista.Add(new DriverEncontrado { Componente = nombre, Detalle = detalle + ". Se instala con el asistente oficial de Intel, que detecta el driver exacto.",
                        Editor = "Intel", Url = "https://dsadata.intel.com/installer",
                        Pagina = "https://www.intel.la/content/www/xl/es/support/detect.html" });
            }
        }

        // Placa madre y modelo del equipo → página de soporte del fabricante.
        string fabricante = "", modelo = "", placaMarca = "", placaModelo = "";
        // If WMI returns several rows, the last one's values are kept. Missing values become empty
        // strings.
        using (var q = new System.Management.ManagementObjectSearcher(
                   "SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
            foreach (System.Management.ManagementObject o in q.Get())
            { fabricante = o["Manufacturer"]?.ToString()?.Trim() ?? ""; modelo = o["Model"]?.ToString()?.Trim() ?? ""; }
        // Board maker and product are read as well. They replace the system maker below when that
        // maker is only a placeholder text.
        using (var q = new System.Management.ManagementObjectSearcher(
                   "SELECT Manufacturer, Product FROM Win32_BaseBoard"))
            foreach (System.Management.ManagementObject o in q.Get())
            { placaMarca = o["Manufacturer"]?.ToString()?.Trim() ?? ""; placaModelo = o["Product"]?.ToString()?.Trim() ?? ""; }
        // Placeholder or empty manufacturer strings mark a self-built or unbranded PC. The empty
        // case is matched by the ^$ alternative.
        bool fabricanteGenerico = Regex.IsMatch(fabricante, "System manufacturer|To Be Filled|Default string|^$", RegexOptions.IgnoreCase);
        // For example, a PC reporting "System manufacturer" with board maker "ASUSTeK COMPUTER
        // INC." is looked up by board maker, which matches ASUS. A null result means no support
        // entry is added.
        var pagFab = PaginaFabricante(fabricanteGenerico ? placaMarca : fabricante);
        if (pagFab != null)
            lista.Add(new DriverEncontrado
            {
                Componente = fabricanteGenerico ? $"Placa madre {placaMarca} {placaModelo}" : $"{fabricante} {modelo}",
                Detalle = "Chipset, audio, red, WiFi, Bluetooth, touchpad y BIOS del modelo exacto. Busca tu modelo en la página del fabricante.",
                Pagina = pagFab,
            });

        // Procesador: si es Intel, el chipset se arregla con el asistente oficial.
        string cpu = "";
        // Keeps the last processor name WMI returns, trimmed. A machine without a name leaves cpu
        // empty, and neither chipset branch fires.
        using (var q = new System.Management.ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
            foreach (System.Management.ManagementObject o in q.Get()) cpu = o["Name"]?.ToString()?.Trim() ?? "";
        // AMD processors only get a page link. An Intel processor gets the Intel assistant entry
        // unless an Intel GPU already added a dsadata link, so the assistant is not listed twice.
        if (cpu.Contains("AMD", StringComparison.OrdinalIgnoreCase))
            lista.Add(new DriverEncontrado { Componente = $"Chipset AMD ({cpu})",
                Detalle = "Mejora la administración de energía y el rendimiento del procesador Ryzen.",
                Pagina = "https://www.amd.com/es/support/download/drivers.html" });
        else if (cpu.Contains("Intel", StringComparison.OrdinalIgnoreCase) && !lista.Any(d => d.Url?.Contains("dsadata") == true))
            lista.Add(new DriverEncontrado { Componente = $"Chipset Intel ({cpu})",
                Detalle = "El asistente oficial de Intel instala chipset, WiFi, Bluetooth y red Intel.",
                Editor = "Intel", Url = "https://dsadata.intel.com/installer",
                Pagina = "https://www.intel.la/content/www/xl/es/support/detect.html" });

        // Red: el Realtek que falta y no viene con Windows conviene instalarlo.
        using (var q = new System.Management.ManagementObjectSearcher(
                   "SELECT Name FROM Win32_NetworkAdapter WHERE PhysicalAdapter = TRUE"))
        foreach (var nombre in q.Get().Cast<System.Management.ManagementObject>()
                     .Select(o => o["Name"]?.ToString() ?? "").Where(n => n.Contains("Realtek", StringComparison.OrdinalIgnoreCase)).Distinct())
            lista.Add(new DriverEncontrado { Componente = nombre,
                Detalle = "Driver de red Realtek desde su página oficial.",
                Pagina = nombre.Contains("Wireless", StringComparison.OrdinalIgnoreCase) || nombre.Contains("Wi-Fi", StringComparison.OrdinalIgnoreCase)
                    ? "https://www.realtek.com/Download/Index?cate_id=194&menu_id=297"
                    : "https://www.realtek.com/Download/List?cate_id=584" });

        // All WMI work above runs synchronously on the calling thread, and this await completes at
        // once, so the returned task is already finished.
        await Task.CompletedTask;
        // Nothing is cached, so each call queries WMI again.
        return lista;
    }

    /// <summary>Página de soporte del fabricante según la marca del equipo o la placa.</summary>
    private static string? PaginaFabricante(string marca)
    {
        // Upper-casing once lets every Contains test below ignore case.
        var m = marca.ToUpperInvariant();
        // Branches are checked top to bottom and the first matching key wins, so the order decides
        // the result when a name contains more than one key.
        return m.Contains("ACER") ? "https://www.acer.com/cl-es/support/drivers-and-manuals"
             : m.Contains("ASUS") ? "https://www.asus.com/latin/support/download-center/"
             : m.Contains("LENOVO") ? "https://pcsupport.lenovo.com/cl/es/"
             : m.Contains("HP") || m.Contains("HEWLETT") ? "https://support.hp.com/cl-es/drivers"
             : m.Contains("DELL") || m.Contains("ALIENWARE") ? "https://www.dell.com/support/home/es-cl"
             : m.Contains("MICRO-STAR") || m.Contains("MSI") ? "https://www.msi.com/support/download"
             : m.Contains("GIGABYTE") || m.Contains("AORUS") ? "https://www.gigabyte.com/Support"
             : m.Contains("ASROCK") ? "https://www.asrock.com/support/index.asp"
             : m.Contains("SAMSUNG") ? "https://www.samsung.com/cl/support/"
             : m.Contains("HUAWEI") ? "https://consumer.huawei.com/latin/support/"
             : m.Contains("TOSHIBA") || m.Contains("DYNABOOK") ? "https://support.dynabook.com/"
             : m.Contains("RAZER") ? "https://mysupport.razer.com/"
             : m.Contains("BIOSTAR") ? "https://www.biostar.com.tw/app/en/support/download.php"
             : null;
    }

    /// <summary>Driver de la línea de la tarjeta NVIDIA consultándole a NVIDIA la última
    /// versión disponible para su sistema operativo.</summary>
    private static async Task Nvidia(DriverEncontrado d, string gpu)
    {
        // Downloads the vendor's product lookup list each time the resolver runs. Nothing is
        // cached between GPUs or calls.
        var menu = await Texto("https://www.nvidia.com/Download/API/lookupValueSearch.aspx?TypeID=3");
        // Removes the leading "NVIDIA " that WMI adds. For example, "NVIDIA GeForce RTX 3060"
        // becomes "GeForce RTX 3060", which must equal a list name exactly apart from case.
        var nombre = Regex.Replace(gpu, @"^NVIDIA\s+", "", RegexOptions.IgnoreCase).Trim();
        // Each match captures ParentID, Name and Value. The first match whose trimmed name equals
        // the GPU name is used, and no match throws.
        var serie = Regex.Matches(menu, @"<LookupValue ParentID=""(\d+)"">\s*<Name>([^<]+)</Name>\s*<Value>(\d+)</Value>")
                        .FirstOrDefault(x => x.Groups[2].Value.Trim().Equals(nombre, StringComparison.OrdinalIgnoreCase))
                    ?? throw new InvalidOperationException("NVIDIA no lista este modelo para descarga manual. Usa su página oficial.");
        // Only changes the status text. The same lookup parameters are used whether or not the
        // name contains "Laptop".
        var portatil = nombre.Contains("Laptop", StringComparison.OrdinalIgnoreCase);
        // Group 1 (ParentID) becomes psid and group 3 (Value) becomes pfid. The other query values
        // are fixed and ask for a single result.
        var url = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php?func=DriverManualLookup"
                  + $"&psid={serie.Groups[1].Value}&pfid={serie.Groups[3].Value}"
                  + "&osID=57&languageCode=1033&isWHQL=1&dch=1&sort1=0&numberOfResults=1";
        // Reads the first element of IDS. If the expected JSON properties are missing, a JSON
        // exception propagates to the caller.
        using var doc = JsonDocument.Parse(await Texto(url));
        var info = doc.RootElement.GetProperty("IDS")[0].GetProperty("downloadInfo");
        var enlace = info.GetProperty("DownloadURL").GetString();
        // The link must be https and its host must end with "nvidia.com" before it is stored, so a
        // download is never taken from another host.
        if (enlace == null || !enlace.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || !new Uri(enlace).Host.EndsWith("nvidia.com"))
            throw new InvalidOperationException("La respuesta de NVIDIA no trae un enlace oficial.");
        // Url is set before Estado, and both stay unchanged when any earlier step throws.
        d.Url = enlace;
        // Date and size come URL-encoded and are unescaped for display. A null value shows as
        // empty text.
        d.Estado = $"Último: {info.GetProperty("Version").GetString()} del {Uri.UnescapeDataString(info.GetProperty("ReleaseDateTime").GetString() ?? "")} · {Uri.UnescapeDataString(info.GetProperty("DownloadURLFileSize").GetString() ?? "")}"
                   + (portatil ? " · versión para notebooks" : "");
    }

    /// <summary>Instalador completo de gráficas AMD (detecta la tarjeta e instala lo que corresponde).</summary>
    private static async Task Amd(DriverEncontrado d)
    {
        // Fetches the English driver page on every call and scrapes it as plain text.
        var html = await Texto("https://www.amd.com/en/support/download/drivers.html");
        // Takes the first https link on the driver host that contains "minimalsetup" and ends in
        // .exe, stopping at quotes or whitespace so the match never runs past the link's
        // attribute.
        var m = Regex.Match(html, @"https://drivers\.amd\.com/drivers/installer/[^""'\s]+minimalsetup[^""'\s]+\.exe");
        // No matching link leaves Url unset and reports an error, so the entry can still fall back
        // to its page.
        if (!m.Success) throw new InvalidOperationException("AMD no publicó el instalador en su página. Usa su página oficial.");
        d.Url = m.Value;
        // The version is read from the link. For example, "...edition-24.5.1-minimalsetup..."
        // gives "24.5.1". Without that pattern, the version shown is empty.
        var version = Regex.Match(m.Value, @"edition-([\d.]+)-minimalsetup").Groups[1].Value;
        d.Estado = "Último: AMD Software Adrenalin " + version + " (detecta tu tarjeta e instala el driver correcto)";
    }
}
