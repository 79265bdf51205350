using System.Windows.Media;

namespace KitRendimiento;

/// <summary>Geometría del gráfico de área de la carátula: el trazo de la línea
/// y el área bajo ella</summary>
public record SerieRendimiento(Geometry Trazo, Geometry Area)
{
    /// <summary>
    /// A single shared instance built on Geometry.Empty, used for the chart before there is any
    /// data to draw.
    /// </summary>
    public static SerieRendimiento Vacia { get; } = new(Geometry.Empty, Geometry.Empty);
}
