using System.Collections.ObjectModel;
using KitRendimiento.Servicios;

namespace KitRendimiento;

/// <summary>Vista Red: los pings de cada segundo a los destinos guardados y a los servidores de
/// los juegos abiertos, la conexión y el WiFi, los cortes y la prueba de velocidad.</summary>
public class VistaRed : Notif
{
    /// <summary>La conexión, el WiFi y los cortes cambian poco: se releen cada medio minuto.</summary>
    private static readonly TimeSpan CadaEstado = TimeSpan.FromSeconds(30);
    private DateTime _proximoEstado = DateTime.MinValue;
    private Task _leyendoEstado = Task.CompletedTask;

    public VistaRed()
    {
        Destinos = new(Config.Actual.Destinos.Select(d => new DestinoPing(d.Nombre, d.Host, true)));
    }

    /// <summary>Los destinos guardados en la configuración.</summary>
    public ObservableCollection<DestinoPing> Destinos { get; }
    /// <summary>Los servidores de los juegos que están abiertos; los maneja la ventana.</summary>
    public ObservableCollection<DestinoPing> DestinosJuegoActivos { get; } = new();

    private string _conexion = "Leyendo la conexión…";
    public string Conexion { get => _conexion; private set => Set(ref _conexion, value); }

    private List<Dato> _wifi = [];
    public List<Dato> Wifi { get => _wifi; private set => Set(ref _wifi, value); }

    private List<Dato> _ajustesWifi = [];
    /// <summary>Ajustes del adaptador WiFi que causan cortes: ahorro de energía, roaming, banda.</summary>
    public List<Dato> AjustesWifi { get => _ajustesWifi; private set => Set(ref _ajustesWifi, value); }

    private List<Dato> _cortes = [];
    /// <summary>Desconexiones del WiFi de los últimos 7 días, de la más nueva a la más vieja.</summary>
    public List<Dato> Cortes { get => _cortes; private set => Set(ref _cortes, value); }

    private string _resumenCortes = "Leyendo los cortes del WiFi…";
    public string ResumenCortes { get => _resumenCortes; private set => Set(ref _resumenCortes, value); }

    private string _etapaVelocidad = "Mide la bajada, la subida y la latencia de tu conexión a internet.";
    public string EtapaVelocidad { get => _etapaVelocidad; private set => Set(ref _etapaVelocidad, value); }

    private double _porcentajeVelocidad;
    public double PorcentajeVelocidad { get => _porcentajeVelocidad; private set => Set(ref _porcentajeVelocidad, value); }

    private string _bajada = "—", _subida = "—", _latencia = "—";
    public string Bajada { get => _bajada; private set => Set(ref _bajada, value); }
    public string Subida { get => _subida; private set => Set(ref _subida, value); }
    public string Latencia { get => _latencia; private set => Set(ref _latencia, value); }

    private List<Dato> _internet = [];
    /// <summary>IP pública, ubicación, proveedor y centro de datos de la última prueba.</summary>
    public List<Dato> Internet { get => _internet; private set => Set(ref _internet, value); }

    private bool _midiendo;
    public bool Midiendo
    {
        get => _midiendo;
        private set { if (Set(ref _midiendo, value)) OnCambio(nameof(NoMidiendo)); }
    }
    public bool NoMidiendo => !_midiendo;

    /// <summary>Cada segundo: un ping a cada destino, todos a la vez. Trabaja sobre una copia de
    /// las listas, porque la ventana puede cambiar los destinos de juego mientras espera. Cada
    /// medio minuto relee además la conexión, sin esperarla.</summary>
    public async Task Tick()
    {
        if (DateTime.UtcNow >= _proximoEstado && _leyendoEstado.IsCompleted)
        {
            _proximoEstado = DateTime.UtcNow + CadaEstado;
            _leyendoEstado = LeerEstado();
        }
        var destinos = Destinos.Concat(DestinosJuegoActivos).ToArray();
        await Task.WhenAll(destinos.Select(d => d.Medir()));
    }

