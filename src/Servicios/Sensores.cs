using System.Collections.Generic;
using System.Linq;
using LibreHardwareMonitor.Hardware;

namespace KitRendimiento.Servicios;

/// Mide la temperatura y el giro de los ventiladores leyendo los sensores integrados a
/// las placas. La librería cambia la lectura según el chip de cada fabricante y también
/// cuando hay un nuevo modelo, así que se conserva la API establecida y se aísla el
/// contacto con el driver: si un placa rara no responde, la pantalla sigue abriéndose.
public sealed class Sensores : IDisposable
{
    /// <summary>
    /// Every hardware class is enabled so Leer returns every reading, but only GPUs can ever enter
    /// _controles.
    /// </summary>
    private readonly Computer _pc = new()
    {
        IsCpuEnabled = true,
        IsGpuEnabled = true,
        IsMemoryEnabled = true,
        IsMotherboardEnabled = true,   // chip Super I/O: temperaturas de placa y ventiladores
        IsStorageEnabled = true,       // temperatura de los discos
        IsControllerEnabled = true,    // algunos ventiladores cuelgan del controlador de vídeo
        IsBatteryEnabled = true,
    };

    private bool _abierto;

    /// <summary>
    /// El driver y los registros de Super I/O se comparten entre hilos; leer la placa
    /// desde varios puntos a la vez puede dejar el hardware en un estado incoherente.
    /// <br/>
    /// Un cierre de la app puede congelarse dentro de una lectura y otra escritura desde
    /// cualquier hilo puede colgarse si el driver no responde. El disparador no debe
    /// depender de ese cierre lento: la app restaura antes y aquí solo quedan esperas de
    /// microsegundos al habitual timer de fondo.</summary>
    private readonly object _acceso = new();

    /// <summary>
    /// Los ventiladores que la placa o la tarjeta sí permiten gobernar por software. La
    /// clave, y a la vez el Control que sirve para tocarlo; se rellena en cada <see cref="Leer"/>
    /// porque depende de lo que informa el último barrido del hardware.
    /// <br/>
    /// Por pista y no de carrerilla: SetSoftware reportaría éxito contra un Control
    /// paralelo sin cancelar la consigna anterior, dejando el ventilador atascado en la
    /// última intensidad pedida aunque en pantalla todo pareciera restaurado.</summary>
    private readonly Dictionary<string, (IHardware Hw, ISensor Sensor)> _controles = new();

    /// <summary>
    /// Leer returns an empty list until this has run, so the scan never touches a closed Computer.
    /// </summary>
    public void Abrir()
    {
        lock (_acceso)
        {
            _pc.Open();
            _abierto = true;
        }
    }

    public IReadOnlyList<ControlVentilador> Controles
    {
        get
        {
            lock (_acceso)
                return _controles.Select(x => new ControlVentilador(
                    x.Key, x.Value.Hw.Name, x.Value.Sensor.Name, x.Key == _idRefuerzo)).ToArray();
        }
    }

    public List<Lectura> Leer()
    {
        lock (_acceso)
        {
            var salida = new List<Lectura>();
            if (!_abierto) return salida;
            // Rebuilt on every scan so an id never points at a control the last sweep no longer
            // reports.
            _controles.Clear();

            foreach (var hw in _pc.Hardware)
            {
                Recorrer(hw, hw, salida);
                // Boosting needs admin rights, a GPU, and a believable fan and temperature
                // reading. A card reporting nonsense is listed but never offered for control.
                if (!App.EsAdmin || !EsGpu(hw) || !LecturaVentiladorValida(hw)) continue;

                // The control's software range must include 100 because Reforzar asks for exactly
                // 100. A control already in software mode is skipped unless it is the active
                // boost, so the boost stays listed while it runs.
                foreach (var s in hw.Sensors.Where(s =>
                    s.SensorType == SensorType.Control &&
                    s.Value is >= 0 and <= 100 &&
                    s.Control is { MinSoftwareValue: <= 100, MaxSoftwareValue: >= 100 } c &&
                    (c.ControlMode == ControlMode.Default || c == _refuerzo)))
                    _controles[s.Identifier.ToString()] = (hw, s);
            }

            // The boost ends at the first scan after its 30 seconds, or as soon as its control
            // drops out of the list. How late it ends depends on how often Leer is called.
            if (_refuerzo != null && (DateTime.UtcNow >= _finRefuerzo
                || _idRefuerzo == null || !_controles.ContainsKey(_idRefuerzo)))
                RestaurarAutomatico();
            return salida;
        }
    }

