using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;

namespace KitRendimiento;

/// <summary>Base de los objetos vivos que pinta la ventana: avisan de los
/// cambios, para que cuando el sondeo rehace un valor la ventana lo siga sola</summary>
public abstract class Notif : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Cambia el valor del campo y avisa SOLO si es distinto, para no
    /// redibujar lo que no cambió</summary>
    protected bool Set<T>(ref T campo, T valor, [CallerMemberName] string? nombre = null)
    {
        // Equal values return false without raising the event, so callers can use the result to
        // raise dependent properties only on a real change.
        if (EqualityComparer<T>.Default.Equals(campo, valor))
            return false;
        campo = valor;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nombre));
        return true;
    }

    /// <summary>
    /// Raises a property that has no field of its own, such as a computed one, when something it
    /// depends on changes.
    /// </summary>
    protected void OnCambio(string nombre) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nombre));
}

/// <summary>Un par clave-valor de los paneles de detalle</summary>
public record Dato(string Clave, string Valor);

/// <summary>Bloque del panel de diagnóstico: un título y sus pares clave-valor</summary>
public class Seccion
{
    public string Titulo { get; init; } = "";
    public List<Dato> Datos { get; init; } = [];
}

/// <summary>Aviso de Alertas: nivel, texto, acción (si la hay) con su botón y
/// la marca de revisado</summary>
public class Aviso : Notif
{
    public Aviso(string nivel, string texto, string? accion = null, string? boton = null, string? clave = null)
    {
        Nivel = nivel; Texto = texto; Accion = accion; Boton = boton ?? "";
        // The key joins the level with the given key, or with the text when none is given. Two
        // notices with the same text but different levels therefore count as different.
        Clave = nivel + ":" + (clave ?? texto);
    }
    public string Nivel { get; }
    public string Texto { get; }
    public string? Accion { get; }
    public string Boton { get; }
    public string Clave { get; }
    /// <summary>Unidad de disco a la que se refiere el aviso, si es de disco</summary>
    public string? Unidad { get; init; }
    public Visibility VerCortes => Accion == "wifi-energia" ? Visibility.Visible : Visibility.Collapsed;
    /// <summary>Marcado por el usuario como revisado</summary>
    bool _revisado;
    public bool Revisado
    {
        get => _revisado;
        // AccionRevision is computed from Revisado, so it is announced only when Revisado actually
        // changes.
        set { if (Set(ref _revisado, value)) OnCambio(nameof(AccionRevision)); }
    }
    public string AccionRevision => Revisado ? "Volver a pendiente" : "Marcar como revisado";
    /// <summary>
    /// Notices at level "Bien" never offer the reviewed mark.
    /// </summary>
    public Visibility RevisionVisible => Nivel == "Bien" ? Visibility.Collapsed : Visibility.Visible;
    public Visibility BotonVisible => Accion is null ? Visibility.Collapsed : Visibility.Visible;
    /// <summary>El nivel en texto: el color solo no le dice nada a quien no
    /// distingue colores</summary>
    public string Etiqueta => Nivel.ToUpperInvariant();
    /// <summary>
    /// Any level other than the three listed falls back to blue.
    /// </summary>
    public Brush Color => Pincel(Nivel switch
    {
        "Error" => "Rojo",
        "Atención" => "Naranja",
        "Bien" => "Verde",
        _ => "Azul",
    });

    /// <summary>
    /// The resource must exist in the application dictionary. A missing key gives null, and the
    /// cast passes it through as a null brush.
    /// </summary>
    public static Brush Pincel(string clave) => (Brush)Application.Current.Resources[clave];
}

/// <summary>Azulejo de la carátula: cifra grande, unidad, subtexto y barrita de
/// porcentaje (siempre del 0 al 100)</summary>
public class Tile : Notif
{
    public Tile(string titulo) => Titulo = titulo;
    public string Titulo { get; }
    double _progreso;
    string _valor = "—", _unidad = "", _sub = "Leyendo…";
    /// <summary>
    /// The brush is read when the tile is built, so Application.Current and its resources must
    /// already be loaded.
    /// </summary>
    Brush _color = Aviso.Pincel("Tenue");
    public string Valor { get => _valor; set => Set(ref _valor, value); }
    public string Unidad { get => _unidad; set => Set(ref _unidad, value); }
    public string Sub { get => _sub; set => Set(ref _sub, value); }
    public Brush Color { get => _color; set => Set(ref _color, value); }
    public double Progreso { get => _progreso; private set => Set(ref _progreso, value); }
    /// <summary>
    /// The bar only takes 0 to 100. For example, 130 becomes 100 and -5 becomes 0.
    /// </summary>
    public void Porcentaje(double p) => Progreso = Math.Clamp(p, 0, 100);
}

