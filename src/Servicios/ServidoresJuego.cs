using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json;

namespace KitRendimiento.Servicios;

/// <param name="Ms">Ping medio; null si no respondió a ningún intento.</param>
public record PingServidor(string Nombre, string Ip, long? Ms);

/// <summary>
/// Servidores de juego.
///
/// Para los títulos de Valve hay un mapa público de pops de Steam Datagram Relay:
/// cada "pop" trae su descripción y las IPs de sus relays.
/// <br/>
/// Se mide con ICMP. ICMP no es TCP/UDP, así que puede discrepar del tráfico real
/// hacia esos mismos servidores, pero sirve para descartar a simple vista los relés
/// con pérdida, variabilidad o ruta rota antes de lanzar una partida. No se prueban
/// puertos directos de partida para no provocar rechazos o conexiones en nombre del
/// usuario.
/// </summary>
public static class ServidoresJuego
{
    /// <summary>
    /// Relays del mapa de Valve con el momento en que se pidieron. Se cachea seis horas:
    /// el mapa cambia con los despliegues de Valve y no merece la pena pedirlo en cada
    /// pulsación.
    /// </summary>
    private static (DateTime Hasta, List<(string Nombre, string Ip)> Relays)? _valve;

    public static bool EsValve(Juego j) => j.Id is "cs2" or "dota2";

    private static async Task<List<(string Nombre, string Ip)>> Valve()
    {
        // Hasta holds the fetch time, so the cache stays valid while that time is under six hours
        // old.
        if (_valve is { } v && v.Hasta > DateTime.UtcNow.AddHours(-6)) return v.Relays;
        using var cli = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        // Se pide el mapa público de pops de CS2 (appid 730).
        using var doc = JsonDocument.Parse(await cli.GetStringAsync(
            "https://api.steampowered.com/ISteamApps/GetSDRConfig/v1/?appid=730"));
        var relays = new List<(string, string)>();
        foreach (var p in doc.RootElement.GetProperty("pops").EnumerateObject())
        {
            var pop = p.Value;
            // Only the first relay of each pop is measured; pops without relays are skipped.
            if (!pop.TryGetProperty("relays", out var rs) || rs.GetArrayLength() == 0) continue;
            var ip = rs[0].GetProperty("ipv4").GetString();
            var ciudad = pop.TryGetProperty("desc", out var d) ? d.GetString() : p.Name;
            // The description is preferred as the label, falling back to the pop key.
            if (ip != null) relays.Add((ciudad ?? p.Name, ip));
        }
        _valve = (DateTime.UtcNow, relays);
        return relays;
    }

    public static async Task<List<PingServidor>> MejoresValve(int cuantos = 5)
    {
        var lista = await Valve();
        // Tres idas y vueltas por servidor, y se queda con la mejor: una lectura de uno
        // solo puede tirar una recomendación buena.
        var tareas = lista.Select(async s =>
            new PingServidor(s.Nombre, s.Ip, await Mejor(s.Ip, 3)));
        // Servers with no answer to any of the three pings are dropped before ranking.
        return (await Task.WhenAll(tareas))
            .Where(m => m.Ms != null).OrderBy(m => m.Ms).Take(cuantos).ToList();
    }

    /// <summary>
    /// La mejor de varias muestras, no la primera: el primer paquete suele pagar el
    /// arranque de la transmisión y saldría más alto que los siguientes.
    /// </summary>
    public static async Task<long?> Mejor(string host, int intentos)
    {
        long? mejor = null;
        using var ping = new Ping();
        for (int i = 0; i < intentos; i++)
            try
            {
                var r = await ping.SendPingAsync(host, 1000);
                // Failed or timed-out pings are ignored. The result stays null only if every
                // attempt fails.
                if (r.Status == IPStatus.Success) mejor = Math.Min(mejor ?? long.MaxValue, r.RoundtripTime);
            }
            catch (PingException) { }
        return mejor;
    }

    /// <summary>
    /// Un servidor no es bueno por una cifra sola: un relé a 12 ms estables da mejor
    /// partida que uno a 8 ms que salta a 20. Por eso se devuelve también la variación
    /// del tiempo entre paquetes y la pérdida.
    /// </summary>
    public static async Task<(double? Med, double Var, double PerdidaPct)> Muestras(string host, int n = 10)
    {
        var tiempos = new List<long>();
        int fallos = 0;
        using var ping = new Ping();
        for (int i = 0; i < n; i++)
        {
            try
            {
                var r = await ping.SendPingAsync(host, 1000);
                if (r.Status == IPStatus.Success) tiempos.Add(r.RoundtripTime);
                else fallos++;
            }
            catch (PingException) { fallos++; }
            await Task.Delay(150);     // no ráfaga: una ráfaga miente si el enlace se ahoga un instante
        }
        // With no replies, loss is reported as 100% and the mean as null.
        if (tiempos.Count == 0) return (null, 0, 100);
        // Variación entre paquetes consecutivos: el jitter de toda la vida.
        var saltos = tiempos.Zip(tiempos.Skip(1), (a, b) => Math.Abs(a - b));
        var jit = saltos.DefaultIfEmpty(0).Average();
        // Loss counts both non-success replies and exceptions, for example 2 failures out of 10 is
        // 20%.
        return (tiempos.Average(), jit, 100.0 * fallos / n);
    }
}
