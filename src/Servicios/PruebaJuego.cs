using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;

namespace KitRendimiento.Servicios;

/// <summary>
/// Una prueba de fluidez de un juego: FPS medios, el «1 % bajo» y el porcentaje de fotogramas que
/// fueron tirones. <see cref="Config.Fluidez"/> las guarda por juego en orden de fecha.
/// </summary>
public record ResultadoFluidez(DateTime Fecha, double Fps, double Bajo, double Tirones, string? Escena, bool Optimizado);

/// <summary>
/// Prueba de fluidez: 30 segundos de fotogramas del juego, leídos con el mismo motor que el contador
/// de FPS (PresentMon, ver <see cref="ContadorFotogramas"/>), y su resumen.
/// </summary>
public static class PruebaJuego
{
    // El archivo y la huella son los que ContadorFotogramas.Iniciar exige para arrancar el motor.
    private const string Archivo = "PresentMon-2.6.0-x64.exe";
    private const string Enlace = "https://github.com/GameTechDev/PresentMon/releases/download/v2.6.0/" + Archivo;
    private const int Segundos = 30;

    private static string Ruta => Path.Combine(Config.Carpeta, Archivo);

    /// <summary>PresentMon está en la carpeta de datos y su huella es la esperada.</summary>
    public static bool TieneMotor => Verificado(Ruta);

    /// <summary>Descarga PresentMon de GitHub a la carpeta de datos y comprueba su SHA-256.</summary>
    public static async Task Preparar()
    {
        if (TieneMotor) return;
        Directory.CreateDirectory(Config.Carpeta);
        // Se baja con otro nombre: solo un archivo con la huella correcta queda con el del motor.
        string temporal = Ruta + ".parcial";
        using (HttpClient http = new() { Timeout = TimeSpan.FromMinutes(5) })
        using (HttpResponseMessage respuesta = await http.GetAsync(Enlace, HttpCompletionOption.ResponseHeadersRead))
        {
            respuesta.EnsureSuccessStatusCode();
            await using Stream origen = await respuesta.Content.ReadAsStreamAsync();
            await using FileStream destino = File.Create(temporal);
            await origen.CopyToAsync(destino);
        }
        if (!Verificado(temporal))
        {
            File.Delete(temporal);
            throw new InvalidOperationException("El archivo descargado no coincide con la huella SHA-256 de PresentMon.");
        }
        File.Move(temporal, Ruta, true);
    }

    private static bool Verificado(string archivo)
    {
        if (!File.Exists(archivo)) return false;
        using FileStream datos = File.OpenRead(archivo);
        return Convert.ToHexString(SHA256.HashData(datos)).Equals(ContadorFotogramas.Huella, StringComparison.Ordinal);
    }

