using System.ComponentModel;

namespace KitRendimiento.Servicios;

/// <summary>Una app preinstalada de Windows que se puede quitar.</summary>
public class AppPreinstalada : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for Elegida, so every change can raise PropertyChanged.
    /// </summary>
    private bool _elegida;

    public required string Nombre { get; init; }
    public required string Descripcion { get; init; }
    public required string Paquete { get; init; }
    public required string Familia { get; init; }
    public string? Carpeta { get; init; }

    public bool Elegida
    {
        get => _elegida;
        // Notifies on every set, even when the value does not change, to keep a bound checkbox in
        // sync.
        set { _elegida = value; PropertyChanged?.Invoke(this, new(nameof(Elegida))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Una app ya quitada, recordada con lo necesario para volver
/// a ponerla.</summary>
public record AppQuitada(string Nombre, string Paquete, string Familia,
                         string? Carpeta, DateTime Fecha);