/// <summary>Fila de un sensor: valor en vivo con su mín y máx</summary>
public class SensorFila(string id, string nombre, string tipo) : Notif
{
    public string Id { get; } = id;
    public string Nombre { get; } = nombre;
    public string Tipo { get; } = tipo;
    string _valor = "—", _min = "—", _max = "—";
    public string Valor { get => _valor; set => Set(ref _valor, value); }
    public string Min { get => _min; set => Set(ref _min, value); }
    public string Max { get => _max; set => Set(ref _max, value); }
    /// <summary>Mediciones secundarias de la GPU (motores D3D salvo el 3D, video,
    /// PCIe, interfaz de bus y potencia de placa), que se ocultan salvo que se
    /// pidan todas</summary>
    public bool Secundaria => Nombre.StartsWith("D3D ") && Nombre != "D3D 3D"
        || Nombre.StartsWith("GPU Video Engine") || Nombre.StartsWith("GPU PCIe") || Nombre.Contains("Bus Interface")
        || Nombre.StartsWith("GPU Board Power");
    /// <summary>
    /// Static and shared by every row. After changing it, call RefrescarVisible on each row,
    /// because nothing else announces the change.
    /// </summary>
    public static bool VerTodas { get; set; }
    /// <summary>
    /// Only secondary rows hide, and only while VerTodas is off.
    /// </summary>
    public Visibility Visible => !VerTodas && Secundaria ? Visibility.Collapsed : Visibility.Visible;
    public void RefrescarVisible() => OnCambio(nameof(Visible));
}

/// <summary>Grupo de sensores de un mismo componente, con el icono de su tipo</summary>
public class GrupoSensores
{
    public ObservableCollection<SensorFila> Filas { get; } = [];
    public GrupoSensores(string nombre, string tipo) { Nombre = nombre; Tipo = tipo; }
    public string Nombre { get; }
    public string Tipo { get; }
    /// <summary>
    /// FindResource throws if the key is missing. Any unlisted type uses the generic equipment
    /// icon.
    /// </summary>
    public Geometry Icono => (Geometry)Application.Current.FindResource(Tipo switch
    {
        "Procesador" => "IconoProcesador",
        "Memoria" => "IconoMemoria",
        "Disco" => "IconoDisco",
        "Batería" or "Fuente de poder" => "IconoRayo",
        "Red" => "IconoWifi",
        "Refrigeración" => "IconoTemperaturas",
        "Placa madre" or "Placa madre (sensores)" or "Controlador del notebook" => "IconoConfiguracion",
        _ => "IconoEquipo",
    });
    /// <summary>
    /// Counted over all rows, whatever VerTodas is set to.
    /// </summary>
    public int Ocultas => Filas.Count(f => f.Secundaria);
}

/// <summary>Ventana para entrar a la página de un fabricante y bajar lo que
/// ofrece, sin abrir el navegador afuera. WebView2 hace de navegador liviano;
/// las descargas se guardan en la carpeta de Descargas del programa y se
/// abren para instalarlas.
///
/// Seguridad: la ventana solo navega por https dentro de los dominios
/// permitidos para el sitio de entrada; cualquier otra navegación se cancela
/// y se avisa.</summary>
public class NavegadorInterno : Window
{
    readonly Microsoft.Web.WebView2.Wpf.WebView2 _web = new();
    readonly System.Windows.Controls.TextBlock _estado = new() { Margin = new Thickness(12, 6, 12, 6), TextWrapping = TextWrapping.Wrap };

    public NavegadorInterno(Window dueño, string titulo, string url)
    {
        Owner = dueño;
        Title = titulo;
        Width = 1100; Height = 760;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var panel = new System.Windows.Controls.DockPanel();
        System.Windows.Controls.DockPanel.SetDock(_estado, System.Windows.Controls.Dock.Bottom);
        panel.Children.Add(_estado);
        panel.Children.Add(_web);
        Content = panel;
        Loaded += async (_, _) => await Iniciar(url);
        // Releases the WebView2 control and its browser process when the window closes.
        Closed += (_, _) => _web.Dispose();
    }

