/*
 * Reads Windows boot performance events from the Diagnostics-Performance operational log, newest
 * first, and turns each event's named Data fields into a dictionary. Events with ID 100 become the
 * boot history. Events with other IDs, within ten minutes of the newest measured boot, become
 * delays, which are deduplicated by type and file and sorted longest first. Returns null if the
 * log cannot be read or no boot has a positive total.
 */
using System.Diagnostics.Eventing.Reader;
using System.Xml;
using System.Xml.Linq;
namespace KitRendimiento.Servicios;

/// <summary>Tiempo invertido hasta cada etapa de un arranque de Windows.</summary>
public record AnalisisArranque(InicioMedido Ultimo, List<Retraso> Culpables, List<InicioMedido> Historial)
{
    public string Resumen => $"Tu último inicio tardó {Formato.Duracion(Ultimo.Total)}: {Formato.Duracion(Ultimo.HastaSesion)} hasta la pantalla de " +
                             $"inicio de sesión y {Formato.Duracion(Ultimo.TrasSesion)} cargando programas después de entrar.";
}

/// <summary>
/// Lee el registro oficial de arranque de Windows: cuánto tarda en cada etapa
/// y qué programa o servicio lo retrasa.
/// </summary>
public static class ArranqueWindows
{
    private const string Registro = "Microsoft-Windows-Diagnostics-Performance/Operational";

    public static AnalisisArranque? Leer()
    {
        List<(int Id, DateTime Fecha, Dictionary<string, string> Datos)> eventos = new();
        try
        {
            using EventLogReader lector = new(new EventLogQuery(Registro, PathType.LogName, "*[System[(EventID>=100 and EventID<=110)]]") { ReverseDirection = true });
            EventRecord? registro = lector.ReadEvent();
            // Stops after 400 records. Because the query reads in reverse, these are the newest
            // ones, and older events are never seen.
            while (registro is not null && eventos.Count < 400)
            {
                using EventRecord r = registro;
                // Keeps only Data elements that carry a Name attribute. If a name repeats, its
                // first value wins, so ToDictionary cannot throw on duplicate keys.
                Dictionary<string, string> datos = XElement.Parse(r.ToXml()).Descendants()
                    .Where(x => x.Name.LocalName == "Data" && x.Attribute("Name") is not null)
                    .GroupBy(x => (string)x.Attribute("Name")!)
                    .ToDictionary(g => g.Key, g => g.First().Value);
                // A record without a timestamp gets DateTime.MinValue, which lies far outside the
                // ten-minute window of any real boot.
                eventos.Add((r.Id, r.TimeCreated ?? DateTime.MinValue, datos));
                registro = lector.ReadEvent();
            }
        }
        catch (Exception ex) when (ex is EventLogException or UnauthorizedAccessException or XmlException) { return null; }

        // Results are newest first, so historial[0] is the latest boot with a positive Total.
        List<InicioMedido> historial = eventos.Where(e => e.Id == 100)
            .Select(e => new InicioMedido(e.Fecha, Seg(e.Datos, "BootTime"), Seg(e.Datos, "MainPathBootTime"), Seg(e.Datos, "BootPostBootTime")))
            .Where(i => i.Total > 0).Take(10).ToList();
        if (historial.Count == 0) return null;
        InicioMedido ultimo = historial[0];

        // Retrasos del último arranque (±10 min del evento principal).
        List<Retraso> culpables = eventos.Where(e => e.Id != 100 && Math.Abs((e.Fecha - ultimo.Fecha).TotalMinutes) < 10)
            .Select(e =>
            {
                string tipo = e.Id switch { 101 => "Programa", 102 => "Controlador", 103 => "Servicio", 109 => "Dispositivo", _ => "Windows" };
                string archivo = e.Datos.GetValueOrDefault("Name") ?? "";
                // FriendlyName is used only when it is non-blank and has no replacement character.
                // Otherwise a name is derived from the file name.
                string amigable = e.Datos.GetValueOrDefault("FriendlyName") is { } fn && !string.IsNullOrWhiteSpace(fn) && !fn.Contains('�') ? fn.Trim() : Amigable(archivo);
                return new Retraso(tipo, amigable, archivo, Seg(e.Datos, "DegradationTime"));
            })
            .Where(r => r.Segundos >= 1)
            .GroupBy(r => (r.Tipo, r.Archivo.ToLowerInvariant())).Select(g => g.OrderByDescending(r => r.Segundos).First())
            .OrderByDescending(r => r.Segundos).ToList();

        return new AnalisisArranque(ultimo, culpables, historial);
    }

    /// <summary>
    /// For example, "setup.exe" becomes "setup", an empty name becomes "Sin nombre", and unmatched
    /// names pass through unchanged.
    /// </summary>
    private static string Amigable(string archivo) => archivo switch
    {
        "" => "Sin nombre",
        var a when a.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) => a[..^4],
        "MachinePolicyApplication" => "Directivas del equipo",
        "UserPolicyApplication" => "Directivas del usuario",
        _ => archivo,
    };

    /// <summary>
    /// Converts a millisecond field to seconds, so "4500" becomes 4.5. A missing or unparsable
    /// field gives 0, which the callers filter out.
    /// </summary>
    internal static double Seg(Dictionary<string, string> d, string k) => double.TryParse(d.GetValueOrDefault(k), out double ms) ? ms / 1000 : 0;
}
