/*
 * Sets up the process and the resources every view depends on. Main records whether the process
 * runs as administrator, turns the command-line switches into static properties other code reads,
 * and hooks the three unhandled-exception events. It then fills the application resource
 * dictionary and runs the main window until it closes. Brushes, styles and icon geometries are
 * stored under string keys, so a renamed key must be renamed wherever views look it up. Styles
 * take the brush objects already stored, so the brushes have to be added before them. Relanzar
 * starts a separate process and leaves this one running.
 */
using System.ComponentModel;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using KitRendimiento.Servicios;

namespace KitRendimiento;

/// <summary>
/// Arranque del programa: lee los argumentos, carga los colores, estilos e iconos que las
/// vistas buscan por nombre y abre la ventana principal. El programa termina al cerrarla.
/// </summary>
public class App : Application
{
    /// <summary>El proceso corre elevado; se calcula una vez al arrancar.</summary>
    public static bool EsAdmin { get; private set; }
    /// <summary>--captura &lt;carpeta&gt;: guarda una imagen de cada vista en la carpeta y cierra.</summary>
    public static string? Captura { get; private set; }
    /// <summary>--medir: en una captura, mide además el disco e internet antes de las imágenes.</summary>
    public static bool MedirEnCaptura { get; private set; }
    /// <summary>--instalar-pawnio: instala el driver aunque ya haya fallado dos veces.</summary>
    public static bool InstalarPawnIO { get; private set; }

    /// <summary>
    /// WPF windows must be created on a single-threaded apartment thread; without this attribute,
    /// building MainWindow fails.
    /// </summary>
    [STAThread]
    public static void Main(string[] args)
    {
        // The identity handle is released right after the role check, and EsAdmin is set only
        // here, so it reflects the token the process started with.
        using (var identidad = WindowsIdentity.GetCurrent())
            EsAdmin = new WindowsPrincipal(identidad).IsInRole(WindowsBuiltInRole.Administrator);
        // Unknown arguments are skipped. Example: "--medir --captura out" sets MedirEnCaptura,
        // then sets Captura to out resolved against the current directory.
        for (var i = 0; i < args.Length; i++)
            switch (args[i])
            {
                // The guard ignores a trailing --captura with nothing after it. ++i consumes the
                // folder so the next pass does not read it as a switch. A repeated --captura keeps
                // the last folder.
                case "--captura" when i + 1 < args.Length: Captura = Path.GetFullPath(args[++i]); break;
                case "--medir": MedirEnCaptura = true; break;
                case "--instalar-pawnio": InstalarPawnIO = true; break;
            }

        // Run returns as soon as the main window closes, even if other windows are still open.
        var app = new App { ShutdownMode = ShutdownMode.OnMainWindowClose };
        // Handled is never set, so the UI exception still ends the process and also reaches the
        // domain handler below; Fallo makes sure it is logged once.
        app.DispatcherUnhandledException += (_, e) => Fallo("interfaz", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // ExceptionObject can be something that is not an Exception; such objects are not
            // logged.
            if (e.ExceptionObject is Exception ex) Fallo("proceso", ex);
        };
        // Unobserved task exceptions are only logged: they do not go through Fallo, and the log is
        // not closed for them.
        TaskScheduler.UnobservedTaskException += (_, e) => Registro.Error("tarea", e.Exception);
        // This must run before the window is built, because the initializer below reads Fondo and
        // Texto and the views look up styles and brushes by key.
        app.CargarRecursos();
        var ventana = new MainWindow
        {
            Title = "Kit de rendimiento",
            Background = (Brush)app.Resources["Fondo"],
            Foreground = (Brush)app.Resources["Texto"],
        };
        // Blocks on the UI thread until the main window closes.
        app.Run(ventana);
    }

    /// <summary>
    /// The last exception handed to Fallo. The UI thread and whichever thread raises the domain
    /// event can both write it, hence the atomic swap.
    /// </summary>
    static Exception? _fallo;

    /// <summary>
    /// Una excepción sin atender cierra el proceso: se anota una vez (la de la interfaz llega también
    /// al dominio) y la cola se envía antes de que termine.
    /// </summary>
    static void Fallo(string donde, Exception ex)
    {
        // Exchange stores ex and returns the previous value. Example: a UI crash calls
        // Fallo("interfaz", e) and then Fallo("proceso", e); the second call gets e back and
        // returns. A different exception is still logged.
        if (ReferenceEquals(Interlocked.Exchange(ref _fallo, ex), ex)) return;
        Registro.Error(donde, ex);
        // Flushes the log queue now, because the process terminates once the domain event handlers
        // return.
        Registro.Cerrar();
    }

