using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace KitRendimiento;

/// <summary>
/// Piezas con las que se arma la ventana en código: paneles, textos y las plantillas de fila de
/// las listas. En una plantilla, el botón de la fila llama a su manejador con el botón como
/// sender y la fila como DataContext, que es lo que leen los manejadores.
/// </summary>
public partial class MainWindow
{
    static readonly BooleanToVisibilityConverter SiVisible = new();

    /// <summary>Panel vertical (u horizontal) con los elementos dados.</summary>
    static StackPanel Pila(params UIElement[] hijos) => Pila(Orientation.Vertical, hijos);
    static StackPanel Pila(Orientation orientacion, params UIElement[] hijos)
    {
        var panel = new StackPanel { Orientation = orientacion };
        foreach (var hijo in hijos) panel.Children.Add(hijo);
        return panel;
    }

    /// <summary>Texto fijo con uno de los estilos de la aplicación (H1, H2, Suave).</summary>
    TextBlock Rotulo(string texto, string estilo = "Suave")
        => new() { Text = texto, Style = (Style)FindResource(estilo), Margin = new Thickness(0, 10, 0, 4) };

    /// <summary>Texto fijo de un botón o casilla con nombre, su estilo (el principal, azul) y, si se
    /// da, el Tag que lee su manejador.</summary>
    static T Rotular<T>(T control, string texto, string? tag = null, bool principal = false) where T : ContentControl
    {
        control.Content = texto;
        if (tag is not null) control.Tag = tag;
        control.Margin = new Thickness(0, 4, 8, 4);
        control.HorizontalAlignment = HorizontalAlignment.Left;
        if (control is Button) control.SetResourceReference(StyleProperty, principal ? "Boton" : "BotonSecundario");
        return control;
    }

    /// <summary>Texto enlazado a una propiedad del DataContext.</summary>
    static TextBlock Enlazado(string ruta)
    {
        var texto = new TextBlock { TextWrapping = TextWrapping.Wrap };
        texto.SetBinding(TextBlock.TextProperty, ruta);
        return texto;
    }

    /// <summary>Pestaña con desplazamiento vertical.</summary>
    static TabItem Pestana(string titulo, UIElement contenido) => new()
    {
        Header = titulo,
        Content = new ScrollViewer { Content = contenido, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(4) },
    };

    // ---- Plantillas de fila ----
    static DataTemplate Plantilla(FrameworkElementFactory raiz) => new() { VisualTree = raiz };

    static FrameworkElementFactory PiezaPila(Orientation orientacion, params FrameworkElementFactory[] hijos)
    {
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, orientacion);
        panel.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 3, 0, 3));
        foreach (var hijo in hijos) panel.AppendChild(hijo);
        return panel;
    }

    /// <summary>Texto de la fila; con <paramref name="negrita"/>, el título.</summary>
    static FrameworkElementFactory PiezaTexto(string ruta, bool negrita = false)
    {
        var texto = new FrameworkElementFactory(typeof(TextBlock));
        texto.SetBinding(TextBlock.TextProperty, new Binding(ruta));
        texto.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        texto.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
        if (negrita) texto.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        return texto;
    }

    /// <summary>Botón de la fila: su texto sale de <paramref name="ruta"/> (o es fijo si empieza con
    /// «=») y, si se da, su visibilidad de una propiedad Visibility o bool de la fila.</summary>
    static FrameworkElementFactory PiezaBoton(string ruta, RoutedEventHandler clic, string? visible = null, bool visibleEsBool = false)
    {
        var boton = new FrameworkElementFactory(typeof(Button));
        if (ruta.StartsWith('=')) boton.SetValue(ContentControl.ContentProperty, ruta[1..]);
        else boton.SetBinding(ContentControl.ContentProperty, new Binding(ruta));
        if (visible is not null)
            boton.SetBinding(UIElement.VisibilityProperty, visibleEsBool ? new Binding(visible) { Converter = SiVisible } : new Binding(visible));
        boton.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        boton.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        boton.SetResourceReference(FrameworkElement.StyleProperty, "BotonSecundario");
        boton.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, clic);
        return boton;
    }

    /// <summary>Casilla enlazada en las dos direcciones a una propiedad bool de la fila.</summary>
    static FrameworkElementFactory PiezaCasilla(string ruta, string? habilitada = null)
    {
        var casilla = new FrameworkElementFactory(typeof(CheckBox));
        casilla.SetBinding(System.Windows.Controls.Primitives.ToggleButton.IsCheckedProperty, new Binding(ruta) { Mode = BindingMode.TwoWay });
        if (habilitada is not null) casilla.SetBinding(UIElement.IsEnabledProperty, new Binding(habilitada));
        casilla.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        casilla.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        return casilla;
    }
}
