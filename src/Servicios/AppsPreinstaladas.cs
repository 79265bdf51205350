using System.ComponentModel;
using System.IO;
using Windows.Management.Deployment;

namespace KitRendimiento.Servicios;

/// <summary>Una app preinstalada de Windows que se puede quitar.</summary>
public class AppPreinstalada : INotifyPropertyChanged
{
    /// <summary>
    /// Backing field for Elegida, so every change can raise PropertyChanged.
    /// </summary>
    private bool _elegida;

    public required string Nombre { get; init; }
    public required string Descripcion { get; init; }
    public required string Paquete { get; init; }
    public required string Familia { get; init; }
    public string? Carpeta { get; init; }

    public bool Elegida
    {
        get => _elegida;
        // Notifies on every set, even when the value does not change, to keep a bound checkbox in
        // sync.
        set { _elegida = value; PropertyChanged?.Invoke(this, new(nameof(Elegida))); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>Una app ya quitada, recordada con lo necesario para volver
/// a ponerla.</summary>
public record AppQuitada(string Nombre, string Paquete, string Familia,
                         string? Carpeta, DateTime Fecha);

/// <summary>
/// Las apps que trae Windows y se pueden quitar de la cuenta del usuario. Solo se ofrecen las de
/// esta lista; el resto (tienda, cámara, calculadora, Xbox…) no se toca.
/// </summary>
public static class AppsPreinstaladas
{
    private static readonly Dictionary<string, (string Nombre, string Descripcion)> Conocidas = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Microsoft.BingNews"] = ("Noticias", "Titulares de Microsoft Start."),
        ["Microsoft.BingWeather"] = ("El Tiempo", "Pronóstico del tiempo de MSN."),
        ["Microsoft.BingSearch"] = ("Búsqueda de Bing", "Búsqueda web de Bing fuera del navegador."),
        ["Microsoft.GetHelp"] = ("Obtener ayuda", "Asistente de soporte de Microsoft."),
        ["Microsoft.Getstarted"] = ("Consejos", "Recorridos y sugerencias de Windows."),
        ["Microsoft.MicrosoftSolitaireCollection"] = ("Microsoft Solitaire Collection", "Juegos de cartas con anuncios."),
        ["Microsoft.MicrosoftOfficeHub"] = ("Microsoft 365", "Acceso a Office en la web y ofertas de suscripción."),
        ["Microsoft.People"] = ("Contactos", "Libreta de contactos de la cuenta de Microsoft."),
        ["Microsoft.WindowsFeedbackHub"] = ("Centro de opiniones", "Envío de comentarios a Microsoft."),
        ["Microsoft.WindowsMaps"] = ("Mapas", "Mapas sin conexión de Bing."),
        ["Microsoft.ZuneVideo"] = ("Películas y TV", "Reproductor y tienda de video."),
        ["Microsoft.549981C3F5F10"] = ("Cortana", "Asistente de voz de Windows."),
        ["Microsoft.Todos"] = ("Microsoft To Do", "Listas de tareas de la cuenta de Microsoft."),
        ["Microsoft.PowerAutomateDesktop"] = ("Power Automate", "Automatización de tareas de escritorio."),
        ["Microsoft.MixedReality.Portal"] = ("Portal de realidad mixta", "Solo sirve con un visor de realidad mixta."),
        ["Microsoft.Microsoft3DViewer"] = ("Visor 3D", "Visor de modelos 3D."),
        ["Microsoft.SkypeApp"] = ("Skype", "Llamadas y mensajes de Skype."),
        ["MicrosoftTeams"] = ("Chat de Teams personal", "El chat de la barra de tareas; no es el Teams de trabajo."),
        ["Clipchamp.Clipchamp"] = ("Clipchamp", "Editor de video en línea."),
    };

    /// <summary>Las apps de la lista instaladas para esta cuenta.</summary>
    public static List<AppPreinstalada> Leer()
        => new PackageManager().FindPackagesForUser(string.Empty)
            .Where(p => !p.IsFramework && !p.IsResourcePackage && Conocidas.ContainsKey(p.Id.Name))
            .Select(p => new AppPreinstalada
            {
                Nombre = Conocidas[p.Id.Name].Nombre,
                Descripcion = Conocidas[p.Id.Name].Descripcion,
                Paquete = p.Id.FullName,
                Familia = p.Id.FamilyName,
                Carpeta = p.InstalledPath,
            })
            .DistinctBy(a => a.Familia)
            .OrderBy(a => a.Nombre, StringComparer.CurrentCultureIgnoreCase)
            .ToList();

    /// <summary>Quita la app de esta cuenta y la recuerda para poder volver a ponerla.</summary>
    public static void Quitar(AppPreinstalada app)
    {
        new PackageManager().RemovePackageAsync(app.Paquete).AsTask().GetAwaiter().GetResult();
        Config.Actual.AppsQuitadas.Add(new AppQuitada(app.Nombre, app.Paquete, app.Familia, app.Carpeta, DateTime.Now));
        Config.Actual.Guardar();
    }

    /// <summary>La vuelve a registrar desde su carpeta. Falso si Windows ya borró los archivos.</summary>
    public static bool Reinstalar(AppQuitada app)
    {
        var manifiesto = app.Carpeta is null ? null : Path.Combine(app.Carpeta, "AppxManifest.xml");
        if (manifiesto is null || !File.Exists(manifiesto)) return false;
        new PackageManager().RegisterPackageAsync(new Uri(manifiesto), null, DeploymentOptions.None)
            .AsTask().GetAwaiter().GetResult();
        Config.Actual.AppsQuitadas.Remove(app);
        Config.Actual.Guardar();
        return true;
    }

    /// <summary>La página de la app en Microsoft Store.</summary>
    public static string EnlaceTienda(AppQuitada app) => "ms-windows-store://pdp/?PFN=" + app.Familia;
}
