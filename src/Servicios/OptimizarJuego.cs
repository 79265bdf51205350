using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace KitRendimiento.Servicios;

/// <summary>Lo que había antes de optimizar un juego: los bytes exactos de cada archivo cambiado y la preferencia de GPU.</summary>
public class RespaldoJuego
{
    public DateTime Fecha { get; set; }
    /// <summary>Ruta de cada archivo cambiado y su contenido original.</summary>
    public Dictionary<string, byte[]> Archivos { get; set; } = [];
    /// <summary>Ejecutable cuya preferencia de GPU se cambió; null si no se tocó.</summary>
    public string? Ejecutable { get; set; }
    /// <summary>Valor que tenía esa preferencia; null si no había.</summary>
    public string? GpuAntes { get; set; }
}

/// <summary>
/// Aplica un <see cref="PlanGrafico"/> a los archivos de gráficos del propio juego y la tarjeta de
/// video elegida, con respaldo para dejarlo como estaba. Los archivos que entiende son los
/// GameUserSettings.ini de Unreal, cuyos niveles de calidad (0 baja a 3 épica) son los del plan.
/// </summary>
public static class OptimizarJuego
{
    private static readonly Regex Linea = new(@"(?m)^([ \t]*(sg\.\w+|FrameRateLimit|bUseVSync)[ \t]*=[ \t]*)([^\r\n]*)", RegexOptions.IgnoreCase);

    public static bool TieneRespaldo(Juego juego) => Config.Actual.RespaldosJuego.ContainsKey(juego.Id);

    /// <summary>
    /// Reescribe los archivos de gráficos del juego y fija su tarjeta de video si
    /// <paramref name="gpu"/> no es null. Devuelve una línea por cambio; vacía si no hubo ninguno.
    /// </summary>
    public static List<string> Aplicar(Juego juego, PlanGrafico plan, PreferenciaGpu.Modo? gpu)
    {
        Config c = Config.Actual;
        RespaldoJuego respaldo = c.RespaldosJuego.GetValueOrDefault(juego.Id) ?? new RespaldoJuego { Fecha = DateTime.Now };
        List<(string Ruta, byte[] Datos)> cambios = [];
        foreach (string ruta in Archivos(juego))
        {
            byte[] original = File.ReadAllBytes(ruta);
            if (Reescribir(original, plan) is not { } nuevo) continue;
            // Un segundo Aplicar conserva el original de la primera vez.
            respaldo.Archivos.TryAdd(ruta, original);
            cambios.Add((ruta, nuevo));
        }
        string? ejecutable = gpu is null ? null : PreferenciaGpu.Ejecutable(juego);
        if (ejecutable is not null && respaldo.Ejecutable is null)
        {
            respaldo.Ejecutable = ejecutable;
            respaldo.GpuAntes = PreferenciaGpu.Leer(ejecutable);
        }
        List<string> hecho = [];
        if (cambios.Count == 0 && ejecutable is null) return hecho;

        // El respaldo se guarda antes de tocar nada: si algo falla a mitad, Restaurar tiene lo de antes.
        c.RespaldosJuego[juego.Id] = respaldo;
        c.Guardar();
        foreach ((string ruta, byte[] datos) in cambios)
        {
            File.WriteAllBytes(ruta, datos);
            hecho.Add($"{Path.GetFileName(ruta)}: {plan.Resumen}.");
        }
        if (ejecutable is not null && gpu is { } modo)
        {
            PreferenciaGpu.Fijar(ejecutable, modo);
            hecho.Add((modo == PreferenciaGpu.Modo.Rendimiento ? "GPU de alto rendimiento" : "GPU de ahorro de energía")
                + " para " + Path.GetFileName(ejecutable) + ".");
        }
        return hecho;
    }

    /// <summary>Devuelve los archivos y la preferencia de GPU a lo que había antes del primer Aplicar.</summary>
    public static void Restaurar(Juego juego)
    {
        Config c = Config.Actual;
        if (!c.RespaldosJuego.TryGetValue(juego.Id, out RespaldoJuego? respaldo)) return;
        // Un archivo cuya carpeta ya no existe (juego desinstalado) no se recrea.
        foreach ((string ruta, byte[] datos) in respaldo.Archivos)
            if (Directory.Exists(Path.GetDirectoryName(ruta))) File.WriteAllBytes(ruta, datos);
        if (respaldo.Ejecutable is not null) PreferenciaGpu.Devolver(respaldo.Ejecutable, respaldo.GpuAntes);
        c.RespaldosJuego.Remove(juego.Id);
        c.Guardar();
    }

