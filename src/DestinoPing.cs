using System.Globalization;
using KitRendimiento.Servicios;

namespace KitRendimiento;

/// <summary>Un destino al que se le hace ping cada segundo: guarda el último minuto de
/// respuestas y calcula la pérdida y el promedio sobre ellas</summary>
public class DestinoPing : Notif
{
    /// <summary>Muestras que se guardan: un minuto a una por segundo.</summary>
    public const int MaximoMuestras = 60;

    // Tiempos en ms, del más viejo al más nuevo; null es una muestra sin respuesta dentro del plazo.
    private readonly Queue<long?> _muestras = new();

    public DestinoPing(string nombre, string host, bool puedeQuitar)
    {
        Nombre = nombre; Host = host; PuedeQuitar = puedeQuitar;
    }

    public string Nombre { get; }
    public string Host { get; }
    /// <summary>Los destinos guardados se pueden quitar; los de juegos no.</summary>
    public bool PuedeQuitar { get; }

    public int CantidadMuestras => _muestras.Count;

    /// <summary>Porcentaje de muestras sin respuesta; 0 mientras no hay muestras.</summary>
    public double Perdida => _muestras.Count == 0 ? 0 : 100.0 * _muestras.Count(m => m is null) / _muestras.Count;

    /// <summary>Promedio en ms de las respuestas; null si ninguna llegó.</summary>
    public double? Promedio => _muestras.Any(m => m is not null) ? _muestras.Where(m => m is not null).Average(m => m!.Value) : null;

    private string _ultimo = "—";
    /// <summary>La última respuesta como número pelado de ms ("12"); un texto sin cifras si no
    /// respondió. La revisión de DNS solo corre cuando este texto es un número.</summary>
    public string Ultimo => _ultimo;

    public string Resumen => _muestras.Count == 0
        ? "Midiendo…"
        : (_muestras.Last() is null ? "sin respuesta" : _ultimo + " ms")
          + (Promedio is { } promedio ? $" · promedio {promedio:0} ms" : "")
          + $" · {Perdida:0} % perdidos";

    /// <summary>Un ping de hasta 1 s. Se espera en el hilo de la interfaz, así la muestra se
    /// agrega allí.</summary>
    public async Task Medir() => Agregar(await ServidoresJuego.Mejor(Host, 1));

    /// <summary>Agrega una muestra (null: sin respuesta) y descarta la más vieja pasado el
    /// minuto.</summary>
    public void Agregar(long? ms)
    {
        _muestras.Enqueue(ms);
        while (_muestras.Count > MaximoMuestras) _muestras.Dequeue();
        _ultimo = ms is { } valor ? valor.ToString(CultureInfo.InvariantCulture) : "sin respuesta";
        OnCambio(nameof(Ultimo)); OnCambio(nameof(CantidadMuestras)); OnCambio(nameof(Perdida));
        OnCambio(nameof(Promedio)); OnCambio(nameof(Resumen));
    }
}
