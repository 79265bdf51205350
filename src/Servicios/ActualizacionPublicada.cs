/*
 * Checks for a newer version by downloading a small JSON file from an HTTPS channel and comparing
 * its version with the running assembly's. Buscar picks the channel, reading it from a text file
 * beside the executable when that file exists. Interpretar validates the version and page link,
 * and both rely on Https.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace KitRendimiento.Servicios;

/// <summary>
/// Archivo de versión publicado por el canal oficial de actualizaciones.
/// </summary>
public record Actualizacion(Version Version, Uri Pagina);

/// <summary>
/// Consulta actualizaciones sólo por el canal publicado en el producto.
/// </summary>
public static class Actualizaciones
{
    /// <summary>
    /// The shared client follows no redirects, keeps no cookies, gives up after 6 seconds and
    /// refuses responses over 32 KB.
    /// </summary>
    private static readonly HttpClient Cliente = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false
    })
    {
        Timeout = TimeSpan.FromSeconds(6),
        MaxResponseContentBufferSize = 32_768
    };

    private const string CanalOficial = "https://actualizaciones.example/version.json";
    private static string RutaCanal =>
        Path.Combine(AppContext.BaseDirectory, "canal-actualizaciones.txt");
    public static bool HayCanal => true;

    public static async Task<Actualizacion> Buscar()
    {
        string texto;
        // A trimmed address in the channel file overrides the built-in one, but it must still pass
        // the HTTPS check.
        if (File.Exists(RutaCanal))
            texto = (await File.ReadAllTextAsync(RutaCanal)).Trim();
        else
            texto = CanalOficial;
        if (!Https(texto, out var canal)) throw new InvalidDataException("El canal requiere una dirección HTTPS válida.");
        var archivo = await Cliente.GetByteArrayAsync(canal);
        var instalada = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version!;
        return Interpretar(archivo, canal, instalada);
    }

    internal static Actualizacion? Interpretar(byte[] json, Uri canal, Version instalada)
    {
        using var documento = JsonDocument.Parse(json);
        var raiz = documento.RootElement;
        // The version needs at least three parts, and the page link must share the channel's host
        // and port. A missing version or url property makes GetProperty throw instead.
        if (!Version.TryParse(raiz.GetProperty("version").GetString(), out var disponible)
            || disponible.Build < 0
            || !Https(raiz.GetProperty("url").GetString(), out var pagina)
            || !string.Equals(pagina.IdnHost, canal.IdnHost, StringComparison.OrdinalIgnoreCase)
            || pagina.Port != canal.Port)
            throw new InvalidDataException("La información de la versión no coincide con el canal configurado.");
        var publicada = new Version(
            disponible.Major,
            disponible.Minor,
            disponible.Build,
            Math.Max(disponible.Revision, 0));
        return publicada > instalada ? new(disponible, pagina) : null;
    }

    /// <summary>
    /// Accepts only absolute HTTPS addresses with no user name or password.
    /// </summary>
    private static bool Https(string? texto, out Uri uri) =>
        Uri.TryCreate(texto, UriKind.Absolute, out uri!) &&
        uri.Scheme == Uri.UriSchemeHttps &&
        uri.UserInfo.Length == 0;
}
