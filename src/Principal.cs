/*
 * Turns lists of sensor readings into the values a WPF view binds to, through the `Set` and
 * `OnCambio` change notices of `Notif`. Each batch goes in through `Aplicar`, which fills the
 * per-hardware sensor groups and the summary tiles and fans. `ActualizarTiles` also triggers the
 * throttled disk-space read and the five-minute usage history, which `DibujarHistorial` and
 * `Linea` turn into frozen geometries. Warnings take a separate path, `PonerAvisos` then
 * `ActualizarEstadoAvisos`, which sets the overall colour, icon and text. `Secciones` feeds the
 * static equipment summaries and, with the tiles and warnings, the plain-text report from
 * `Informe`.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using KitRendimiento.Servicios;

namespace KitRendimiento
{
    public class Principal : Notif
    {
        public VistaDisco Disco { get; } = new VistaDisco();
        public VistaRed Red { get; } = new VistaRed();
        /// <summary>
        /// Only six tiles are added by the constructor; GpuCarga, DiscoUso and GpuConsumo are
        /// exposed on their own and are left out of Tiles and the report.
        /// </summary>
        public ObservableCollection<Tile> Tiles { get; } = new();
        public ObservableCollection<Dato> Ventiladores { get; } = new();
        public ObservableCollection<Aviso> Avisos { get; } = new();
        public ObservableCollection<Aviso> AvisosPendientes { get; } = new();
        public ObservableCollection<GrupoSensores> Grupos { get; } = new();

        public Tile CpuTemp { get; } = new Tile("Temperatura CPU");
        public Tile GpuTemp { get; } = new Tile("Temperatura GPU");
        public Tile DiscoTemp { get; } = new Tile("Temperatura disco");
        public Tile CpuCarga { get; } = new Tile("Uso de CPU");
        public Tile GpuCarga { get; } = new Tile("Uso de GPU");
        public Tile Ram { get; } = new Tile("Uso de RAM");
        public Tile DiscoUso { get; } = new Tile("Espacio usado");
        public Tile GpuConsumo { get; } = new Tile("Consumo GPU");
        /// <summary>
        /// Private, but still added to Tiles, so it is shown in the tile list and in the report.
        /// </summary>
        private readonly Tile CpuConsumo = new Tile("Consumo CPU");

        /// <summary>
        /// Samples in arrival order; a null value means the reading was missing at that moment, and
        /// that breaks the drawn line.
        /// </summary>
        private readonly Queue<(DateTime Hora, float? Cpu, float? Gpu, float? Ram)> _hist = new();
        /// <summary>
        /// Keyed by the hardware name, so two devices reporting the same name share one group.
        /// </summary>
        private readonly Dictionary<string, GrupoSensores> _grupos = new();
        /// <summary>
        /// Keyed by sensor Id; rows are never removed, so a sensor that stops reporting keeps its
        /// last shown values.
        /// </summary>
        private readonly Dictionary<string, SensorFila> _filas = new();
        // La ocupación del disco no cambia cada segundo: se lee cada medio minuto.
        private DateTime _proximaLecturaDisco;

        /// <summary>
        /// For example a system directory on "C:\" gives "C:"; if no root can be read the value is
        /// empty.
        /// </summary>
        public string UnidadWindows { get; } = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd(Path.DirectorySeparatorChar) ?? "";

        private string _titulo = "Leyendo equipo…";
        public string Titulo { get => _titulo; set => Set(ref _titulo, value); }
        /// <summary>
        /// ToString(3) keeps major, minor and build, such as "Versión 1.4.0".
        /// </summary>
        public string VersionAplicacion => "Versión " + typeof(Principal).Assembly.GetName().Version!.ToString(3);

        private Brush _estadoColor = Aviso.Pincel("Tenue");
        private string _estadoEquipo = "Revisando el equipo";
        public Brush EstadoColor { get => _estadoColor; set => Set(ref _estadoColor, value); }
        private Brush _fondoEstadoEquipo = Aviso.Pincel("Pista");
        public Brush FondoEstadoEquipo { get => _fondoEstadoEquipo; private set => Set(ref _fondoEstadoEquipo, value); }
        private Geometry _iconoEstadoEquipo = Geometry.Empty;
        public Geometry IconoEstadoEquipo { get => _iconoEstadoEquipo; private set => Set(ref _iconoEstadoEquipo, value); }

        private List<Seccion> _secciones = new();
        public List<Seccion> Secciones
        {
            get => _secciones;
            set
            {
                // Set returns false when the list is unchanged, so the dependent notices below are
                // skipped.
                if (!Set(ref _secciones, value)) return;
                // Each of these properties is computed from Secciones on every read, so the view
                // only refreshes them through these notices.
                OnCambio("Windows"); OnCambio(nameof(Procesador)); OnCambio(nameof(Graficos));
                OnCambio(nameof(MemoriaInstalada)); OnCambio(nameof(DiscoPrincipal));
                OnCambio(nameof(EdicionWindows)); OnCambio(nameof(VersionWindows));
            }
        }

        public string Saludo => "Hola, " + (Config.Actual.NombreSaludo ?? Environment.MachineName);
        public void ActualizarSaludo() => OnCambio(nameof(Saludo));

        public string EdicionWindows => EquipoInfo.EdicionWindows;
        public string VersionWindows => EquipoInfo.VersionWindows;

        public string Procesador => DatoEquipo("Procesador", "Modelo");
        /// <summary>
        /// Takes the key, not the value, of the first entry in the video card section that is not
        /// the read-failure marker.
        /// </summary>
        public string Graficos => Secciones.FirstOrDefault(s => s.Titulo == "Tarjeta de video")?.Datos.FirstOrDefault(d => d.Clave != "No se pudo leer")?.Clave ?? "—";
        // 'Total en 2 módulos' hablaba de módulos y no de memoria: aquí se muestra solo la cantidad de RAM.
        public string MemoriaInstalada
        {
            // For example "16 GB en 2 módulos" becomes "16 GB de RAM"; a total without " en " is
            // kept whole before the suffix.
            get { var r = DatoEquipo("Memoria RAM", "Total"); return r == "—" ? r : r.Split(" en ", 2)[0] + " de RAM"; }
        }
        /// <summary>
        /// Falls back to the Windows drive letter, such as "Unidad C:", when no disk model is
        /// listed, and to "—" when that letter is empty too.
        /// </summary>
        public string DiscoPrincipal => Secciones.FirstOrDefault(s => s.Titulo == "Discos")?.Datos.FirstOrDefault(d => !d.Clave.StartsWith("Unidad ", StringComparison.Ordinal) && d.Clave != "No se pudo leer")?.Clave ?? (UnidadWindows.Length > 0 ? "Unidad " + UnidadWindows : "—");
        /// <summary>
        /// TickCount64 counts milliseconds since the system started, so this is the system uptime,
        /// not the app's.
        /// </summary>
        public string TiempoActivo => Formato.Duracion(TimeSpan.FromMilliseconds(Environment.TickCount64));

        private BitmapSource? _foto;
        public BitmapSource? Foto { get => _foto; private set => Set(ref _foto, value!); }
        private string _descripcionFoto = "";
        public string DescripcionFoto { get => _descripcionFoto; private set => Set(ref _descripcionFoto, value); }
        public void MostrarFoto(BitmapSource foto, string descripcion) { Foto = foto; DescripcionFoto = descripcion; }
        public string EstadoEquipo { get => _estadoEquipo; private set => Set(ref _estadoEquipo, value); }
        /// <summary>
        /// Counts only warnings that are not at level "Bien" and have not been marked reviewed.
        /// </summary>
        public string ResumenAvisos => $"Avisos del equipo · {Avisos.Count(a => a.Nivel != "Bien" && !a.Revisado)} pendientes";

        private SerieRendimiento _historialCpu = SerieRendimiento.Vacia;
        public SerieRendimiento HistorialCpu { get => _historialCpu; private set => Set(ref _historialCpu, value); }
        private SerieRendimiento _historialGpu = SerieRendimiento.Vacia;
        public SerieRendimiento HistorialGpu { get => _historialGpu; private set => Set(ref _historialGpu, value); }
        private SerieRendimiento _historialRam = SerieRendimiento.Vacia;
        public SerieRendimiento HistorialRam { get => _historialRam; private set => Set(ref _historialRam, value); }
        private string _periodoRendimiento = "300";
        public string PeriodoRendimiento
        {
            get => _periodoRendimiento;
            set
            {
                // Any value other than the three supported periods in seconds is ignored; an
                // accepted change redraws the history at once instead of waiting for the next
                // reading.
                if ((value == "60" || value == "120" || value == "300") && Set(ref _periodoRendimiento, value))
                    DibujarHistorial(DateTime.UtcNow);
            }
        }

        public Principal()
        {
            foreach (var t in new[] { CpuTemp, GpuTemp, DiscoTemp, CpuCarga, Ram, CpuConsumo }) Tiles.Add(t);
        }

        /// <summary>
        /// Returns "—" when either the section or the key is missing.
        /// </summary>
        private string DatoEquipo(string seccion, string clave) =>
            Secciones.FirstOrDefault(s => s.Titulo == seccion)?.Datos.FirstOrDefault(d => d.Clave == clave)?.Valor ?? "—";

        public void PonerAvisos(List<Aviso> avisos)
        {
            // Una revisión vence a las 24 h.
            foreach (var a in avisos)
                a.Revisado = Config.Actual.AvisosRevisados.TryGetValue(a.Clave, out var t) && DateTime.UtcNow - t < TimeSpan.FromHours(24);

            // Only key, text, reviewed flag, action and button are compared, so the collection is
            // rebuilt only when one of these changes.
            if (Avisos.Select(a => (a.Clave, a.Texto, a.Revisado, a.Accion, a.Boton))
                      .SequenceEqual(avisos.Select(a => (a.Clave, a.Texto, a.Revisado, a.Accion, a.Boton)))) return;

            Avisos.Clear();
            foreach (var a in avisos) Avisos.Add(a);
            ActualizarEstadoAvisos();
        }

        public void ActualizarEstadoAvisos()
        {
            // Pending holds every unreviewed warning, including those at level "Bien".
            var abiertos = Avisos.Where(a => !a.Revisado).ToArray();

            // The bound collection is cleared and refilled only when its sequence differs, which
            // avoids needless list resets in the view.
            if (!AvisosPendientes.SequenceEqual(abiertos))
            {
                AvisosPendientes.Clear();
                foreach (var a in abiertos) AvisosPendientes.Add(a);
            }

            // Error beats Atención, which beats green; a level other than these and "Bien" keeps
            // the colour green but still yields the "avisos para revisar" text.
            var rojo = abiertos.Any(a => a.Nivel == "Error");
            var aviso = abiertos.Any(a => a.Nivel != "Bien");
            var naranja = abiertos.Any(a => a.Nivel == "Atención");
            EstadoColor = Aviso.Pincel(rojo ? "Rojo" : naranja ? "Naranja" : "Verde");
            FondoEstadoEquipo = Aviso.Pincel(rojo ? "EstadoErrorFondo" : naranja ? "EstadoAtencionFondo" : "EstadoCorrectoFondo");
            // Reads the icons from the running application's resources, so those keys must exist
            // there.
            IconoEstadoEquipo = (Geometry)System.Windows.Application.Current.Resources[(rojo || naranja) ? "IconoAdvertencia" : "IconoCorrecto"];
            EstadoEquipo = rojo ? "Hay una condición crítica activa"
                         : aviso ? "Hay avisos para revisar"
                         : Avisos.Any(a => a.Revisado) ? "Avisos revisados"
                         : "Sistema en buen estado";
            OnCambio(nameof(ResumenAvisos));
        }

        // Lo que cambia cada segundo va aquí; lo que no, abajo en el detalle.
        public void Aplicar(List<Lectura> l, bool pawnIO)
        {
            // Group rows come first, then the tiles, which also push the history, then the fans.
            ActualizarGrupos(l);
            ActualizarTiles(l, pawnIO);
            ActualizarVentiladores(l);
            OnCambio(nameof(TiempoActivo));
        }

        /// <summary>
        /// Rows already known are updated in place; readings without a value are not added until
        /// they report one.
        /// </summary>
        private void ActualizarGrupos(List<Lectura> l)
        {
            var nuevas = new List<Lectura>();
            foreach (var x in l)
            {
                if (_filas.TryGetValue(x.Id, out var f))
                {
                    f.Valor = Formato.Valor(x.Tipo, x.Valor);
                    f.Min = Formato.Valor(x.Tipo, x.Min);
                    f.Max = Formato.Valor(x.Tipo, x.Max);
                }
                else if (x.Valor != null) nuevas.Add(x);
            }
            if (nuevas.Count == 0) return;
            // Within one batch new rows are ordered by type rank and then by name ignoring case;
            // rows arriving in later batches are appended at the end of their group.
            foreach (var x in nuevas.OrderBy(x => Formato.Orden(x.Tipo)).ThenBy(x => x.Nombre, StringComparer.OrdinalIgnoreCase))
            {
                if (!_grupos.TryGetValue(x.Hw, out var g)) { g = new GrupoSensores(x.Hw, Formato.Hardware(x.HwTipo)); _grupos[x.Hw] = g; Grupos.Add(g); }
                var f = new SensorFila(x.Id, x.Nombre, Formato.Tipo(x.Tipo)) { Valor = Formato.Valor(x.Tipo, x.Valor), Min = Formato.Valor(x.Tipo, x.Min), Max = Formato.Valor(x.Tipo, x.Max) };
                _filas[x.Id] = f; g.Filas.Add(f);
            }
        }

        /// <summary>
        /// Primero returns the first matching non-null value in list order; Max yields null when
        /// nothing matches, because DefaultIfEmpty adds a null and the nullable Max ignores nulls.
        /// </summary>
        private static float? Primero(List<Lectura> l, Func<Lectura, bool> f) => l.FirstOrDefault(x => x.Valor != null && f(x))?.Valor;
        private static float? Max(List<Lectura> l, Func<Lectura, bool> f) => l.Where(x => x.Valor != null && f(x)).Select(x => x.Valor).DefaultIfEmpty().Max();

        /// <summary>
        /// Thresholds are inclusive: with 80 and 92, a reading of 80 is orange, 92 is red, and 79.9
        /// keeps the normal colour.
        /// </summary>
        private static Brush ColorTemp(double t, double tibio, double caliente, string normal) => Aviso.Pincel(t >= caliente ? "Rojo" : t >= tibio ? "Naranja" : normal);

        private void ActualizarTiles(List<Lectura> l, bool pawnIO)
        {
            // Prefers the package or hottest-core sensor, first in list order; otherwise the
            // hottest of all CPU temperatures.
            var tempCpu = Primero(l, x => x.HwTipo == "Cpu" && x.Tipo == "Temperature" && (x.Nombre is "CPU Package" or "Core Max")) ?? Max(l, x => x.HwTipo == "Cpu" && x.Tipo == "Temperature");
            var nombreCpu = l.FirstOrDefault(x => x.HwTipo == "Cpu")?.Hw ?? "";
            // Without a reading, the note depends on the driver flag: with PawnIO present the
            // processor itself gives no temperature.
            if (tempCpu is { } pv) { CpuTemp.Valor = $"{pv:0}"; CpuTemp.Unidad = "°C"; CpuTemp.Porcentaje(pv); CpuTemp.Color = ColorTemp(pv, 80, 92, "AzulGrafico"); CpuTemp.Sub = nombreCpu; }
            else { CpuTemp.Valor = "—"; CpuTemp.Unidad = ""; CpuTemp.Porcentaje(0); CpuTemp.Sub = pawnIO ? "Este procesador no entrega su temperatura" : "Falta el driver PawnIO"; }

            // A discrete Nvidia or AMD card is chosen first; an Intel GPU is used only if no such
            // card reports.
            var gpuHw = l.Where(x => x.HwTipo is "GpuNvidia" or "GpuAmd").Select(x => x.Hw).FirstOrDefault() ?? l.Where(x => x.HwTipo == "GpuIntel").Select(x => x.Hw).FirstOrDefault();
            var gpuTemp = gpuHw != null ? Primero(l, x => x.Hw == gpuHw && x.Tipo == "Temperature" && x.Nombre == "GPU Core") ?? Max(l, x => x.Hw == gpuHw && x.Tipo == "Temperature") : null;
            var gpuCarga = gpuHw != null ? Primero(l, x => x.Hw == gpuHw && x.Tipo == "Load" && x.Nombre == "GPU Core") : null;
            if (gpuTemp is { } gt) { GpuTemp.Valor = $"{gt:0}"; GpuTemp.Unidad = "°C"; GpuTemp.Porcentaje(gt); GpuTemp.Color = ColorTemp(gt, 78, 87, "VerdeGrafico"); GpuTemp.Sub = gpuHw + (gpuCarga is { } gc ? $" · {gc:0} % en uso" : ""); }
            else { GpuTemp.Valor = "—"; GpuTemp.Unidad = ""; GpuTemp.Porcentaje(0); GpuTemp.Sub = gpuHw != null ? gpuHw + " · en reposo o sin sensor" : "Sin lectura"; }

            // Takes one temperature per drive and shows the hottest; for example three drives give
            // the hottest name plus "(+2)".
            var discos = l.Where(x => x.HwTipo == "Storage" && x.Tipo == "Temperature" && x.Valor != null).GroupBy(x => x.Hw).Select(g => g.First()).OrderByDescending(x => x.Valor).ToList();
            if (discos.Count > 0)
            {
                var d = discos[0]; DiscoTemp.Valor = $"{d.Valor:0}"; DiscoTemp.Unidad = "°C"; DiscoTemp.Porcentaje(d.Valor!.Value); DiscoTemp.Color = ColorTemp(d.Valor!.Value, 55, 65, "Celeste");
                DiscoTemp.Sub = d.Hw + (discos.Count > 1 ? $" (+{discos.Count - 1})" : "");
            }
            else { DiscoTemp.Valor = "—"; DiscoTemp.Unidad = ""; DiscoTemp.Porcentaje(0); DiscoTemp.Sub = "Sin lectura"; }

            var cpuPct = Primero(l, x => x.HwTipo == "Cpu" && x.Tipo == "Load" && x.Nombre == "CPU Total");
            // The highest core clock in MHz is shown in GHz, so 4700 becomes 4.7.
            var mhz = Max(l, x => x.HwTipo == "Cpu" && x.Tipo == "Clock" && x.Nombre.Contains("Core"));
            // A missing CPU load is handled further down, after the power tiles.
            if (cpuPct is { } cp) { CpuCarga.Valor = $"{cp:0}"; CpuCarga.Unidad = "%"; CpuCarga.Porcentaje(cp); CpuCarga.Color = Aviso.Pincel(cp >= 90 ? "Naranja" : "Azul"); CpuCarga.Sub = mhz is { } m && m > 0 ? $"{m / 1000f:0.0} GHz" : "—"; }

            var ramPct = Primero(l, x => EsMemoriaFisica(x) && x.Tipo == "Load" && x.Nombre == "Memory");
            var usada = Primero(l, x => EsMemoriaFisica(x) && x.Tipo == "Data" && x.Nombre == "Memory Used");
            var libre = Primero(l, x => EsMemoriaFisica(x) && x.Tipo == "Data" && x.Nombre == "Memory Available");
            // The total is used plus available memory, so 9.3 and 6.7 give "9.3 de 16.0 GB".
            if (ramPct is { } rp) { Ram.Valor = $"{rp:0}"; Ram.Unidad = "%"; Ram.Porcentaje(rp); Ram.Color = Aviso.Pincel(rp >= 90 ? "Rojo" : rp >= 80 ? "Naranja" : "Azul"); Ram.Sub = usada is { } u && libre is { } f ? $"{u:0.0} de {u + f:0.0} GB" : ""; }

            // A null value fails the "> 0" test, so only a positive package power is used.
            var consumo = Primero(l, x => x.HwTipo == "Cpu" && x.Tipo == "Power" && x.Nombre == "CPU Package" && x.Valor > 0);
            // Takes the largest of all power sensors of the chosen GPU.
            var consumoGpu = gpuHw != null ? Max(l, x => x.Hw == gpuHw && x.Tipo == "Power") : null;
            GpuConsumo.Valor = consumoGpu is { } gw ? $"{gw:0}" : "—"; GpuConsumo.Unidad = consumoGpu != null ? "W" : "";
            // The bar is scaled against 65 W, so 32.5 W gives 50 and 130 W gives 200.
            if (consumo is { } cw) { CpuConsumo.Valor = $"{cw:0}"; CpuConsumo.Unidad = "W"; CpuConsumo.Porcentaje(cw / 65f * 100f); CpuConsumo.Color = Aviso.Pincel("Azul"); CpuConsumo.Sub = consumoGpu is { } gp ? $"Tarjeta de video: {gp:0} W" : ""; }
            else { CpuConsumo.Valor = "—"; CpuConsumo.Unidad = ""; CpuConsumo.Porcentaje(0); CpuConsumo.Sub = pawnIO ? (consumoGpu is { } gp ? $"Tarjeta de video: {gp:0} W" : "Sin lectura") : "Falta el driver PawnIO"; }

            // The missing CPU load and RAM cases are set here; the history still receives the raw
            // nulls, which open gaps in the lines.
            if (cpuPct is null) { PonerUso(CpuCarga, null); CpuCarga.Sub = "—"; }
            if (ramPct is null) { PonerUso(Ram, null); Ram.Sub = "Sin lectura"; }
            PonerUso(GpuCarga, gpuCarga); ActualizarDiscoUso();
            Historico(cpuPct, gpuCarga, ramPct);
        }

        private static void PonerUso(Tile tarjeta, double? valor)
        {
            tarjeta.Valor = valor is null ? "—" : $"{valor:0}";
            tarjeta.Unidad = valor is null ? "" : "%";
            tarjeta.Porcentaje(valor ?? 0);
        }

        /// <summary>
        /// The first call always reads, because the field starts at its default minimum date.
        /// </summary>
        private void ActualizarDiscoUso()
        {
            if (DateTime.Now < _proximaLecturaDisco) return;
            // The next read time is set before the try, so a failed read also waits 30 seconds.
            _proximaLecturaDisco = DateTime.Now.AddSeconds(30);
            try
            {
                var unidad = new DriveInfo(UnidadWindows);
                var total = unidad.TotalSize;
                var libre = unidad.AvailableFreeSpace;
                // For example 500 GB total and 125 GB free gives 75 %; a zero total shows "—".
                PonerUso(DiscoUso, total > 0 ? (total - libre) * 100.0 / total : null);
                // Uses decimal units (10^9 bytes per GB), not binary ones.
                EspacioLibreDisco = $"{libre / 1_000_000_000.0:0.#} GB libres";
                // From 10^12 bytes up the capacity is shown in TB with up to two decimals.
                CapacidadDisco = total >= 1_000_000_000_000 ? $"de {total / 1_000_000_000_000.0:0.##} TB" : $"de {total / 1_000_000_000.0:0.#} GB";
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
            {
                PonerUso(DiscoUso, null);
                EspacioLibreDisco = "No disponible"; CapacidadDisco = "";
            }
        }

        private string _espacioLibreDisco = "—";
        public string EspacioLibreDisco { get => _espacioLibreDisco; private set => Set(ref _espacioLibreDisco, value); }
        private string _capacidadDisco = "";
        public string CapacidadDisco { get => _capacidadDisco; private set => Set(ref _capacidadDisco, value); }

        // Cinco minutos con sus valores, y cada período pide el tramo que le toca.
        private void Historico(float? cpu, float? gpu, float? ram)
        {
            var ahora = DateTime.UtcNow;
            _hist.Enqueue((ahora, cpu, gpu, ram));
            while (_hist.TryPeek(out var m) && m.Hora < ahora.AddMinutes(-5)) _hist.Dequeue();
            DibujarHistorial(ahora);
        }

        private void DibujarHistorial(DateTime ahora)
        {
            // The setter lets only "60", "120" or "300" in, so this parse has a known input.
            var segundos = int.Parse(PeriodoRendimiento, CultureInfo.InvariantCulture);
            var desde = ahora.AddSeconds(-segundos);
            // Maps time onto a 0–400 width; with a 60 s period, a sample 30 s after the start
            // lands at x = 200.
            var muestras = _hist.Where(m => m.Hora >= desde).Select(m => (X: (m.Hora - desde).TotalSeconds / segundos * 400, m.Cpu, m.Gpu, m.Ram)).ToArray();
            // A gap of more than 2.5 seconds between samples breaks the line; in width units that
            // is about 16.7 for 60 s and 3.3 for 300 s.
            var salto = 2.5 / segundos * 400;
            HistorialCpu = Linea(muestras.Select(m => (m.X, m.Cpu)), salto);
            HistorialGpu = Linea(muestras.Select(m => (m.X, m.Gpu)), salto);
            HistorialRam = Linea(muestras.Select(m => (m.X, m.Ram)), salto);
        }

        /// <summary>
        /// Builds two geometries on a 400 by 100 canvas: an open polyline and a filled area closed
        /// down to the baseline y = 100.
        /// </summary>
        private static SerieRendimiento Linea(IEnumerable<(double X, float? Y)> muestras, double salto)
        {
            var puntos = new StreamGeometry();
            var relleno = new StreamGeometry();
            using (var l = puntos.Open())
            using (var r = relleno.Open())
            {
                var abierta = false;
                var ultimoX = 0.0;
                foreach (var (x, y) in muestras)
                {
                    // A null or a gap closes the current fill down to the baseline at the last x
                    // before a new figure can start.
                    if (abierta && (y == null || x - ultimoX > salto))
                    {
                        r.LineTo(new Point(ultimoX, 100), true, false);
                        abierta = false;
                    }
                    if (y == null) continue;
                    // Values are clamped to 0–100 and inverted, so 100 % sits at the top (y = 0).
                    var p = new Point(x, 100 - Math.Clamp(y.Value, 0, 100));
                    // Each new figure starts the stroke at the point and the fill at the baseline
                    // below it, so the fill forms a closed shape.
                    if (abierta) l.LineTo(p, true, false); else { l.BeginFigure(p, false, false); r.BeginFigure(new Point(x, 100), true, true); }
                    r.LineTo(p, true, false);
                    ultimoX = x; abierta = true;
                }
                // Closes the last open fill down to the baseline.
                if (abierta) r.LineTo(new Point(ultimoX, 100), true, false);
            }
            // Frozen geometries cannot be changed afterwards, and WPF lets frozen objects be
            // shared across threads.
            puntos.Freeze(); relleno.Freeze();
            return new SerieRendimiento(puntos, relleno);
        }

        private void ActualizarVentiladores(List<Lectura> l)
        {
            // Each fan is labelled with its hardware and sensor name, such as "device · Fan #1".
            var vent = l.Where(x => x.Tipo == "Fan").Select(x => new Dato($"{x.Hw} · {x.Nombre}", Formato.Valor(x.Tipo, x.Valor))).ToList();
            // When no fan reports, a single explanatory row takes the list's place.
            if (vent.Count == 0) vent.Add(new("Este equipo no informa la velocidad de sus ventiladores a Windows.", ""));
            // The list is rebuilt only when the count or the sequence of entries differs.
            if (vent.Count == Ventiladores.Count && vent.SequenceEqual(Ventiladores)) return;
            Ventiladores.Clear();
            foreach (var v in vent) Ventiladores.Add(v);
        }

        public string Informe()
        {
            var s = new StringBuilder();
            // The header uses local time in day-month-year order.
            s.AppendLine($"NexCore · {DateTime.Now:dd-MM-yyyy HH:mm}");
            foreach (var seccion in Secciones) { s.AppendLine().AppendLine($"== {seccion.Titulo} =="); foreach (var d in seccion.Datos) s.AppendLine($"{d.Clave}: {d.Valor}"); }
            s.AppendLine().AppendLine("== Sensores ==");
            // TrimEnd drops the trailing spaces left when unit or note is empty.
            foreach (var t in Tiles) s.AppendLine($"{t.Titulo}: {t.Valor} {t.Unidad} {t.Sub}".TrimEnd());
            foreach (var a in Avisos) s.AppendLine($"[{a.Nivel}] {a.Texto}");
            return s.ToString();
        }

        /// <summary>
        /// Keeps memory hardware whose name does not contain "Virtual" in any letter case, so
        /// virtual-memory sensors are not taken as RAM.
        /// </summary>
        internal static bool EsMemoriaFisica(Lectura x) => x.HwTipo == "Memory" && !x.Hw.Contains("Virtual", StringComparison.OrdinalIgnoreCase);
    }
}
