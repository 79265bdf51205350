using System.ComponentModel;

namespace KitRendimiento.Servicios;

/// <summary>Un programa recomendable desde el catálogo curado.
/// Se instala con winget o, si no hay paquete, con una descarga propia.
/// Detectar es la ruta del .exe para saber si ya está instalado.</summary>
public record ProgramaCatalogo(
    string Id, string Nombre, string Categoria, string Descripcion,
    string? Winget, string Detectar, string? Editor = null, string? Argumentos = null,
    // página para descarga manual, y URL de descarga resuelta en vivo
    string? Pagina = null, Func<Task<string?>>? Url = null);

/// <summary>Una fila del catálogo.</summary>
public class FilaPrograma : INotifyPropertyChanged
{
    /// <summary>
    /// Nombre, Descripcion and Categoria read from Programa on every access; since Programa is
    /// init-only, they never change after construction and need no notification.
    /// </summary>
    public required ProgramaCatalogo Programa { get; init; }
    public string Nombre => Programa.Nombre;
    public string Descripcion => Programa.Descripcion;
    public string Categoria => Programa.Categoria;
    /// <summary>
    /// Unlike Elegido and Estado, this raises no PropertyChanged, so a bound view only sees the
    /// value present when it read the row.
    /// </summary>
    public bool Instalado { get; set; }
    private bool _elegido;
    /// <summary>
    /// The setter notifies even when the value is unchanged, so every assignment reaches the view.
    /// </summary>
    public bool Elegido { get => _elegido; set { _elegido = value; Avisar(nameof(Elegido)); } }
    private string _estado = "";
    public string Estado { get => _estado; set { _estado = value; Avisar(nameof(Estado)); } }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// The null-conditional call lets a row exist with no view subscribed.
    /// </summary>
    private void Avisar(string p) => PropertyChanged?.Invoke(this, new(p));
}
