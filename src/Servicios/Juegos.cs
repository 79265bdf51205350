/*
 * Finds which games are installed and which are running. Instalados merges Steam library
 * manifests, Epic launcher manifests, Xbox library folders and then the given installed-programs
 * list into one dictionary keyed by game name. The first source to report a name wins, and catalog
 * entries keep their Id and process names. Activos takes that installed list and scans every
 * process, matching windowed ones to an installed game by executable folder. It then adds catalog
 * games whose process names are running. Catalogo is the table both paths consult.
 */
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

/// <summary>
/// Detección de juegos en ejecución y regiones por juego.
/// </summary>
public static class Juegos
{
    /// <summary>Juegos del catálogo en ejecución.</summary>
    public static Juego[] Activos() => Activos(Array.Empty<Juego>());

    /// <summary>
    /// Juegos del catálogo en ejecución, identificados por proceso y por carpeta.
    /// </summary>
    public static Juego[] Activos(IReadOnlyList<Juego> instalados)
    {
        // Names of every process seen, compared without regard to case against the catalog's
        // process names in the second pass.
        HashSet<string> procesos = new(StringComparer.OrdinalIgnoreCase);
        // Keyed by game Id; TryAdd keeps the first entry found for each Id.
        Dictionary<string, Juego> encontrados = [];
        (Juego Juego, string Carpeta)[] carpetas = [.. instalados
            .Where(j => j.Carpeta is not null)
            .Select(j => (Juego: j, Carpeta: Normalizar(j.Carpeta!)))
            .Where(x => x.Carpeta is not null)];
        foreach (Process proceso in Process.GetProcesses())
        {
            // Each Process object is disposed after inspection. A process that exits or denies
            // access mid-read is skipped by the catch below.
            using (proceso)
            {
                try
                {
                    // The name is recorded before the window check, so background processes still
                    // count for catalog matching.
                    procesos.Add(proceso.ProcessName);
                    // The path is looked up only for processes with a main window, and not at all
                    // when no installed game has a folder.
                    if (carpetas.Length == 0 || proceso.MainWindowHandle == IntPtr.Zero) continue;
                    string? ruta = RutaProceso.De(proceso);
                    if (ruta is null) continue;
                    // Folders carry a trailing separator, so D:\Games\Foo\ does not prefix
                    // D:\Games\FooBar\foo.exe. The first installed folder in list order that
                    // prefixes the path wins.
                    Juego? juego = carpetas.FirstOrDefault(j => ruta.StartsWith(j.Carpeta!, StringComparison.OrdinalIgnoreCase)).Juego;
                    if (juego is not null)
                    {
                        // The running executable becomes the game's executable and icon, and its
                        // process name replaces the process list. Later processes of the same game
                        // are ignored.
                        encontrados.TryAdd(juego.Id, juego with { Ejecutable = ruta, ArchivoIcono = ruta, Procesos = [proceso.ProcessName] });
                    }
                }
                catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
            }
        }
        // Catalog pass: a game counts as running when any of its process names was seen.
        foreach (Juego j in Catalogo.Where(j => j.Procesos.Any(procesos.Contains)))
        {
            // The installed copy is preferred so its origin and folder carry over; without one,
            // the bare catalog entry is used.
            Juego? instalado = instalados.FirstOrDefault(i => i.Id == j.Id);
            // Skipped when the folder pass already found a game of the same name, since that entry
            // may sit under a different Id.
            if (encontrados.Values.Any(r => r.Nombre == j.Nombre)) continue;
            encontrados.TryAdd(j.Id, instalado ?? j);
        }
        return [.. encontrados.Values];
    }

    /// <summary>
    /// Full path with exactly one trailing separator, so D:\Games\X\\ becomes D:\Games\X\. Paths
    /// that cannot be resolved yield null, and the caller drops them.
    /// </summary>
    private static string? Normalizar(string carpeta)
    {
        try
        {
            return Path.GetFullPath(carpeta).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        }
        catch (Exception ex) when (ex is ArgumentException or NotSupportedException or PathTooLongException)
        {
            return null;
        }
    }

