using System.Windows;
using KitRendimiento.Servicios;

namespace KitRendimiento;

/// <summary>Una fila de «lo que va despacio al abrir»: lo que el programa ya
/// hizo por ella (o no puede), y cómo quitarla si se quiere</summary>
public record FilaRetraso(Retraso Retraso, ProgramaInicio? Programa)
{
    public string Texto => Retraso.Texto;

    /// <summary>
    /// Checked in order. An active entry names its kind, an entry already turned off says startup
    /// should be faster, and only with no startup entry does the kind pick the advice.
    /// </summary>
    public string Consejo => Programa is { Activo: true }
        ? Retraso.Tipo + " que abre con Windows."
        : Programa is not null
            ? "Ya no abre con Windows: el próximo inicio debería ser más rápido."
            : Retraso.Tipo switch
            {
                "Programa" => "No está en la lista de inicio: puede abrirlo otro programa o una tarea programada.",
                "Servicio" => "Servicio: usa «Retrasar servicios de programas» en Ajustes.",
                "Controlador" or "Dispositivo" => "Controlador o dispositivo: actualízalo desde Descargas.",
                _ => "Parte de Windows.",
            };

    /// <summary>
    /// The remove button shows only for an entry that is still active and that the program is
    /// allowed to change.
    /// </summary>
    public Visibility VerQuitar => Programa is { Activo: true, PuedeCambiar: true }
        ? Visibility.Visible : Visibility.Collapsed;
}