    private async Task LeerEstado()
    {
        try
        {
            var (conexion, wifi, ajustes, cortes, ultimas24h) = await Task.Run(() =>
            {
                var wifi = Servicios.Red.Wifi();
                var cortes = Servicios.Red.Cortes(7, out var ultimas24h);
                return (Servicios.Red.Conexion(), wifi, Servicios.Red.Ajustes(wifi.Adaptador), cortes, ultimas24h);
            });
            Conexion = conexion;
            Wifi = wifi.Datos;
            AjustesWifi = ajustes;
            Cortes = cortes;
            ResumenCortes = ultimas24h switch
            {
                0 => "Sin cortes del WiFi en las últimas 24 horas.",
                1 => "El WiFi se cortó 1 vez en las últimas 24 horas.",
                _ => $"El WiFi se cortó {ultimas24h} veces en las últimas 24 horas.",
            };
        }
        catch (Exception ex) { Conexion = "No se pudo leer la conexión: " + ex.Message; }
    }

    /// <summary>La prueba de velocidad. Guarda la subida medida, que leen las recomendaciones.
    /// No lanza: los errores quedan en <see cref="EtapaVelocidad"/>.</summary>
    public async Task MedirInternet()
    {
        if (Midiendo) return;
        Midiendo = true;
        PorcentajeVelocidad = 0;
        Bajada = Subida = Latencia = "—";
        Internet = [];
        try
        {
            // Progress se crea en el hilo de la interfaz y le devuelve allí cada avance.
            var avance = new Progress<Servicios.Red.AvanceVelocidad>(a =>
            {
                EtapaVelocidad = a.Etapa;
                PorcentajeVelocidad = a.Porcentaje;
                // La bajada ocupa la barra hasta el 69 %; desde el 70 %, la subida.
                if (a.Mbps is { } mbps)
                    if (a.Porcentaje < 70) Bajada = Mbps(mbps); else Subida = Mbps(mbps);
            });
            var velocidad = await Servicios.Red.MedirInternet(avance, CancellationToken.None);
            Bajada = Mbps(velocidad.BajadaMbps);
            Subida = Mbps(velocidad.SubidaMbps);
            Latencia = velocidad.LatenciaMs is { } ms ? $"{ms:0} ms" : "sin respuesta";
            Internet =
            [
                new("IP pública", velocidad.Conexion.Ip),
                new("Ubicación", velocidad.Conexion.Ubicacion),
                new("Proveedor", velocidad.Conexion.Proveedor),
                new("Centro de datos", velocidad.Conexion.Centro),
            ];
            PorcentajeVelocidad = 100;
            EtapaVelocidad = $"Medición terminada a las {DateTime.Now:t}.";
            Config.Actual.UltimaSubidaMbps = velocidad.SubidaMbps;
            try { Config.Actual.Guardar(); } catch (Exception) { }
        }
        catch (OperationCanceledException) { EtapaVelocidad = "La medición tardó demasiado y se detuvo. Prueba de nuevo."; }
        catch (Exception ex) { EtapaVelocidad = "No se pudo medir: " + ex.Message; }
        finally { Midiendo = false; }
    }

    /// <summary>Quita un destino de la lista y de la configuración y guarda. Si no se puede
    /// guardar, lo devuelve a su lugar y relanza el error.</summary>
    public void QuitarDestino(DestinoPing destino)
    {
        var guardados = Config.Actual.Destinos;
        var enLista = Destinos.IndexOf(destino);
        var enConfig = guardados.FindIndex(d => d.Nombre == destino.Nombre && d.Host == destino.Host);
        var guardado = enConfig >= 0 ? guardados[enConfig] : null;
        if (enLista >= 0) Destinos.RemoveAt(enLista);
        if (guardado != null) guardados.RemoveAt(enConfig);
        try { Config.Actual.Guardar(); }
        catch
        {
            if (guardado != null) guardados.Insert(enConfig, guardado);
            if (enLista >= 0) Destinos.Insert(enLista, destino);
            throw;
        }
    }

    private static string Mbps(double valor) => $"{valor:0.0} Mbps";
}
