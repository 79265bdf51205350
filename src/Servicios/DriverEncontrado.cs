using System.ComponentModel;
using System.Windows;

namespace KitRendimiento.Servicios;

/// <summary>Un driver o herramienta que se descarga pinchando.
/// Sin Url pero con Resolver: el enlace se calcula al pedir la descarga.</summary>
public class DriverEncontrado : INotifyPropertyChanged
{
    public required string Componente { get; init; }
    public required string Detalle { get; init; }
    /// <summary>
    /// Settable, unlike the rest, so Resolver can fill it in on the live instance. VerDescarga
    /// raises no change, but with a Resolver it is already Visible, so filling Url later keeps it
    /// the same.
    /// </summary>
    public string? Url { get; set; }           // null + Resolver = se pide en vivo
    public string? Referer { get; init; }      // cabecera Referer de la descarga
    public string? Editor { get; init; }       // empresa que lo edita (firma)
    public string? Pagina { get; init; }       // página del fabricante: «Abrir»
    public string? Argumentos { get; init; }   // argumentos del instalador
    /// <summary>
    /// It receives the driver itself so it can write Url and report progress through Estado.
    /// </summary>
    public Func<DriverEncontrado, Task>? Resolver { get; init; }
    private string _estado = "";
    public string Estado { get => _estado; set { _estado = value; Avisar(nameof(Estado)); } }

    /// <summary>Sin Url ni Resolver la descarga no se muestra.</summary>
    public Visibility VerDescarga =>
        Url is null && Resolver is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>Página del fabricante: visible solo si hay Pagina.</summary>
    public Visibility VerPagina => Pagina is null ? Visibility.Collapsed : Visibility.Visible;

    public event PropertyChangedEventHandler? PropertyChanged;
    private void Avisar(string p) => PropertyChanged?.Invoke(this, new(p));
}
