/*
 * Holds one cleanup category for a bound view: the setters for selection, measured size and file
 * count raise PropertyChanged, and Detalle turns that state into one status text.
 */
using System.ComponentModel;
using System.Windows;

namespace KitRendimiento.Servicios;

/// <summary>Un grupo de archivos que se puede analizar y limpiar, con lo que ocupa.</summary>
public class CategoriaLimpieza : INotifyPropertyChanged
{
    private bool _elegida;
    private long _bytes;
    private int _archivos;

    public required string Id { get; init; }
    public required string Nombre { get; init; }
    public required string Descripcion { get; init; }
    public bool Admin { get; init; }
    public TimeSpan Antiguedad { get; init; }
    public bool BorrarCarpetas { get; init; }
    public bool EsPapelera { get; init; }
    public string? ArchivoIcono { get; init; }

    /// <summary>Solo los navegadores muestran su icono.</summary>
    public Visibility VerIcono =>
        Id.StartsWith("navegador-", StringComparison.Ordinal) ? Visibility.Visible : Visibility.Collapsed;

    public bool Elegida
    {
        get => _elegida;
        set { _elegida = value; Avisar(nameof(Elegida)); }
    }

    public long Bytes
    {
        get => _bytes;
        // Any assignment, even zero, marks the category as measured, so Detalle stops returning
        // "Sin analizar"; only Detalle is notified.
        set { _bytes = value; Medida = true; Avisar(nameof(Detalle)); }
    }

    public bool Medida { get; private set; }

    public int Archivos
    {
        get => _archivos;
        set { _archivos = value; Avisar(nameof(Detalle)); }
    }

    /// <summary>
    /// Categories that need admin rights stay usable only when App.EsAdmin is true.
    /// </summary>
    public bool Disponible => !Admin || App.EsAdmin;

    public string Detalle
    {
        get
        {
            // The checks run in order, so an unavailable category shows its admin note even when
            // measured.
            if (!Disponible) return "Necesita administrador";
            if (!Medida) return "Sin analizar";
            if (Archivos == 0) return "Vacío";
            // With Archivos 1 the label says "archivo"; larger counts use thousands separators
            // through N0.
            return $"{Formato.Bytes(Bytes)} · {Archivos:N0} {(Archivos == 1 ? "archivo" : "archivos")}";
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Avisar(string p) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    /// <summary>Las carpetas donde buscar.</summary>
    public Func<IEnumerable<string>> Raices { get; init; } = () => Array.Empty<string>();
    public string Patron { get; init; } = "*";
}

public record ResultadoLimpieza(int Borrados, long Bytes, int EnUso);
