using System.Net.Http;
using System.Text.Json;

namespace KitRendimiento.Servicios;

/// <summary>
/// Estado del servicio en línea de un juego por región. Riot publica el de League of Legends y
/// VALORANT por región (los mismos identificadores de <see cref="Juegos.RegionesLol"/> y
/// <see cref="Juegos.RegionesValorant"/>): mantenimientos e incidencias abiertas.
/// </summary>
public static class EstadoJuegos
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(10) };

    /// <summary>Una frase con el estado del servicio del juego en esa región.</summary>
    public static async Task<string> Consultar(Juego juego, RegionJuego? region)
    {
        if (juego.Id is not ("lol" or "valorant"))
            return $"{juego.Nombre} no publica el estado de sus servidores por región.";
        if (region is null) return "Elige una región para consultar.";
        using JsonDocument datos = JsonDocument.Parse(await Http.GetStringAsync(
            $"https://{juego.Id}.secure.dyn.riotcdn.net/channels/public/x/status/{region.Id}.json"));
        List<string> avisos = [];
        foreach ((string lista, string tipo) in new[] { ("maintenances", "Mantenimiento"), ("incidents", "Incidencia") })
            if (datos.RootElement.TryGetProperty(lista, out JsonElement entradas) && entradas.ValueKind == JsonValueKind.Array)
                foreach (JsonElement entrada in entradas.EnumerateArray())
                    avisos.Add(tipo + ": " + Titulo(entrada));
        return avisos.Count == 0
            ? $"{juego.Nombre} · {region.Nombre}: funciona sin incidencias."
            : $"{juego.Nombre} · {region.Nombre}: " + string.Join(" · ", avisos);
    }

    /// <summary>El título en español si lo hay; si no, en inglés o el primero.</summary>
    private static string Titulo(JsonElement entrada)
    {
        if (!entrada.TryGetProperty("titles", out JsonElement titulos) || titulos.ValueKind != JsonValueKind.Array) return "sin detalle";
        List<(string Idioma, string Texto)> textos = [.. titulos.EnumerateArray()
            .Select(t => (Idioma: t.TryGetProperty("locale", out JsonElement l) ? l.GetString() ?? "" : "",
                          Texto: t.TryGetProperty("content", out JsonElement c) ? c.GetString() ?? "" : ""))
            .Where(t => t.Texto.Length > 0)];
        string? Buscar(Func<string, bool> idioma) => textos.Where(t => idioma(t.Idioma)).Select(t => t.Texto).FirstOrDefault();
        return Buscar(i => i.StartsWith("es", StringComparison.OrdinalIgnoreCase)) ?? Buscar(i => i == "en_US") ?? Buscar(_ => true) ?? "sin detalle";
    }
}