    private static bool EsGpu(IHardware h) => h.HardwareType is
        HardwareType.GpuNvidia or HardwareType.GpuAmd or HardwareType.GpuIntel;

    private static bool LecturaVentiladorValida(IHardware h)
        => h.Sensors.Any(s => s.SensorType == SensorType.Fan && s.Value is >= 0 and < 20000)
        && h.Sensors.Any(s => s.SensorType == SensorType.Temperature && s.Value is > 0 and < 100);

    /// <summary>
    /// Throws if the id is not in the last scan. Only one fan is boosted at a time.
    /// </summary>
    public void Reforzar(string id)
    {
        lock (_acceso)
        {
            if (!_controles.TryGetValue(id, out var ventilador)
                || ventilador.Sensor.Control is not IControl control)
                throw new InvalidOperationException(
                    "El controlador ya no informa que admite el ajuste.");

            // The previous boost is released before the mode check, because a fan we boosted
            // ourselves would no longer be in Default mode.
            RestaurarAutomatico();
            if (control.ControlMode != ControlMode.Default)
                throw new InvalidOperationException(
                    "Pon el ventilador en modo automático desde el software de la GPU antes de " +
                    "usar el refuerzo.");
            // The boost is recorded before SetSoftware so the catch below has something to
            // restore.
            _refuerzo = control;
            _idRefuerzo = id;
            _finRefuerzo = DateTime.UtcNow.AddSeconds(30);
            try { control.SetSoftware(100); }
            catch { RestaurarAutomatico(); throw; }   // no dejar el ventilador a fuego si algo falló a medias
        }
    }

    public void RestaurarAutomatico()
    {
        lock (_acceso)
        {
            // Calling this with no boost active does nothing, so it is safe to call repeatedly.
            if (_refuerzo == null) return;
            _refuerzo.SetDefault();
            _refuerzo = null;
            _idRefuerzo = null;
        }
    }

    // --- interno ---
    private IControl? _refuerzo;       // gobierno de refuerzo temporal por software
    private string? _idRefuerzo;
    private DateTime _finRefuerzo;

    private static void Recorrer(IHardware raiz, IHardware h, List<Lectura> lecturas)
    {
        // Cada pieza se actualiza y luego se recorren sus subunidades, de modo que los
        // chips Super I/O y cualquier controlador colgado de otro hardware también se lean.
        try { h.Update(); } catch { /* hardware atascado: sus lecturas quedan vacías en lugar de un error */ }
        foreach (var s in h.Sensors)
            lecturas.Add(new Lectura(
                s.Identifier.ToString(),
                raiz.Name,
                raiz.HardwareType.ToString(),
                ReferenceEquals(h, raiz) ? s.Name : h.Name + " · " + s.Name,
                s.SensorType.ToString(),
                s.Value,
                s.Min,
                s.Max));
        foreach (var sub in h.SubHardware) Recorrer(raiz, sub, lecturas);
    }

    public void Dispose()
    {
        lock (_acceso)
        {
            // El cierre es el último paso de la app: si una llamada a la placa se queda
            // colgada, la ventana de trabajo no debe prolongarse después de Restaurar().
            if (!_abierto) return;
            _abierto = false;
            try { RestaurarAutomatico(); }
            finally { try { _pc.Close(); } catch { /* el driver no respondió: seguimos cerrando */ } }
        }
    }
}
