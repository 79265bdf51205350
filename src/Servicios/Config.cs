/*
 * Keeps the user's preferences as one object that is saved as indented JSON in a data folder.
 * `Carpeta` picks that folder once: it uses the environment variable if set, and otherwise uses a
 * folder under ApplicationData, first moving an older folder to the new name if only the older one
 * exists. `Actual` loads `config.json` on first use and falls back to defaults if the file is
 * missing or unreadable. `Guardar` writes the whole object to a temporary file and then moves it
 * over `config.json`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace KitRendimiento.Servicios;

/// <summary>Preferencias persistentes (<c>%APPDATA%\NexCore\config.json</c>).</summary>
public class Config {
    /// <summary>Variable de entorno que mueve la carpeta de datos.</summary>
    public const string VariableCarpeta = "NORVOLIO_CARPETA";

    /// <summary>
    /// Runs once, when the type is first used, so later changes to the environment variable are not
    /// seen.
    /// </summary>
    public static string Carpeta { get; } = PrepararCarpeta();

    static string PrepararCarpeta() {
        var raiz = Environment.GetEnvironmentVariable(VariableCarpeta);
        // A null or empty variable falls through to the default folder, and the folder is created
        // so callers can write at once.
        if (raiz is { Length: > 0 }) {
            Directory.CreateDirectory(raiz);
            return raiz;
        }
        var datos = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        var nueva = Path.Combine(datos, "NorvoLio");
        var anterior = Path.Combine(datos, "KitRendimiento");
        // Renombrado 0.6.0: la carpeta pasa de KitRendimiento a NorvoLio. Cada primer arranque
        // de versión nueva migra aquí lo guardado antes, sin tocar nada si ya está hecho.
        try {
            // Moves only when the new folder is absent and the old one exists, so if both exist
            // nothing moves. I/O and access errors are swallowed.
            if (!Directory.Exists(nueva) && Directory.Exists(anterior)) Directory.Move(anterior, nueva);
        } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) {
        }
        // If the move failed, the old folder stays in use so earlier saves are still found.
        if (!Directory.Exists(nueva) && Directory.Exists(anterior)) return anterior;
        return nueva;
    }

    static readonly JsonSerializerOptions Opciones = new() { WriteIndented = true };
    static readonly object Bloqueo = new();
    static string Ruta => Path.Combine(Carpeta, "config.json");
    static Config? _actual;
    /// <summary>
    /// The first read loads from disk and later reads return that same instance, so edits made
    /// through `Actual` are what its `Guardar` writes.
    /// </summary>
    public static Config Actual => _actual ??= Cargar();

    public string Perfil { get; set; }
    public Dictionary<string, string> DestinosJuego { get; set; } = [];
    public Dictionary<string, DateTime> AvisosRevisados { get; set; } = [];
    public string NombreSaludo { get; set; }
    public ResultadoAccionInicio? UltimaAccionInicio { get; set; }
    public DateTime? ReinicioSolicitadoEn { get; set; }
    public bool ModoLigero { get; set; }
    public bool ModoJuegoAuto { get; set; }
    public bool ModoAutoPerfil { get; set; }
    /// <summary>Además de la carga del sistema y el rendimiento, muestra cuántos fotogramas por segundo marca
    /// el juego que sigue. Solo al jugar, y solo si se ha instalado PresentMon.</summary>
    public bool ContadorFps { get; set; }
    /// <summary>
    /// System.Text.Json only sets properties present in the file, so a file without this key keeps
    /// `true`.
    /// </summary>
    public bool FrenarFondo { get; set; } = true;
    public bool NucleosRendimiento { get; set; } = true;
    public bool PausarWindowsAlJugar { get; set; } = true;
    public PausaJuego PausaJuego { get; set; }
    public string RegistroId { get; set; }
    public int IntentosPawnIO { get; set; }
    public RevisionDns RevisionDns { get; set; }
    public double? UltimaSubidaMbps { get; set; }
    public ValoresPerifericos? PerifericosOriginal { get; set; }
    /// <summary>Apps elegidas para cerrar cada vez que se activa Jugar.</summary>
    public List<string> CerrarAlJugar { get; set; } = [];
    public bool EnviarDiagnostico { get; set; } = true;
    public List<Medicion> Mediciones { get; set; } = [];
    public string? PlanAntesDeJugar { get; set; }
    public string? PlanCreado { get; set; }
    public List<AppQuitada> AppsQuitadas { get; set; } = [];
    public Dictionary<string, RespaldoJuego> RespaldosJuego { get; set; } = [];
    public Dictionary<string, List<ResultadoFluidez>> Fluidez { get; set; } = [];
    /// <summary>
    /// A file that has its own `Destinos`, even an empty list, replaces these two defaults.
    /// </summary>
    public List<DestinoGuardado> Destinos { get; set; } = [new DestinoGuardado("Google DNS", "8.8.8.8"), new DestinoGuardado("Cloudflare", "1.1.1.1")];
    public List<string> AjustesDesdeInicio { get; set; } = [];

    static Config Cargar() {
        // Corrupt JSON, I/O errors and a literal `null` all give a fresh default object.
        try { if (File.Exists(Ruta)) return JsonSerializer.Deserialize<Config>(File.ReadAllText(Ruta)) ?? new Config(); } catch { }
        return new Config();
    }

    public void Guardar() {
        Directory.CreateDirectory(Carpeta);
        // Each call gets its own temporary name, so two saves never write the same temporary file.
        var temporal = Ruta + "." + Guid.NewGuid().ToString("N") + ".tmp";
        lock (Bloqueo) {
            try {
                File.WriteAllText(temporal, JsonSerializer.Serialize(this, Opciones));
                // If the write above throws, `config.json` is left as it was instead of
                // half-written.
                File.Move(temporal, Ruta, overwrite: true);
            } finally {
                // After a successful move the temporary file no longer exists, and deleting a
                // missing file does not throw.
                File.Delete(temporal);
            }
        }
    }
}
