/*
 * One finding's text, optional action and label; Visible collapses when no action exists.
 */
using System.ServiceProcess;
using System.Windows;
using Microsoft.Win32;

namespace KitRendimiento;

public record Hallazgo(string Texto, string? Accion = null, string? Etiqueta = null)
{
    public Visibility Visible => Accion is null ? Visibility.Collapsed : Visibility.Visible;
}
