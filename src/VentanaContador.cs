using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace KitRendimiento;

/// <summary>
/// Contador de FPS sobre la ventana del juego: dos líneas, siempre encima, fuera de la barra de
/// tareas y sin quitarle el foco al juego; los clics la atraviesan.
/// </summary>
public class VentanaContador : Window
{
    [DllImport("user32.dll")] static extern bool GetWindowRect(nint ventana, out Rect32 r);
    [DllImport("user32.dll")] static extern int GetWindowLong(nint ventana, int indice);
    [DllImport("user32.dll")] static extern int SetWindowLong(nint ventana, int indice, int valor);
    [StructLayout(LayoutKind.Sequential)] struct Rect32 { public int Izquierda, Arriba, Derecha, Abajo; }
    const int EstiloExtendido = -20, Transparente = 0x20, SinActivar = 0x08000000, Herramienta = 0x80;

    readonly TextBlock _fps = new() { FontSize = 20, FontWeight = FontWeights.Bold, Foreground = Brushes.White };
    readonly TextBlock _detalle = new() { FontSize = 12, Foreground = Brushes.White };

    public VentanaContador()
    {
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        Topmost = true;
        ShowInTaskbar = false;
        ShowActivated = false;
        Focusable = false;
        SizeToContent = SizeToContent.WidthAndHeight;
        var panel = new StackPanel();
        panel.Children.Add(_fps);
        panel.Children.Add(_detalle);
        Content = new Border
        {
            Background = new SolidColorBrush(Color.FromArgb(0xA0, 0, 0, 0)),
            CornerRadius = new CornerRadius(6), Padding = new Thickness(10, 6, 10, 6), Child = panel,
        };
        SourceInitialized += (_, _) =>
        {
            var propia = new WindowInteropHelper(this).Handle;
            SetWindowLong(propia, EstiloExtendido,
                GetWindowLong(propia, EstiloExtendido) | Transparente | SinActivar | Herramienta);
        };
    }

    /// <summary>Pone el contador en la esquina superior izquierda de la ventana del juego.</summary>
    public void Ubicar(nint ventanaJuego)
    {
        if (ventanaJuego == 0 || !GetWindowRect(ventanaJuego, out var r)) return;
        // La ventana del juego da píxeles físicos; WPF ubica en unidades de 96 ppp.
        var escala = PresentationSource.FromVisual(this)?.CompositionTarget.TransformFromDevice ?? Matrix.Identity;
        var esquina = escala.Transform(new Point(r.Izquierda + 12, r.Arriba + 12));
        Left = esquina.X;
        Top = esquina.Y;
    }

    public void Mostrar(string fps, string detalle)
    {
        _fps.Text = fps;
        _detalle.Text = detalle;
    }
}