    /// <summary>
    /// Abre otra copia del programa con esos argumentos; con <paramref name="admin"/> pide
    /// permiso de administrador. Falso si no arrancó o si se rechazó el permiso.
    /// </summary>
    public static bool Relanzar(bool admin, params string[] args)
    {
        try
        {
            // ProcessPath is the running executable. UseShellExecute must be true for the runas
            // verb to trigger the elevation prompt.
            var inicio = new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = true };
            // Each entry is passed as a separate argument, so a folder path with spaces arrives
            // whole.
            foreach (var a in args) inicio.ArgumentList.Add(a);
            if (admin) inicio.Verb = "runas";
            // A null Process also counts as failure. Only Win32Exception is caught; it covers a
            // declined elevation prompt and a failed start. Any other exception propagates to the
            // caller.
            return Process.Start(inicio) is not null;
        }
        catch (Win32Exception) { return false; }
    }

    /// <summary>
    /// Fills Application.Resources. The keys here are the names the views pass to FindResource and
    /// SetResourceReference.
    /// </summary>
    void CargarRecursos()
    {
        var r = Resources;
        // Each call stores a new SolidColorBrush parsed from a #RRGGBB string; a malformed string
        // throws during startup.
        void Pincel(string clave, string hex) => r[clave] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        Pincel("Fondo", "#F4F6FA"); Pincel("Panel", "#FFFFFF"); Pincel("Texto", "#1B2333");
        Pincel("Tenue", "#5B6475"); Pincel("Pista", "#E3E8F0");
        Pincel("Rojo", "#D93036"); Pincel("Naranja", "#D9822B"); Pincel("Verde", "#218358"); Pincel("Azul", "#2F6FDB");
        Pincel("EstadoErrorFondo", "#FDECEC"); Pincel("EstadoAtencionFondo", "#FFF4E0"); Pincel("EstadoCorrectoFondo", "#E6F6EE");
        Pincel("AzulGrafico", "#3B82F6"); Pincel("VerdeGrafico", "#22A06B"); Pincel("Celeste", "#0EA5C6");

        // H1 and H2 differ only in font size. Both are plain TextBlock styles with no key-based
        // type targeting, so they apply only where a view assigns them.
        r["H1"] = Estilo<TextBlock>((TextBlock.FontSizeProperty, 24.0), (TextBlock.FontWeightProperty, FontWeights.SemiBold));
        r["H2"] = Estilo<TextBlock>((TextBlock.FontSizeProperty, 17.0), (TextBlock.FontWeightProperty, FontWeights.SemiBold));
        // Setters receive the brush object stored under Tenue at this moment, not a dynamic
        // reference, so replacing r["Tenue"] later does not change Suave, Boton or
        // BotonSecundario.
        r["Suave"] = Estilo<TextBlock>((TextBlock.ForegroundProperty, r["Tenue"]), (TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        r["Boton"] = Estilo<Button>((Control.BackgroundProperty, r["Azul"]), (Control.ForegroundProperty, Brushes.White),
            (Control.PaddingProperty, new Thickness(14, 6, 14, 6)), (Control.BorderThicknessProperty, new Thickness(0)));
        r["BotonSecundario"] = Estilo<Button>((Control.BackgroundProperty, r["Pista"]), (Control.ForegroundProperty, r["Texto"]),
            (Control.PaddingProperty, new Thickness(14, 6, 14, 6)), (Control.BorderThicknessProperty, new Thickness(0)));
        // A 24-unit square with uniform stretch, so the 24×24 geometries below scale without
        // distortion and a view only has to set Data.
        r["Icono"] = Estilo<System.Windows.Shapes.Path>((System.Windows.Shapes.Shape.FillProperty, r["Azul"]),
            (FrameworkElement.WidthProperty, 24.0), (FrameworkElement.HeightProperty, 24.0),
            (System.Windows.Shapes.Shape.StretchProperty, Stretch.Uniform));

        // Iconos de 24×24 con formas simples.
        void Icono(string clave, string trazo) => r[clave] = Geometry.Parse(trazo);
        // Path markup: M moves, L draws a line, A draws an arc, Z closes the figure. The figures
        // in one string are filled together as a single shape.
        Icono("IconoAdvertencia", "M12,2 L23,21 L1,21 Z M11,9 L13,9 L13,15 L11,15 Z M11,17 L13,17 L13,19 L11,19 Z");
        // Full circles end their arc at 11.99 instead of 12, because an arc whose end point equals
        // its start draws nothing.
        Icono("IconoCorrecto", "M12,2 A10,10 0 1 1 11.99,2 Z M6,12 L10,16 L18,8 L16.6,6.6 L10,13.2 L7.4,10.6 Z");
        Icono("IconoProcesador", "M6,6 L18,6 L18,18 L6,18 Z M9,9 L15,9 L15,15 L9,15 Z M8,2 L10,2 L10,5 L8,5 Z M14,2 L16,2 L16,5 L14,5 Z M8,19 L10,19 L10,22 L8,22 Z M14,19 L16,19 L16,22 L14,22 Z");
        Icono("IconoMemoria", "M2,7 L22,7 L22,15 L2,15 Z M5,9 L8,9 L8,13 L5,13 Z M10,9 L13,9 L13,13 L10,13 Z M15,9 L18,9 L18,13 L15,13 Z M4,16 L6,16 L6,19 L4,19 Z M18,16 L20,16 L20,19 L18,19 Z");
        Icono("IconoDisco", "M3,5 L21,5 L21,19 L3,19 Z M17,14 A2,2 0 1 1 16.99,14 Z");
        Icono("IconoRayo", "M13,2 L4,14 L11,14 L10,22 L20,9 L13,9 Z");
        Icono("IconoWifi", "M12,20 A2,2 0 1 1 11.99,20 Z M2,9 A15,15 0 0 1 22,9 L20.5,10.5 A13,13 0 0 0 3.5,10.5 Z M5.5,12.5 A10,10 0 0 1 18.5,12.5 L17,14 A8,8 0 0 0 7,14 Z");
        Icono("IconoTemperaturas", "M10,2 L14,2 L14,13 A4,4 0 1 1 10,13 Z");
        Icono("IconoConfiguracion", "M12,8 A4,4 0 1 1 11.99,8 Z M11,1 L13,1 L13,5 L11,5 Z M11,19 L13,19 L13,23 L11,23 Z M1,11 L5,11 L5,13 L1,13 Z M19,11 L23,11 L23,13 L19,13 Z");
        Icono("IconoEquipo", "M2,4 L22,4 L22,16 L2,16 Z M9,17 L15,17 L16,20 L8,20 Z");
        Icono("IconoOptimizar", "M12,2 A10,10 0 0 1 22,12 L19,12 A7,7 0 0 0 12,5 Z M11,12 L17,7 L13,13 Z M2,12 A10,10 0 0 1 7,3.4 L8.5,6 A7,7 0 0 0 5,12 Z");
        Icono("IconoCamara", "M2,7 L7,7 L9,4 L15,4 L17,7 L22,7 L22,20 L2,20 Z M12,10 A3.5,3.5 0 1 1 11.99,10 Z");
        Icono("IconoHerramientas", "M3,18 L13,8 L11,6 L14,3 L21,10 L18,13 L16,11 L6,21 Z");
        Icono("IconoMouse", "M7,4 A5,5 0 0 1 17,4 L17,16 A5,5 0 0 1 7,16 Z M11,5 L13,5 L13,9 L11,9 Z");
        Icono("IconoTeclado", "M1,6 L23,6 L23,18 L1,18 Z M4,9 L6,9 L6,11 L4,11 Z M8,9 L10,9 L10,11 L8,11 Z M12,9 L14,9 L14,11 L12,11 Z M16,9 L18,9 L18,11 L16,11 Z M6,14 L18,14 L18,16 L6,16 Z");
        Icono("IconoControl", "M2,8 L22,8 L22,17 L17,17 L15,14 L9,14 L7,17 L2,17 Z M5,11 L9,11 L9,12 L5,12 Z M16,10 L18,10 L18,12 L16,12 Z");
        Icono("IconoMicrofono", "M9,2 L15,2 L15,13 L9,13 Z M5,11 L7,11 A5,5 0 0 0 17,11 L19,11 A7,7 0 0 1 13,17.9 L13,21 L11,21 L11,17.9 A7,7 0 0 1 5,11 Z");
        Icono("IconoAudifonos", "M2,14 A10,10 0 0 1 22,14 L22,20 L17,20 L17,13 L20,13 A8,8 0 0 0 4,13 L7,13 L7,20 L2,20 Z");
        Icono("IconoReloj", "M12,2 A10,10 0 1 1 11.99,2 Z M11,6 L13,6 L13,11.5 L17,14 L16,15.7 L11,12.5 Z");
        Icono("IconoAltavoz", "M3,9 L7,9 L13,4 L13,20 L7,15 L3,15 Z M16,8 A5,5 0 0 1 16,16 L15,14.5 A3,3 0 0 0 15,9.5 Z");
        Icono("IconoBluetooth", "M11,2 L18,8 L13,12 L18,16 L11,22 L11,14 L7,17 L6,16 L10.5,12 L6,8 L7,7 L11,10 Z M13,6 L13,10 L15.5,8 Z M13,14 L13,18 L15.5,16 Z");

        // Sin ilustración propia de los AirPods: una imagen en blanco ocupa su lugar.
        r["IlustracionAirPods"] = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
    }

    /// <summary>
    /// Builds an unkeyed style for T from property/value pairs, added in the given order; with no
    /// pairs the style is empty. Values are stored exactly as passed.
    /// </summary>
    static Style Estilo<T>(params (DependencyProperty Propiedad, object Valor)[] valores)
    {
        var estilo = new Style(typeof(T));
        foreach (var (propiedad, valor) in valores) estilo.Setters.Add(new Setter(propiedad, valor));
        return estilo;
    }
}
