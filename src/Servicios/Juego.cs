namespace KitRendimiento.Servicios;

public record Juego(string Id, string Nombre, string[] Procesos,
    string Origen = "", string? Carpeta = null, string? Ejecutable = null)
{
    /// <summary>
    /// An empty or blank Origen is shown as "En ejecución".
    /// </summary>
    public string OrigenVisible => string.IsNullOrWhiteSpace(Origen) ? "En ejecución" : Origen;
    public string? ArchivoIcono { get; init; }
    public string Situacion { get; init; } = "";
    /// <summary>
    /// Situacion is appended after a separator only when it isn't empty.
    /// </summary>
    public string Etiqueta => Situacion.Length == 0 ? Nombre : Nombre + " · " + Situacion;
}

public record RegionJuego(string Id, string Nombre);