    /// <summary>
    /// Los GameUserSettings.ini del juego. Un proyecto Unreal es la carpeta que contiene Binaries
    /// (&lt;Carpeta&gt;\&lt;Proyecto&gt;\Binaries\Win64\…exe); guarda su configuración en
    /// &lt;Proyecto&gt;\Saved\Config o en %LOCALAPPDATA%\&lt;Proyecto&gt;\Saved\Config, un nivel o dos más abajo.
    /// </summary>
    private static IEnumerable<string> Archivos(Juego juego)
    {
        HashSet<string> proyectos = new(StringComparer.OrdinalIgnoreCase);
        for (string? d = Path.GetDirectoryName(juego.Ejecutable); !string.IsNullOrEmpty(d); d = Path.GetDirectoryName(d))
            if (Path.GetFileName(d).Equals("Binaries", StringComparison.OrdinalIgnoreCase))
            {
                proyectos.Add(Path.GetDirectoryName(d)!);
                break;
            }
        if (juego.Carpeta is { } carpeta && Directory.Exists(carpeta))
            foreach (string d in Directory.EnumerateDirectories(carpeta).Prepend(carpeta))
                // Engine también tiene Binaries, pero es del motor y no guarda los ajustes del juego.
                if (Directory.Exists(Path.Combine(d, "Binaries")) && !Path.GetFileName(d).Equals("Engine", StringComparison.OrdinalIgnoreCase))
                    proyectos.Add(Path.TrimEndingDirectorySeparator(d));

        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        EnumerationOptions busqueda = new() { RecurseSubdirectories = true, MaxRecursionDepth = 2, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive };
        HashSet<string> archivos = new(StringComparer.OrdinalIgnoreCase);
        foreach (string proyecto in proyectos)
            foreach (string raiz in new[] { Path.Combine(proyecto, "Saved", "Config"), Path.Combine(local, Path.GetFileName(proyecto), "Saved", "Config") })
                if (Directory.Exists(raiz))
                    archivos.UnionWith(Directory.EnumerateFiles(raiz, "GameUserSettings.ini", busqueda));
        return archivos;
    }

    /// <summary>
    /// Los bytes del archivo con los valores del plan: cada sg.…Quality a la calidad, salvo
    /// TextureQuality (texturas) y ResolutionQuality (resolución de render); FrameRateLimit al
    /// límite de FPS y bUseVSync a False. Se conservan la codificación, la marca de orden de bytes y
    /// los saltos de línea. Null si nada cambia o si el texto no se puede volver a escribir igual.
    /// </summary>
    private static byte[]? Reescribir(byte[] original, PlanGrafico plan)
    {
        using StreamReader lector = new(new MemoryStream(original), new UTF8Encoding(false), detectEncodingFromByteOrderMarks: true);
        string texto = lector.ReadToEnd();
        Encoding codificacion = lector.CurrentEncoding;
        byte[] marca = original.AsSpan().StartsWith(codificacion.GetPreamble()) ? codificacion.GetPreamble() : [];
        // Un archivo que no es texto en esa codificación se deja: reescribirlo cambiaría otras líneas.
        if (!original.AsSpan().SequenceEqual([.. marca, .. codificacion.GetBytes(texto)])) return null;

        string nuevo = Linea.Replace(texto, m =>
        {
            string nombre = m.Groups[2].Value, actual = m.Groups[3].Value;
            string? valor = nombre.ToLowerInvariant() switch
            {
                "sg.resolutionquality" => Numero(plan.Resolucion, actual),
                "sg.texturequality" => Numero(plan.Texturas, actual),
                "frameratelimit" => Numero(plan.Fps, actual),
                "busevsync" => "False",
                var n when n.EndsWith("quality", StringComparison.Ordinal) => Numero(plan.Calidad, actual),
                _ => null
            };
            return valor is null ? m.Value : m.Groups[1].Value + valor;
        });
        return nuevo == texto ? null : [.. marca, .. codificacion.GetBytes(nuevo)];
    }

    /// <summary>Con el mismo formato que tenía: Unreal escribe 144.000000 donde el valor es decimal.</summary>
    private static string Numero(int valor, string actual) =>
        valor.ToString(actual.Contains('.') ? "0.000000" : "0", CultureInfo.InvariantCulture);
}
