namespace KitRendimiento.Servicios;

/// <summary>Una medición del puntaje (0 a 100) con sus partes. El nivel se deduce del total, así
/// una medición cambiada con <c>with</c> nunca guarda un nivel viejo.</summary>
public record Medicion(DateTime Fecha, string Momento, int Total, List<ParteDePuntaje> Partes, double? InicioSegundos)
{
    public string Nivel => Total switch { >= 85 => "Excelente", >= 70 => "Bueno", >= 50 => "Regular", _ => "Lento" };
}

/// <summary>Una parte del puntaje. Con Maximo 0 no cuenta para el total.</summary>
public record ParteDePuntaje(string Nombre, double Puntos, int Maximo, string Detalle);

/// <summary>Un inicio de Windows del registro de arranque, en segundos.</summary>
public record InicioMedido(DateTime Fecha, double Total, double HastaSesion, double TrasSesion);

/// <summary>Algo que retrasó el último inicio: un programa, controlador, servicio o dispositivo.</summary>
public record Retraso(string Tipo, string Nombre, string Archivo, double Segundos)
{
    public string Texto => $"{Nombre}: +{Formato.Duracion(Segundos)}";
}

/// <summary>Un grupo de ajustes aplicado de una vez, para deshacerlo junto.</summary>
public record LoteAjustes(Guid Id, string Nombre, DateTimeOffset Fecha, List<CambioRegistrado> Cambios);

/// <summary>Lo que pasó con un ajuste del lote: Pendiente, Aplicado, Omitido, Falló, Restaurado…</summary>
public record CambioRegistrado(string Id, string Nombre, string? Reinicio, string Estado, string? Error = null);

/// <summary>La rama del Registro de una entrada. Se guarda por nombre en respaldo.json.</summary>
[JsonConverter(typeof(JsonStringEnumConverter<Colmena>))]
public enum Colmena { HKCU, HKLM }