    /// <summary>
    /// El proceso del juego que se mide: entre los suyos, el que tiene ventana y más memoria ocupa.
    /// Un juego sin nombres de proceso (fuera del catálogo) se busca por el nombre de su ejecutable.
    /// </summary>
    public static int Proceso(Juego juego)
    {
        string? ejecutable = juego.Ejecutable ?? juego.ArchivoIcono;
        IEnumerable<string> nombres = ejecutable is null ? juego.Procesos
            : juego.Procesos.Append(Path.GetFileNameWithoutExtension(ejecutable));
        (int Id, long Memoria)? principal = null;
        foreach (string nombre in nombres.Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (Process proceso in Process.GetProcessesByName(nombre))
                using (proceso)
                {
                    try
                    {
                        if (proceso.MainWindowHandle != IntPtr.Zero && proceso.WorkingSet64 > (principal?.Memoria ?? -1))
                            principal = (proceso.Id, proceso.WorkingSet64);
                    }
                    catch (InvalidOperationException) { }
                }
        return principal?.Id ?? throw new InvalidOperationException($"Abre {juego.Nombre} y vuelve a pulsar: la prueba mide el juego mientras corre.");
    }

    /// <summary>Lee 30 s de fotogramas del proceso <paramref name="pid"/> y los resume. Windows y administrador.</summary>
    public static async Task<ResultadoFluidez> Medir(int pid)
    {
        // Abierto solo para lectura desde la huella hasta el final: nadie lo reemplaza antes de que arranque.
        using FileStream? bloqueo = File.Exists(Ruta) ? File.OpenRead(Ruta) : null;
        if (!TieneMotor) throw new InvalidOperationException("Falta PresentMon para medir.");
        string escena;
        try
        {
            using Process juego = Process.GetProcessById(pid);
            escena = juego.MainWindowTitle;
        }
        catch (ArgumentException) { throw new InvalidOperationException("El juego se cerró antes de medir."); }

        // Como el contador, con otra sesión para no cerrar la suya.
        using Process motor = Process.Start(ContadorFotogramas.Arranque(Ruta, pid, "KitRendimiento-prueba")) ?? throw new InvalidOperationException("PresentMon no arrancó.");
        motor.ErrorDataReceived += (_, _) => { };
        motor.BeginErrorReadLine();

        List<double> tiempos = [];
        // A los 30 s se cierra el motor: su salida termina y la lectura acaba aunque el juego no
        // entregue más imágenes.
        using (new Timer(_ => Cerrar(motor), null, TimeSpan.FromSeconds(Segundos), Timeout.InfiniteTimeSpan))
        {
            string? cabecera = await motor.StandardOutput.ReadLineAsync();
            if (cabecera is not null)
            {
                string[] campos = cabecera.Split(',');
                // Las columnas se buscan por el nombre, como en el contador.
                int posMs = Array.FindIndex(campos, c => c.Trim().Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase));
                int posPid = Array.FindIndex(campos, c => c.Trim().Equals("ProcessID", StringComparison.OrdinalIgnoreCase));
                if (posMs < 0) posMs = campos.Length > 10 ? 10 : 1;
                string? linea;
                while ((linea = await motor.StandardOutput.ReadLineAsync()) is not null)
                {
                    string[] c = linea.Split(',');
                    // Solo cuentan las imágenes del proceso medido, con un intervalo positivo.
                    if (posPid >= 0 && c.Length > Math.Max(posMs, posPid)
                        && int.TryParse(c[posPid], out int pidFila) && pidFila == pid
                        && double.TryParse(c[posMs], NumberStyles.Float, CultureInfo.InvariantCulture, out double ms) && ms > 0)
                        tiempos.Add(ms);
                }
            }
        }
        Cerrar(motor);
        if (tiempos.Count == 0)
            throw new InvalidOperationException("No llegaron imágenes del juego. Déjalo en primer plano durante la prueba.");
        (double fps, double bajo, double tirones) = Estadistica(tiempos);
        return new ResultadoFluidez(DateTime.Now, fps, bajo, tirones, escena, false);
    }

    /// <summary>
    /// Resumen de los tiempos entre fotogramas (ms), con las cuentas del contador: FPS = 1000 / media
    /// de los intervalos; 1 % bajo = 1000 / media del 1 % más lento (al menos uno). Un tirón es un
    /// fotograma que tarda más del doble de la mediana; se da en porcentaje de fotogramas.
    /// </summary>
    public static (double Fps, double Bajo, double Tirones) Estadistica(IReadOnlyCollection<double> milisegundos)
    {
        if (milisegundos.Count == 0) return (0, 0, 0);
        double[] orden = [.. milisegundos.OrderByDescending(x => x)];
        double[] peores = orden[..Math.Max(1, orden.Length / 100)];
        double mediana = (orden[(orden.Length - 1) / 2] + orden[orden.Length / 2]) / 2;
        int tirones = orden.Count(x => x > 2 * mediana);
        return (1000 / orden.Average(), 1000 / peores.Average(), 100.0 * tirones / orden.Length);
    }

    /// <summary>Agrega la prueba al historial del juego, marcada según si estaba optimizado, y guarda.</summary>
    public static void Guardar(Juego juego, ResultadoFluidez resultado, bool optimizado)
    {
        Config c = Config.Actual;
        if (!c.Fluidez.TryGetValue(juego.Id, out List<ResultadoFluidez>? historial))
            c.Fluidez[juego.Id] = historial = [];
        historial.Add(resultado with { Optimizado = optimizado });
        c.Guardar();
    }

    private static void Cerrar(Process motor)
    {
        try { if (!motor.HasExited) motor.Kill(); }
        catch (Exception ex) when (ex is InvalidOperationException or Win32Exception) { }
    }
}