    /// <summary>
    /// Juegos instalados. Cada tienda declara lo que instala en su manifiesto: Steam en el
    /// .acf de cada juego, Epic en sus .item, Xbox en las carpetas de su biblioteca. Una ruta
    /// de registro solo basta para tiendas de escritorio sin manifiesto fiable.
    /// </summary>
    public static Juego[] Instalados(IEnumerable<AplicacionInstalada> programas)
    {
        // Keyed by name, ignoring case. Añadir uses TryAdd, so for the same name Steam beats Epic,
        // Epic beats Xbox, and all three beat the programs list.
        Dictionary<string, Juego> encontrados = new(StringComparer.OrdinalIgnoreCase);
        foreach ((string id, string nombre, string carpeta) in Steam())
        {
            Añadir(id, nombre, "Steam", carpeta, encontrados);
        }
        foreach ((string id, string nombre, string carpeta) in Epic())
        {
            Añadir(id, nombre, "Epic Games", carpeta, encontrados);
        }
        foreach ((string id, string nombre, string carpeta) in Xbox())
        {
            Añadir(id, nombre, "Xbox", carpeta, encontrados);
        }
        // An installed program is kept only when it names a catalog game, starts with the fixed
        // name prefix below, or can be tied to a store.
        foreach ((string clave, string nombre, _, string editor, string? icono) in programas)
        {
            bool catalogado = Catalogo.Any(j => j.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase))
                              || nombre.StartsWith("Call of Duty", StringComparison.OrdinalIgnoreCase);
            // The store is taken from the key first: the Steam App prefix, or an _is1 key whose
            // publisher contains GOG. Otherwise it comes from the folder of the icon path.
            string? tienda = clave.StartsWith("Steam App ", StringComparison.OrdinalIgnoreCase) ? "Steam"
                : clave.EndsWith("_is1", StringComparison.OrdinalIgnoreCase) && editor.Contains("GOG", StringComparison.OrdinalIgnoreCase) ? "GOG"
                : CarpetaDeJuego(icono);
            if (!catalogado && tienda is null) continue;
            if (EsComponente(nombre)) continue;
            // Catalogued programs tied to no store are labelled Windows. The unquoted icon path is
            // passed as the folder, and Añadir keeps it only if it is an existing local directory.
            Añadir(clave, nombre, tienda ?? "Windows", string.IsNullOrWhiteSpace(icono) ? null : icono.Trim('"'), encontrados);
        }
        return [.. encontrados.Values.OrderBy(j => j.Nombre, StringComparer.CurrentCultureIgnoreCase)];
    }

    /// <summary>
    /// La tienda del juego, deducida de la carpeta donde vive su ejecutable. Solo las
    /// bibliotecas que cada tienda define como suyas; cualquier otra carpeta (Steam y Epic se
    /// reconocen aparte por su manifiesto) no delata nada y el juego se clasifica como "Windows".
    /// </summary>
    private static string? CarpetaDeJuego(string? ruta)
    {
        // No icon path means no store.
        if (ruta is null) return null;
        // Forward slashes are unified and empty segments dropped. Each segment except the last is
        // then tested, so the file name itself is never taken as a library folder. For example,
        // D:\XboxGames\Game\run.exe stops at XboxGames, and earlier segments win over later ones.
        string[] partes = ruta.Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i + 1 < partes.Length; i++)
        {
            if (partes[i].Equals("XboxGames", StringComparison.OrdinalIgnoreCase)) return "Xbox";
            if (partes[i].Equals("GOG Galaxy", StringComparison.OrdinalIgnoreCase) && partes[i + 1].Equals("Games", StringComparison.OrdinalIgnoreCase)) return "GOG";
            if (partes[i].Equals("Ubisoft Game Launcher", StringComparison.OrdinalIgnoreCase) && partes[i + 1].Equals("games", StringComparison.OrdinalIgnoreCase)) return "Ubisoft Connect";
            if (partes[i].Equals("EA Games", StringComparison.OrdinalIgnoreCase)) return "EA";
        }
        return null;
    }

    /// <summary>Herramientas y bibliotecas de las tiendas, que no son un juego con el que se juega.</summary>
    private static bool EsComponente(string nombre) =>
        nombre.StartsWith("Steamworks Common Redistributables", StringComparison.OrdinalIgnoreCase)
        || nombre.StartsWith("Steam Linux Runtime", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Collects Steam library roots, then reads every app manifest in each root's steamapps folder.
    /// </summary>
    private static List<(string Id, string Nombre, string Carpeta)> Steam()
    {
        List<(string Id, string Nombre, string Carpeta)> biblioteca = [];
        // Roots are deduplicated without regard to case, since several sources may name the same
        // place.
        HashSet<string> raices = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            using RegistryKey? sesion = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam");
            using RegistryKey? equipo = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Valve\Steam");
            // Candidates are the user's SteamPath, the machine InstallPath from the 32-bit
            // registry view and the default Program Files (x86) folder. Only drive-letter paths
            // are kept.
            foreach (string? raiz in new[] { sesion?.GetValue("SteamPath") as string, equipo?.GetValue("InstallPath") as string, Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam") })
            {
                if (raiz is not null && EsRutaLocal(raiz)) raices.Add(raiz);
            }
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException) { }
        // Iterates a copy because libraries found in libraryfolders.vdf are added to the same set.
        foreach (string raiz in raices.ToArray())
        {
            // Picks the quoted value after a "path" key or a numeric key on each line. A missing
            // file reads as empty and yields no matches.
            foreach (Match m in Regex.Matches(LeerManifiesto(Path.Combine(raiz, "steamapps", "libraryfolders.vdf")), @"(?m)^\s*""(?:path|\d+)""\s*""([^""]+)"""))
            {
                // VDF doubles backslashes, so D:\\SteamLibrary becomes D:\SteamLibrary.
                string carpeta = m.Groups[1].Value.Replace(@"\\", @"\");
                if (EsRutaLocal(carpeta) && Directory.Exists(carpeta)) raices.Add(carpeta);
            }
        }
        foreach (string raiz in raices)
        {
            foreach (string manifiesto in Archivos(Path.Combine(raiz, "steamapps"), "appmanifest_*.acf"))
            {
                string datos = LeerManifiesto(manifiesto);
                // Returns the quoted value on the first line whose key equals the field name, or
                // empty when there is none.
                string Campo(string nombre) => Regex.Match(datos, @"(?m)^\s*""" + nombre + @"""\s*""([^""]+)""").Groups[1].Value;
                string id = Campo("appid"), nombre = Campo("name"), carpeta = Campo("installdir");
                // installdir must be one plain folder name, not . or .. and without separators, so
                // the combined path stays directly under steamapps\common. That folder must also
                // exist.
                if (id.Length > 0 && nombre.Length > 0 && carpeta.Length > 0
                    && carpeta is not "." and not ".."
                    && Path.GetFileName(carpeta) == carpeta
                    && Directory.Exists(Path.Combine(raiz, "steamapps", "common", carpeta)))
                {
                    biblioteca.Add((id, nombre, Path.Combine(raiz, "steamapps", "common", carpeta)));
                }
            }
        }
        return biblioteca;
    }

    private static List<(string Id, string Nombre, string Carpeta)> Epic()
    {
        List<(string Id, string Nombre, string Carpeta)> biblioteca = [];
        // Manifests are read from the launcher's data folder under CommonApplicationData.
        string carpeta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Epic", "EpicGamesLauncher", "Data", "Manifests");
        foreach (string manifiesto in Archivos(carpeta, "*.item"))
        {
            try
            {
                using JsonDocument documento = JsonDocument.Parse(LeerManifiesto(manifiesto));
                // Empty text from LeerManifiesto makes Parse throw JsonException, so missing or
                // oversized files are skipped by the catch.
                JsonElement datos = documento.RootElement;
                // Installs flagged as incomplete are skipped.
                if (datos.TryGetProperty("bIsIncompleteInstall", out JsonElement incompleto) && incompleto.ValueKind == JsonValueKind.True) continue;
                string? principal = Texto("MainGameAppName");
                // An entry whose MainGameAppName differs from its own AppName belongs to another
                // game and is skipped.
                if (principal is { Length: > 0 } && principal != Texto("AppName")) continue;
                string? ejecutable = Texto("LaunchExecutable"), ruta = Texto("InstallLocation"), etiqueta = Texto("DisplayName");
                // Kept only with a launch executable, a display name and an existing local install
                // folder. The id is AppName or, failing that, the manifest's file name.
                if (ejecutable is { Length: > 0 } && ruta is not null && EsRutaLocal(ruta) && Directory.Exists(ruta) && etiqueta is not null)
                {
                    biblioteca.Add((Texto("AppName") ?? Path.GetFileNameWithoutExtension(manifiesto), etiqueta, ruta));
                }
                // Local function declared after its uses; it returns the property only when it is
                // a JSON string.
                string? Texto(string campo) => datos.TryGetProperty(campo, out JsonElement valor) && valor.ValueKind == JsonValueKind.String ? valor.GetString() : null;
            }
            catch (Exception ex) when (ex is JsonException or InvalidOperationException) { }
        }
        return biblioteca;
    }

    /// <summary>
    /// La carpeta XboxGames de cada unidad fija contiene lo instalado; cada juego lleva su
    /// MicrosoftGame.config en Content.
    /// </summary>
    private static List<(string Id, string Nombre, string Carpeta)> Xbox()
    {
        List<(string Id, string Nombre, string Carpeta)> biblioteca = [];
        // Only fixed drives are scanned. An access or I/O error skips the rest of that drive.
        foreach (DriveInfo unidad in DriveInfo.GetDrives().Where(d => d.DriveType == DriveType.Fixed))
        {
            try
            {
                string raiz = Path.Combine(unidad.RootDirectory.FullName, "XboxGames");
                if (!Directory.Exists(raiz)) continue;
                foreach (string juego in Directory.EnumerateDirectories(raiz))
                {
                    if (File.Exists(Path.Combine(juego, "Content", "MicrosoftGame.config")))
                    {
                        // Id and name are both the game's folder name, and the Content subfolder
                        // is recorded as its folder.
                        biblioteca.Add((Path.GetFileName(juego), Path.GetFileName(juego), Path.Combine(juego, "Content")));
                    }
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or IOException) { }
        }
        return biblioteca;
    }

    /// <summary>
    /// Non-recursive search. A missing folder, or an access or I/O error, yields an empty array
    /// instead of throwing.
    /// </summary>
    private static string[] Archivos(string carpeta, string patron)
    {
        try
        {
            return Directory.Exists(carpeta) ? Directory.GetFiles(carpeta, patron) : [];
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return [];
        }
    }

    /// <summary>
    /// Accepts only drive-letter absolute paths. D:\Games passes, while D:Games (relative to the
    /// drive) and \\server\share (UNC) fail.
    /// </summary>
    private static bool EsRutaLocal(string ruta) =>
        ruta.Length >= 3 && char.IsAsciiLetter(ruta[0]) && ruta[1] == ':' && ruta[2] is '/' or '\\'
        && Path.IsPathFullyQualified(ruta);

    /// <summary>
    /// Files over 4 MiB (4,194,304 bytes), missing files and read errors all produce an empty
    /// string, which callers treat as no data.
    /// </summary>
    private static string LeerManifiesto(string ruta)
    {
        try
        {
            FileInfo info = new(ruta);
            return info.Exists && info.Length <= 4 * 1024 * 1024 ? File.ReadAllText(ruta) : "";
        }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            return "";
        }
    }

    /// <summary>Añade cada juego una sola vez por nombre; los del catálogo conservan sus datos y los componentes de <see cref="EsComponente"/> se descartan.</summary>
    private static void Añadir(string id, string nombre, string origen, string? carpeta, Dictionary<string, Juego> encontrados)
    {
        // Blank names, names over 180 characters and store components are dropped; the length is
        // checked before trimming.
        if (string.IsNullOrWhiteSpace(nombre) || nombre.Length > 180 || EsComponente(nombre)) return;
        nombre = nombre.Trim();
        // A folder that is not an existing drive-letter directory is discarded, but the game
        // itself is still kept.
        if (carpeta is not null && (!EsRutaLocal(carpeta) || !Directory.Exists(carpeta))) carpeta = null;
        Juego? catalogado = Catalogo.FirstOrDefault(j => j.Nombre.Equals(nombre, StringComparison.OrdinalIgnoreCase));
        if (catalogado is not null)
        {
            // Catalog games are stored under the catalog's spelling of the name and keep its Id
            // and process names, taking only origin and folder from this source.
            encontrados.TryAdd(catalogado.Nombre, catalogado with { Origen = origen, Carpeta = carpeta });
            return;
        }
        // Other games get an Id built from origin and source id, such as Steam:12345, and an empty
        // process list, so Activos can detect them only through their folder.
        encontrados.TryAdd(nombre, new Juego($"{origen}:{id}", nombre, [], origen, carpeta));
    }

    /// <summary>
    /// Static region choices for the game with catalog id lol, as code and display-label pairs.
    /// </summary>
    public static IReadOnlyList<RegionJuego> RegionesLol { get; } =
    [
        new RegionJuego("la2", "Latinoamérica Sur (LAS)"),
        new RegionJuego("la1", "Latinoamérica Norte (LAN)"),
        new RegionJuego("br1", "Brasil (BR)"),
        new RegionJuego("na1", "Norteamérica (NA)"),
        new RegionJuego("euw1", "Europa Oeste (EUW)"),
        new RegionJuego("eun1", "Europa Nórdica y Este (EUNE)"),
        new RegionJuego("kr1", "Corea (KR)"),
        new RegionJuego("jp1", "Japón (JP)"),
        new RegionJuego("oc1", "Oceanía (OCE)"),
        new RegionJuego("me1", "Medio Oriente (ME)"),
        new RegionJuego("tr1", "Turquía (TR)"),
        new RegionJuego("ru1", "Rusia (RU)"),
        new RegionJuego("tw2", "Taiwán (TW)"),
        new RegionJuego("vn2", "Vietnam (VN)"),
        new RegionJuego("sg2", "Sudeste Asiático (SEA)"),
    ];

    public static IReadOnlyList<RegionJuego> RegionesValorant { get; } =
    [
        new RegionJuego("latam", "Latinoamérica"),
        new RegionJuego("br", "Brasil"),
        new RegionJuego("na", "Norteamérica"),
        new RegionJuego("eu", "Europa"),
        new RegionJuego("kr", "Corea"),
        new RegionJuego("ap", "Asia-Pacífico"),
    ];

    /// <summary>
    /// Each entry gives an Id, a display name and process names without the .exe extension, the
    /// form ProcessName reports. Añadir matches names against this list ignoring case, and Activos
    /// matches the process names.
    /// </summary>
    public static IReadOnlyList<Juego> Catalogo { get; } =
    [
        new Juego("lol", "League of Legends", ["League of Legends"]),
        new Juego("aoe2", "Age of Empires II: Definitive Edition", ["AoE2DE_s"]),
        new Juego("aoe4", "Age of Empires IV", ["RelicCardinal"]),
        new Juego("valorant", "VALORANT", ["VALORANT-Win64-Shipping"]),
        new Juego("cs2", "Counter-Strike 2", ["cs2"]),
        new Juego("fortnite", "Fortnite", ["FortniteClient-Win64-Shipping"]),
        new Juego("rocketleague", "Rocket League", ["RocketLeague"]),
        new Juego("dota2", "Dota 2", ["dota2"]),
        new Juego("cod", "Call of Duty", ["cod", "cod22", "cod23"]),
        new Juego("forza5", "Forza Horizon 5", ["ForzaHorizon5"]),
        new Juego("forza4", "Forza Horizon 4", ["ForzaHorizon4"]),
        new Juego("fallguys", "Fall Guys", ["FallGuys_client_game"]),
        new Juego("apex", "Apex Legends", ["r5apex", "r5apex_dx12"]),
        new Juego("overwatch", "Overwatch 2", ["Overwatch"]),
        new Juego("r6", "Rainbow Six Siege", ["RainbowSix", "RainbowSix_Vulkan"]),
        new Juego("roblox", "Roblox", ["RobloxPlayerBeta"]),
        new Juego("gta5", "Grand Theft Auto V", ["GTA5", "GTA5_Enhanced"]),
        new Juego("rust", "Rust", ["RustClient"]),
        new Juego("pubg", "PUBG: BATTLEGROUNDS", ["TslGame"]),
        new Juego("minecraft", "Minecraft", ["Minecraft.Windows"]),
    ];
}