    /// <summary>¿Está instalado el tiempo de ejecución de WebView2?</summary>
    public static bool HayWebView2()
    {
        // A missing runtime shows up as this exception rather than as null, so both cases count as
        // not installed.
        try { return Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString() is not null; }
        catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) { return false; }
    }

    async Task Iniciar(string url)
    {
        try
        {
            // A user-data folder of its own under the program's config folder keeps cookies and
            // cache apart from other profiles.
            var usuario = Path.Combine(Servicios.Config.Carpeta, "navegador");
            var entorno = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(null, usuario);
            await _web.EnsureCoreWebView2Async(entorno);
            // las descargas van a la carpeta de Descargas del programa
            var carpeta = Servicios.Descargas.Carpeta;
            // Created before being set as the download path, so the first download has somewhere
            // to go.
            Directory.CreateDirectory(carpeta);
            _web.CoreWebView2.Profile.DefaultDownloadFolderPath = carpeta;
            // la ventana solo navega dentro de esos dominios
            var permitidos = Permitidos(new Uri(url).Host);
            _web.CoreWebView2.NavigationStarting += (_, e) =>
            {
                // Only about: pages and https on an allowed host go through. http, file and
                // unparseable addresses are cancelled.
                if (Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) && (uri.Scheme == "about" || (uri.Scheme == "https" && Permitido(uri.Host, permitidos))))
                    return;
                e.Cancel = true;
                _estado.Text = "Por seguridad, esta ventana solo abre páginas de " + string.Join(", ", permitidos) + ".";
            };
            // New windows are not opened. The address is loaded here instead, where
            // NavigationStarting still filters it.
            _web.CoreWebView2.NewWindowRequested += (_, e) => { e.Handled = true; _web.CoreWebView2.Navigate(e.Uri); };
            _web.CoreWebView2.DownloadStarting += (_, e) =>
            {
                var op = e.DownloadOperation;
                _estado.Text = "Descargando " + System.IO.Path.GetFileName(op.ResultFilePath) + "…";
                op.BytesReceivedChanged += (_, _) => _estado.Text =
                    $"Descargando {System.IO.Path.GetFileName(op.ResultFilePath)}: {(op.TotalBytesToReceive is > 0 ? (ulong)(op.BytesReceived * 100) / (ulong)op.TotalBytesToReceive : (ulong)(op.BytesReceived / 1048576))} {(op.TotalBytesToReceive is > 0 ? "%" : "MB")}";
                op.StateChanged += (_, _) =>
                {
                    if (op.State == Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.Completed)
                        _estado.Text = "Listo: " + op.ResultFilePath + ". Ábrelo para instalarlo.";
                    else if (op.State == Microsoft.Web.WebView2.Core.CoreWebView2DownloadState.Interrupted)
                        _estado.Text = "La descarga se interrumpió.";
                };
            };
            _estado.Text = $"Página oficial: {new Uri(url).Host}. Las descargas se guardan en {carpeta}.";
            _web.CoreWebView2.Navigate(url);
        }
        catch (Exception e) { _estado.Text = "No se pudo mostrar la página. " + e.Message; }
    }

    /// <summary>Dominios a los que esta ventana tiene permiso de navegar: el
    /// del sitio de entrada y, para algunos fabricantes, otros dominios suyos.
    /// Los demás se bloquean.</summary>
    public static string[] Permitidos(string host)
    {
        var partes = host.ToLowerInvariant().Split('.');
        var cuantas = partes.Length >= 3 && new[] { "com", "co", "net", "org" }.Contains(partes[^2]) && partes[^1].Length == 2 ? 3 : 2;
        var dominio = string.Join('.', partes.TakeLast(cuantas));
        string[] adicionales = dominio switch
        {
            "logitechg.com" => ["logi.com", "logitech.com"],
            "razer.com" => ["razerzone.com"],
            "intel.com" or "intel.la" => ["intel.com", "intel.la"],
            "amd.com" => ["amd.com"],
            "acer.com" => ["acer.com"],
            "hyperx.com" => ["hp.com"],
            "coolermaster.com" => ["coolermaster.com"],
            "opera.com" => ["opera.com", "operacdn.com"],
            _ => [],
        };
        // The entry domain always goes first, and Distinct removes the repeats that some vendor
        // lists include, such as intel.com.
        return adicionales.Prepend(dominio).Distinct().ToArray();
    }

    /// <summary>Un host pertenece a un dominio si es ese mismo o un
    /// subdominio suyo</summary>
    public static bool Permitido(string host, string[] permitidos)
        => permitidos.Any(p => host.Equals(p, StringComparison.OrdinalIgnoreCase)
            || host.EndsWith("." + p, StringComparison.OrdinalIgnoreCase));

    /// <summary>Abre la página dentro del programa. Si Windows no trae WebView2,
    /// ofrece instalarlo desde Microsoft; con «No» se abre la página en el
    /// navegador del sistema</summary>
    public static async Task Abrir(Window dueño, string titulo, string url)
    {
        // The window is shown modeless, so this returns without waiting for the user to close it.
        if (HayWebView2()) { new NavegadorInterno(dueño, titulo, url).Show(); return; }
        var r = MessageBox.Show(dueño,
            "Este Windows no tiene el componente WebView2 que muestra páginas dentro del programa (pasa en versiones recortadas). ¿Instalarlo desde Microsoft (unos 2 MB)? Con «No» se abre la página en el navegador.",
            titulo, MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        if (r == MessageBoxResult.Yes)
        {
            // The installer is downloaded and run silently. Afterwards the runtime is checked
            // again, and the window opens only if the install worked.
            await Servicios.Descargas.InstalarArchivo(
                await Servicios.Descargas.Bajar("https://go.microsoft.com/fwlink/p/?LinkId=2124703", null, new Progress<string>(), CancellationToken.None),
                "Microsoft Corporation", "/silent /install", new Progress<string>());
            if (HayWebView2()) new NavegadorInterno(dueño, titulo, url).Show();
        }
        else if (r == MessageBoxResult.No)
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
    }
}
