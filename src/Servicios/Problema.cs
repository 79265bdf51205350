/*
 * Holds a categorized message with a level and optional action, deriving a visibility from the
 * action and a rank from the level.
 */
using System.Windows;
using LibreHardwareMonitor.Hardware;
namespace KitRendimiento.Servicios;
public record Problema(string Categoria, string Nivel, string Texto, string? Accion = null, string? Etiqueta = null)
{
    public Visibility Visible => Accion is not null ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>
    /// Matching is exact: any other level text, including different casing, yields 3.
    /// </summary>
    public int Orden => Nivel switch
    {
        "Error" => 0,
        "Atención" => 1,
        "Info" => 2,
        _ => 3
    };
}
