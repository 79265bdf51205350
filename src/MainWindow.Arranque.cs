/*
 * Drives the score panel, the first-run flow, boot-time analysis, the duplicate-file and
 * program-usage tools, and the window's own startup and shutdown. The constructor fills the
 * controls from Config.Actual and hooks Loaded to Iniciar. Iniciar starts the timers and reads
 * equipment and sensor data, then takes one of three paths: capture mode, PrimerInicio when no
 * profile exists, or MedicionAutomatica otherwise. Measurements build up in
 * Config.Actual.Mediciones: the first entry serves as the baseline and the last is the one shown.
 * Closing is refused while an optimization, startup action or cleanup is running.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using KitRendimiento.Servicios;
using Microsoft.Win32;

namespace KitRendimiento;

public partial class MainWindow : Window
{
    // ---- Puntaje ----
    void MostrarPuntaje(IReadOnlyList<Medicion>? mostrar = null)
    {
        // With no argument the saved measurements are shown; passing a list lets a caller show a
        // measurement outside the saved list.
        var lista = mostrar ?? Config.Actual.Mediciones;
        // An empty list clears every score field and detaches the parts list, so no values from an
        // earlier display stay on screen.
        if (lista.Count == 0)
        {
            ValorPuntaje.Text = "—";
            NivelPuntaje.Text = "";
            ComparacionPuntaje.Text = "Mide tu equipo para tener un punto de partida y ver cuánto mejora.";
            EstadoPuntaje.Text = "";
            PartesPuntaje.ItemsSource = null;
            return;
        }
        // The first entry is the baseline and the last is the current state; with a single entry
        // both are the same, so the comparison branch below is skipped.
        var ultima = lista[^1];
        var primera = lista[0];
        ValorPuntaje.Text = ultima.Total.ToString();
        NivelPuntaje.Text = ultima.Nivel;
        var lineas = new List<string>();
        if (lista.Count > 1)
        {
            // Example: totals of 62 then 71 give "(+9 puntos)"; 71 then 62 give "(-9 puntos)"
            // because the negative number carries its own sign; equal totals give "(igual)".
            var diferencia = ultima.Total - primera.Total;
            lineas.Add($"Antes: {primera.Total} · ahora: {ultima.Total} " +
                       (diferencia > 0 ? $"(+{diferencia} puntos)" : diferencia < 0 ? $"({diferencia} puntos)" : "(igual)"));
            // Boot time comes from the earliest measurement that has one, which need not be the
            // first entry.
            var inicioAntes = lista.FirstOrDefault(m => m.InicioSegundos.HasValue)?.InicioSegundos;
            // The boot line appears only when both values exist and differ by at least a second;
            // for example, 48.3 and 47.6 differ by 0.7, so the line is left out.
            if (inicioAntes is { } s1 && ultima.InicioSegundos is { } s2 && Math.Abs(s1 - s2) >= 1)
                lineas.Add($"Inicio de Windows: {Formato.Duracion(s1)} → {Formato.Duracion(s2)}");
        }
        else lineas.Add("Punto de partida guardado. Aplica las mejoras y reinicia para comparar.");
        ComparacionPuntaje.Text = string.Join("\n", lineas);
        EstadoPuntaje.Text = $"{ultima.Momento} · {ultima.Fecha:g}";
        PartesPuntaje.ItemsSource = ultima.Partes;
    }

    /// <summary>
    /// Primera ejecución: mide el equipo en su estado actual, pide el tipo de uso y aplica el kit.
    /// Así las mejoras quedan calibradas y hay un antes/después legítimo.
    /// </summary>
    async Task PrimerInicio()
    {
        AbrirVista("resumen");
        EstadoPuntaje.Text = "Midiendo tu equipo antes de optimizar…";
        await Task.Delay(3000);
        Medicion? antes;
        using (Carga("Midiendo tu equipo", "Memoria, procesador, disco, programas que abren con Windows y ajustes. Es el punto de partida para comparar."))
        {
            // A stored first measurement is reused, so running this flow again does not replace
            // the baseline.
            if (Config.Actual.Mediciones.Count == 0)
                antes = await MedirPuntaje("Antes de optimizar");
            else
                antes = Config.Actual.Mediciones[0];
        }

        // If the profile choice is abandoned, the flow stops and the baseline stays stored.
        if (!ElegirPerfil()) return;

        // Rescoring happens only while the stored first entry is still the measurement taken or
        // reused above; Puntaje.ConPerfil recalculates it for the chosen profile's id, and the
        // result replaces index 0.
        if (antes != null && PerfilActual is { } elegido
            && Config.Actual.Mediciones.Count > 0 && Config.Actual.Mediciones[0] == antes)
        {
            var medida = antes;
            antes = await Task.Run(() => Puntaje.ConPerfil(medida, elegido.Id));
            Config.Actual.Mediciones[0] = antes;
            // A failed save is ignored, and the in-memory list keeps the rescored baseline.
            try { Config.Actual.Guardar(); } catch (Exception) { }
        }

        // medirDespues is false because this flow takes its own after-measurement below; a result
        // of 0 ends the flow with no second measurement.
        if (await AplicarPerfilActual(medirDespues: false) == 0) return;

        Medicion? despues;
        using (Carga("Midiendo otra vez", "Comparando con la medición de antes…"))
            despues = await MedirPuntaje($"Después de optimizar ({PerfilActual?.Nombre})");
        AbrirVista("resumen");
        if (antes != null && despues != null)
            EstadoPuntaje.Text = $"Tu puntaje pasó de {antes.Total} a {despues.Total}. " +
                                  "Reinicia el equipo: NorvoLio medirá cuánto tarda el inicio y lo comparará.";
    }

    async Task MedicionAutomatica()
    {
        MostrarPuntaje();
        // Waits 45 seconds after showing the stored score before doing any measuring.
        await Task.Delay(TimeSpan.FromSeconds(45));
        var mediciones = Config.Actual.Mediciones;
        // With no measurements yet, a first one is taken and polling for a reboot is skipped.
        if (mediciones.Count == 0)
        {
            await MedirPuntaje("Primera medición");
            return;
        }
        // Boot records are read only in administrator mode, just as CargarAnalisisArranque
        // requires.
        if (!App.EsAdmin) return;
        // Boot moment is the current time minus the system uptime from TickCount64.
        var encendido = DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
        // Polls up to 40 times, 30 seconds apart, so it gives up after about 20 minutes.
        for (var i = 0; i < 40; i++)
        {
            // The reference is read again on each pass, because a measurement taken in the
            // meantime changes the last entry.
            var referencia = Config.Actual.Mediciones[^1].Fecha;
            var analisis = await Task.Run(ArranqueWindows.Leer);
            // A boot's start is its recorded date minus its total seconds; for example, a boot
            // logged at 10:05:40 that took 40 s started at 10:05:00, which is after a 10:00
            // measurement, so a new one is taken.
            if (analisis != null && analisis.Ultimo.Fecha - TimeSpan.FromSeconds(analisis.Ultimo.Total) > referencia)
            {
                await MedirPuntaje("Después de reiniciar");
                return;
            }
            // The waiting message appears once, on the first pass, and only if the machine booted
            // after the last measurement and no score measurement is running.
            if (i == 0 && encendido > referencia && !_midiendoPuntaje)
                EstadoPuntaje.Text = "Esperando que Windows anote cuánto tardó el inicio para comparar " +
                                     "(puede tardar unos minutos)…";
            await Task.Delay(TimeSpan.FromSeconds(30));
        }
    }

    async Task CargarAnalisisArranque(List<ProgramaInicio> inicio)
    {
        if (!App.EsAdmin)
        {
            ResumenArranque.Text = "Abre NorvoLio como administrador para ver cuánto tarda tu inicio y qué lo atrasa.";
            ListaRetrasos.ItemsSource = null;
            return;
        }
        var analisis = await Task.Run(ArranqueWindows.Leer);
        if (analisis == null)
        {
            ResumenArranque.Text = "Windows aún no registra un inicio medido. Reinicia el equipo y vuelve a revisar.";
            ListaRetrasos.ItemsSource = null;
            return;
        }
        // Skips the first history entry and lists the totals of up to four entries after it.
        var anteriores = analisis.Historial.Skip(1).Take(4).Select(i => Formato.Duracion(i.Total)).ToArray();
        ResumenArranque.Text = analisis.Resumen +
            (anteriores.Length > 0 ? $"\nInicios anteriores: {string.Join(", ", anteriores)}." : "");
        // Shows up to eight culprits, each matched case-insensitively by file name to a startup
        // program; an empty file name gets no match, so it never pairs with programs that have an
        // empty name.
        ListaRetrasos.ItemsSource = analisis.Culpables.Take(8).Select(r =>
            new FilaRetraso(r, r.Archivo.Length == 0 ? null : inicio.FirstOrDefault(p =>
                p.Archivo.Equals(r.Archivo, StringComparison.OrdinalIgnoreCase)))).ToList();
    }

    async void BuscarDuplicados_Click(object sender, RoutedEventArgs e)
    {
        // The same button cancels a running scan; a non-null _buscandoDuplicados marks that a scan
        // is in progress.
        if (_buscandoDuplicados != null)
        {
            _buscandoDuplicados.Cancel();
            return;
        }
        var dialogo = new OpenFolderDialog
        {
            Title = "Elige una carpeta para buscar duplicados",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
        };
        if (dialogo.ShowDialog(this) != true) return;
        // The token source is disposed at the end of the method, after the finally block has
        // cleared the field, so a later click never cancels a disposed source.
        using var cancelar = new CancellationTokenSource();
        _buscandoDuplicados = cancelar;
        BuscarDuplicados.Content = "Cancelar análisis";
        ListaDuplicados.ItemsSource = null;
        EstadoDuplicados.Text = "Comparando el contenido de los archivos…";
        try
        {
            // The scan runs off the UI thread and stops through the token, which surfaces as
            // OperationCanceledException below.
            var resultado = await Task.Run(() => RevisionEspacio.Duplicados(dialogo.FolderName, cancelar.Token));
            ListaDuplicados.ItemsSource = resultado.Grupos;
            EstadoDuplicados.Text = $"{resultado.Grupos.Length:N0} grupos de copias idénticas · " +
                                    $"{resultado.Revisados:N0} archivos revisados." +
                                    (resultado.Parcial ? " Análisis parcial por límites de lectura o archivos inaccesibles." : "");
        }
        catch (OperationCanceledException)
        {
            EstadoDuplicados.Text = "Análisis cancelado.";
        }
        catch (Exception ex)
        {
            EstadoDuplicados.Text = $"No se pudo analizar la carpeta. {ex.Message}";
        }
        finally
        {
            // Runs for every outcome, so the button always returns to starting a new scan.
            _buscandoDuplicados = null;
            BuscarDuplicados.Content = "Elegir carpeta y analizar";
        }
    }

    void VerDuplicado_Click(object sender, RoutedEventArgs e)
    {
        // The row's ArchivoDuplicado comes from the clicked button's DataContext.
        if (sender is not Button { DataContext: ArchivoDuplicado duplicado }) return;
        try
        {
            // A missing file is reported in the status text through the catch below.
            if (!File.Exists(duplicado.Ruta)) throw new FileNotFoundException("El archivo ya no está disponible.");
            var explorador = new ProcessStartInfo(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"));
            // The "/select," argument opens the containing folder with the file highlighted.
            explorador.ArgumentList.Add("/select," + duplicado.Ruta);
            // Only the process handle is disposed; the handler does not wait for Explorer.
            using var proceso = Process.Start(explorador);
        }
        catch (Exception ex) { EstadoDuplicados.Text = ex.Message; }
    }

    async void RevisarProgramas_Click(object sender, RoutedEventArgs e)
    {
        // The button stays disabled until the query finishes, so queries cannot overlap.
        RevisarProgramas.IsEnabled = false;
        EstadoUsoProgramas.Text = "Consultando el registro de aperturas de tu cuenta…";
        try
        {
            var uso = await Task.Run(RevisionEspacio.Programas);
            ListaUsoProgramas.ItemsSource = uso;
            var sinDatos = uso.Count(p => !p.UltimoRegistro.HasValue);
            EstadoUsoProgramas.Text =
                $"{uso.Count(p => p.UltimoRegistro.HasValue)} con aperturas registradas hace más de 90 días · " +
                $"{sinDatos} sin datos suficientes.";
        }
        catch (Exception ex)
        {
            EstadoUsoProgramas.Text = $"No se pudo consultar el uso. {ex.Message}";
        }
        finally
        {
            RevisarProgramas.IsEnabled = true;
        }
    }

    void RevisarDesinstalacion_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: UsoPrograma programa }) return;
        var nombre = programa.Aplicacion.Nombre;
        // Only programs with an MSI product code get a direct uninstall; all others are sent to
        // the Settings apps page.
        if (programa.Aplicacion.ProductoMsi is { } producto)
        {
            if (MessageBox.Show(this, $"¿Abrir el asistente de desinstalación de «{nombre}»?",
                "Desinstalar programa", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return;
            try
            {
                // The installed list is read again to confirm that an entry with the same product
                // code and name still exists.
                var vigente = Aplicaciones.Leer().Any(a => a.ProductoMsi == producto && a.Nombre == nombre);
                if (!vigente)
                    throw new InvalidOperationException("El programa ya no aparece con el mismo identificador. Actualiza la lista.");
                // MsiGetProductInfo fills this 512-character buffer, and a nonzero return counts
                // as failure; the installed name must equal the shown name after trimming,
                // ignoring case.
                var confirmado = new StringBuilder(512);
                uint tam = (uint)confirmado.Capacity;
                if (MsiGetProductInfo(producto.ToString("B"), "InstalledProductName", confirmado, ref tam) != 0 ||
                    !string.Equals(confirmado.ToString().Trim(), nombre, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException("Windows Installer no confirmó el nombre del producto. Usa Aplicaciones instaladas de Windows.");

                var asistente = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "msiexec.exe"));
                asistente.ArgumentList.Add("/x");
                asistente.ArgumentList.Add(producto.ToString("B"));
                // msiexec /x opens the uninstall wizard for that product code; the handle is
                // disposed without waiting for it.
                using (Process.Start(asistente))
                    EstadoUsoProgramas.Text = $"Asistente abierto para {nombre}.";
            }
            catch (Exception ex)
            {
                EstadoUsoProgramas.Text = $"No se pudo abrir el asistente. {ex.Message}";
            }
            return;
        }
        if (MessageBox.Show(this,
            $"Busca «{nombre}» en Aplicaciones instaladas. Allí puedes decidir si lo desinstalas.",
            "Revisar desinstalación", MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK)
            AbrirSistema("ms-settings:appsfeatures");
    }

    List<FilaDebloat> _debloat = new();
    List<AppPreinstalada> _apps = new();
    List<FilaPrograma> _programas = new();
    List<Problema> _diagnostico = new();
    readonly Dictionary<string, DestinoPing> _medicionesJuego = new();
    Juego[] _juegosActivos = [];
    Juego[] _juegosInstalados = [];
    string _firmaListaRed = "";
    readonly HashSet<string> _juegosConModo = [];
    Aviso[] _avisosDispositivos = [];
    List<CategoriaLimpieza> _limpieza = new();
    readonly DispatcherTimer _relojContador = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly Principal _vm = new();
    readonly Sensores _sensores = new();
    /// <summary>
    /// The constructor overrides this interval to 2 seconds in light mode.
    /// </summary>
    readonly DispatcherTimer _reloj = new() { Interval = TimeSpan.FromSeconds(1) };
    readonly DispatcherTimer _relojRed = new() { Interval = TimeSpan.FromSeconds(1) };
    DateTime _proximosAvisos = DateTime.MinValue;
    List<Aviso> _avisosDiagnostico = new();
    HashSet<string> _criticos = new();

    public MainWindow()
    {
        InitializeComponent();
        DataContext = _vm;
        MostrarIntervencionInicio(Config.Actual.UltimaAccionInicio);
        SeleccionarJuego.ItemsSource = Juegos.Catalogo;
        SeleccionarJuego.SelectedIndex = 0;
        SeleccionarRegionJuego.ItemsSource = Juegos.RegionesLol;
        SeleccionarRegionJuego.SelectedIndex = 0;
        ModoLigero.IsChecked = Config.Actual.ModoLigero;
        EnviarDiagnostico.IsChecked = Config.Actual.EnviarDiagnostico;
        ModoJuegoAuto.IsChecked = Config.Actual.ModoJuegoAuto;
        PrepararOpcionesModoJuego();
        if (App.Captura == null) VigilarAudio();
        _limpieza = Mantenimiento.Categorias();
        // Categories that are not available are unselected so a cleanup never includes them.
        foreach (var categoria in _limpieza)
            if (!categoria.Disponible) categoria.Elegida = false;
        ListaLimpieza.ItemsSource = _limpieza;
        NombreSaludo.Text = Config.Actual.NombreSaludo ?? "";
        _reloj.Interval = TimeSpan.FromSeconds(Config.Actual.ModoLigero ? 2 : 1);
        Permiso.Text = App.EsAdmin ? "Modo administrador" : "Modo estándar";
        Loaded += async (_, _) => await Iniciar();
        Closing += (_, e) =>
        {
            // Closing is cancelled while any of the three operations is running.
            if (_ocupadoOptimizacion || _accionInicioEnCurso || _limpiezaEnCurso)
            {
                e.Cancel = true;
                MessageBox.Show(this, "Espera a que termine la operación de optimización antes de cerrar.",
                    "Optimización", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // Automatic mode is restored before closing; if that throws, the close is cancelled
            // and the user is warned.
            try { _sensores.RestaurarAutomatico(); }
            catch (Exception ex)
            {
                e.Cancel = true;
                MessageBox.Show(this, $"No se pudo restaurar el modo automático. {ex.Message}",
                    "Ventiladores", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        };
        Closed += (_, _) =>
        {
            Registro.Cerrar();
            DetenerContador();
            _sesionJuego?.Soltar();
            _sesionPerfil?.Soltar();
            RecuperarPausaJuego();
            RestaurarPlanJuego();
            _reloj.Stop();
            _relojRed.Stop();
            _vm.Disco.Detener();
            _sensores.Dispose();
        };
    }

    async Task Iniciar()
    {
        if (App.Captura == null) BuscarActualizacion();
        var config = Config.Actual;
        // The driver install is tried only outside capture mode, as administrator, and when the
        // driver is missing.
        if (App.Captura == null && App.EsAdmin && !Estado.PawnIOInstalado())
        {
            // Automatic attempts stop after two failures unless App.InstalarPawnIO forces another.
            if (App.InstalarPawnIO || config.IntentosPawnIO < 2)
            {
                _vm.Titulo = "Instalando el driver de temperaturas…";
                PawnIOInstalador.Resultado instalacion;
                using (Carga("Instalando el driver de temperaturas",
                    "Es el driver firmado PawnIO, el mismo que usa LibreHardwareMonitor. Permite leer la temperatura y el consumo del procesador. Tarda unos segundos."))
                    instalacion = await Task.Run(PawnIOInstalador.Instalar);
                // Success resets the failure counter and failure increments it, which is what the
                // two-attempt limit above reads.
                config.IntentosPawnIO = instalacion.Ok ? 0 : config.IntentosPawnIO + 1;
                Registro.Evento("driver", new { instalacion.Ok, instalacion.Reiniciar, instalacion.Mensaje });
                try { config.Guardar(); } catch (Exception) { }
                _vm.PonerAvisos(new List<Aviso>
                {
                    instalacion.Ok
                        ? new Aviso("Bien", instalacion.Mensaje, null, null, null)
                        : new Aviso("Error", instalacion.Mensaje, "pawnio", "Reintentar", null)
                });
            }
        }
        // The first network tick starts at once without being awaited; the timer covers later
        // ticks.
        _ = TickRed();
        _relojRed.Tick += async (_, _) => await TickRed();
        _relojRed.Start();
        _vm.Disco.Cargar();
        // Equipment info and sensor opening run in parallel; the sensor task returns an error
        // message instead of throwing.
        var secciones = Task.Run(EquipoInfo.Leer);
        var sensores = Task.Run(() =>
        {
            try
            {
                _sensores.Abrir();
                return (string?)null;
            }
            catch (Exception ex) { return ex.Message; }
        });
        _vm.Secciones = await secciones;
        // The inventory and photo tasks are awaited only in capture mode; otherwise they finish on
        // their own.
        var inventario = DetectarInstalados();
        _vm.Titulo = EquipoInfo.Modelo;
        ElegirFoto.IsEnabled = ElegirFotoAjustes.IsEnabled = true;
        var cargarFoto = ActualizarFoto();
        _pawnIO = Estado.PawnIOInstalado();
        Registro.Iniciar();
        if (Registro.Activo)
        {
            // The flag is copied to a local so the background event uses the value read here.
            var pawnIO = _pawnIO;
            _ = Task.Run(() => Registro.Evento("inicio", Registro.DatosEquipo(Config.Actual.Perfil, pawnIO)));
        }
        var errorSensores = await sensores;
        _sensoresListos = errorSensores == null;
        if (errorSensores != null)
            _vm.PonerAvisos(new List<Aviso> { new Aviso("Error", $"No se pudieron abrir los sensores: {errorSensores}", null, null, null) });
        // The first tick is awaited before the timer is hooked, so values appear before the
        // periodic updates begin.
        await Tick();
        _reloj.Tick += async (_, _) => await Tick();
        var analisisJuego = AnalizarEquipoJuego();
        _reloj.Start();
        MostrarPuntaje();
        // Capture mode makes sure a measurement is shown, waits for every loading task, then
        // captures.
        if (App.Captura != null)
        {
            if (Config.Actual.Mediciones.Count == 0)
            {
                var medicion = await Task.Run(() => Puntaje.Medir("Captura", Config.Actual.Perfil, null));
                MostrarPuntaje([medicion]);
            }
            await cargarFoto;
            await inventario;
            await analisisJuego;
            await CargarPerifericos();
            await Capturar(App.Captura);
        }
        else if (PerfilActual == null)
            await PrimerInicio();
        else
            _ = MedicionAutomatica();
    }

    async Task ActualizarFoto()
    {
        // Each call takes a new request number, and a result is shown only if no later call has
        // started, so a slow earlier load cannot overwrite a newer photo.
        var solicitud = ++_solicitudFoto;
        var (foto, deReferencia) = await Task.Run(() => FotoEquipo.Cargar(EquipoInfo.Modelo));
        if (solicitud != _solicitudFoto || foto == null) return;
        _vm.MostrarFoto(foto, deReferencia ? "Foto de referencia de la familia del equipo" : "Foto del equipo elegida por ti");
    }
}
