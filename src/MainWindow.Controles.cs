/*
 * Holds every control of the main window as a field that is instantiated when MainWindow is
 * constructed, together with four positional records that bundle text, brushes and widths. Because
 * each field already refers to a live object, InitializeComponent can call Disenar, make Raiz the
 * window content and attach handlers without any null checks. Several controls share one handler,
 * so those handlers serve more than one source. Private readonly buttons are touched only from
 * MainWindow and never replaced, while internal fields stay writable from anywhere in the
 * assembly.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shell;
using System.Windows.Threading;
using MediaBrush = System.Windows.Media.Brush;

namespace KitRendimiento;

public partial class MainWindow : Window
{
    /// <summary>
    /// Positional record, so its six properties are init-only and two instances with the same
    /// values compare equal; changing a row means building a new instance, for example with a with
    /// expression.
    /// </summary>
    private sealed record ModoJuegoAutoItem(string Clave, string NombreJuego, string ModoRecomendado, bool EstaEnModoJuego, string Motivo, string Resultado);
    /// <summary>
    /// Equality here includes the two brush members, and WPF brushes compare by reference, so two
    /// items built with separate but identical brushes are not equal even when every text matches.
    /// </summary>
    private sealed record JuegoOptimizacionItem(
        string Clave,
        string Nombre,
        string Detectado,
        bool Instalado,
        string FluidezTexto,
        string MejorasTexto,
        string EstadoRuta,
        MediaBrush ColorInsignia,
        MediaBrush TextoInsignia,
        double AnchoFluidez);
    /// <summary>
    /// An unfrozen brush stored here can be read only on the thread that created it, so a brush
    /// built on a worker thread has to be frozen before a control on the UI thread draws it.
    /// </summary>
    private sealed record ProgramaPerfilItem(
        string Nombre,
        string Version,
        string Estado,
        string Tamano,
        MediaBrush PuntoColor,
        MediaBrush EstadoTextoColor);
    /// <summary>
    /// AnchoBarra and the two brushes travel with the text as fixed values, so a change of bar
    /// width or color also needs a new instance.
    /// </summary>
    private sealed record UsoProgramaVisual(
        string Nombre,
        string AbiertoTexto,
        string Estado,
        string Tiempo,
        double AnchoBarra,
        MediaBrush Color,
        MediaBrush BarraColor);

    /// <summary>
    /// InitializeComponent assigns this instance to Content, so assigning a new Grid to Raiz
    /// afterwards would not change what the window shows.
    /// </summary>
    internal Grid Raiz = new();
    internal TextBlock Permiso = new();
    internal ListBox Nav = new();
    internal ListBoxItem NavOptimizar = new();

    internal ScrollViewer VistaResumen = new();
    internal Button CoheteInicio = new();
    /// <summary>
    /// A TranslateTransform moves nothing until it is set as an element's RenderTransform or
    /// LayoutTransform; changing X or Y then shifts that element.
    /// </summary>
    internal TranslateTransform VueloCoheteInicio = new();
    internal TextBlock EstadoCoheteInicio = new();
    internal Button MedirPuntajeBoton = new();
    internal TextBlock ValorPuntaje = new();
    internal TextBlock NivelPuntaje = new();
    internal TextBlock ComparacionPuntaje = new();
    internal TextBlock EstadoPuntaje = new();
    internal ItemsControl PartesPuntaje = new();
    /// <summary>
    /// Private readonly buttons like this one are wired once in InitializeComponent and cannot be
    /// swapped, so their handlers stay attached; the internal, non-readonly fields can be
    /// reassigned, and a replacement instance would carry none of the handlers attached there.
    /// </summary>
    private readonly Button BotonAplicarMejorasInicio = new();
    /// <summary>
    /// These four, BotonAbrirVistaRed and three tool buttons all feed AbrirVista_Click, so anything
    /// that differs between them has to come from the sender or the event source.
    /// </summary>
    private readonly Button BotonAbrirVistaInicio1 = new();
    private readonly Button BotonAbrirVistaInicio2 = new();
    private readonly Button BotonAbrirVistaInicio3 = new();
    private readonly Button BotonAbrirVistaInicio4 = new();
    internal Expander PanelAvisos = new();
    internal TextBlock EstadoRevisionAvisos = new();
    internal Border PanelIntervencionInicio = new();
    internal Button DeshacerIntervencionInicio = new();
    internal TextBlock TituloIntervencionInicio = new();
    internal TextBlock ProblemaIntervencionInicio = new();
    internal TextBlock AntesIntervencionInicio = new();
    internal TextBlock DespuesIntervencionInicio = new();
    internal TextBlock DetalleIntervencionInicio = new();

    internal Grid VistaEquipo = new();
    /// <summary>
    /// Shares CopiarInforme_Click with BotonCopiarInformeHerramientas, just as ElegirFoto shares
    /// ElegirFoto_Click with ElegirFotoAjustes.
    /// </summary>
    private readonly Button BotonCopiarInformeEquipo = new();
    internal Button ElegirFoto = new();
    internal TextBlock Copiado = new();

    internal Grid VistaSensores = new();
    /// <summary>
    /// Wired through Click, which fires on a user toggle but not when IsChecked is set from code,
    /// so restoring a saved state does not run VerTodasLecturas_Click.
    /// </summary>
    internal CheckBox VerTodasLecturas = new();

    internal Grid VistaDisco = new();
    internal TabControl SeccionesDisco = new();
    /// <summary>
    /// A WPF element has only one parent, so Limpieza can be the Content of just one of
    /// LimpiezaEnSalud and LimpiezaEnHerramientas at a time; giving it to one while the other still
    /// holds it throws InvalidOperationException.
    /// </summary>
    internal ContentControl LimpiezaEnSalud = new();
    private readonly Button BotonMedirDisco = new();
    private readonly Button BotonDetenerDisco = new();

    internal Grid VistaRed = new();
    internal TabControl SeccionesRed = new();
    internal TextBlock EstadoDestino = new();
    private readonly Button BotonMedirInternet = new();
    internal TextBlock DnsActual = new();
    internal ItemsControl ListaDns = new();
    internal TextBlock EstadoDns = new();
    internal Button BotonDnsRapido = new();
    internal Button BotonDnsVolver = new();
    internal Button BuscarDispositivos = new();
    internal TextBlock EstadoDispositivos = new();
    internal ItemsControl ListaDispositivos = new();
    internal TextBlock JuegosEnEjecucion = new();
    /// <summary>
    /// Unlike Click, SelectionChanged also fires when SelectedItem or SelectedIndex is set in code,
    /// so filling or reselecting this box runs CambiarJuego_SelectionChanged.
    /// </summary>
    internal ComboBox SeleccionarJuego = new();
    internal StackPanel PanelRegionJuego = new();
    internal ComboBox SeleccionarRegionJuego = new();
    private readonly Button BotonAbrirEstadoRegion = new();
    private readonly Button BotonCompararRutaJuego = new();
    internal TextBlock EstadoServicioJuego = new();
    internal TextBlock EstadoRutaJuego = new();
    internal TextBox DestinoServidorJuego = new();
    private readonly Button BotonGuardarServidorJuego = new();
    internal TextBlock EstadoServidorJuego = new();
    private readonly Button BotonAbrirVistaRed = new();

    internal Grid VistaOptimizar = new();
    internal Button AplicarRecomendados = new();
    internal Button CambiarPerfil = new();
    internal TextBlock NombrePerfil = new();
    internal TextBlock DetallePerfil = new();
    internal TextBlock ConsejosPerfil = new();
    internal StackPanel PanelModoAutoPerfil = new();
    /// <summary>
    /// Checked and Unchecked both go to ModoAutoPerfil_Cambio, so it has to read IsChecked to tell
    /// them apart; both events also fire when IsChecked is set in code. ModoJuegoAuto is wired the
    /// same way to ModoJuegoAuto_Cambio.
    /// </summary>
    internal CheckBox ModoAutoPerfil = new();
    internal TextBlock TextoModoAutoPerfil = new();
    internal TextBlock EstadoModoAutoPerfil = new();
    internal TextBlock RecomendacionJuego = new();
    internal TextBlock EstadoOptimizacion = new();
    internal TabControl SeccionesOptimizacion = new();
    internal Expander PanelProgramasPerfil = new();
    internal Button ActualizarProgramasPerfil = new();
    internal TextBlock EstadoProgramasPerfil = new();
    internal ItemsControl ListaProgramasPerfil = new();
    internal ItemsControl ListaAjustes = new();
    internal TextBlock EstadoInicio = new();
    internal TextBlock ResumenArranque = new();
    internal ItemsControl ListaRetrasos = new();
    /// <summary>
    /// Expanded runs MostrarTareasInicio on each opening, including when IsExpanded is set to true
    /// in code; collapsing the panel does not call it.
    /// </summary>
    internal Expander PanelTareasInicio = new();
    internal TextBlock EstadoTareasInicio = new();
    internal ItemsControl ListaTareasInicio = new();
    internal ItemsControl ListaInicio = new();
    internal TextBlock NivelEquipoJuego = new();
    internal TextBlock ResumenEquipoJuego = new();
    internal TextBlock ObjetivoJuego = new();
    internal ItemsControl HallazgosJuego = new();
    internal Button PrepararWindowsJuego = new();
    private readonly Button BotonAnalizarEquipoJuego = new();
    internal CheckBox ModoJuegoAuto = new();
    /// <summary>
    /// OpcionFrenarFondo, OpcionNucleos, OpcionPausarWindows and OpcionContadorFps share
    /// OpcionModoJuego_Click, and being Click-wired they stay silent when their IsChecked is set
    /// from code.
    /// </summary>
    internal CheckBox OpcionFrenarFondo = new();
    internal CheckBox OpcionNucleos = new();
    internal TextBlock TextoOpcionNucleos = new();
    internal CheckBox OpcionPausarWindows = new();
    internal TextBlock TextoOpcionPausar = new();
    internal CheckBox OpcionContadorFps = new();
    private readonly Button BotonElegirCerrarAlJugar = new();
    internal TextBlock ResumenCerrarAlJugar = new();
    internal TextBlock EstadoEquipoJuego = new();
    /// <summary>
    /// WPF makes radio buttons exclusive when they share a GroupName or, without one, the same
    /// parent panel, so these two only exclude each other if placed that way.
    /// </summary>
    internal RadioButton GpuIntegrada = new();
    internal RadioButton GpuDedicada = new();
    private readonly Button BotonAbrirGraficosWindows = new();
    internal Button ActualizarJuegos = new();
    internal TextBlock EstadoInventarioJuegos = new();
    internal ListBox ListaJuegosOptimizacion = new();
    internal TextBlock NombreJuegoOptimizado = new();
    internal TextBlock ConsejosJuego = new();
    internal Button MejorasJuego = new();
    internal Button RestaurarJuego = new();
    internal TextBlock EstadoJuegoOptimizado = new();
    internal Border PanelComparacionJuego = new();
    internal Button MedirFluidez = new();
    internal TextBlock AntesFluidez = new();
    internal TextBlock DespuesFluidez = new();
    internal TextBlock NotaComparacionJuego = new();
    internal TextBlock EstadoFluidez = new();
    internal TextBlock EstadoHistorial = new();
    internal ItemsControl ListaHistorial = new();

    internal Grid VistaDescargas = new();
    internal TabControl SeccionesDescargas = new();
    internal Button BuscarDriversBoton = new();
    private readonly Button BotonActualizacionesOpcionales = new();
    private readonly Button BotonAbrirCarpetaDescargas = new();
    internal TextBlock EstadoDrivers = new();
    internal ItemsControl ListaDrivers = new();
    internal TextBlock InfoInstalador = new();
    internal Button InstalarProgramasBoton = new();
    internal Button ActualizarProgramasBoton = new();
    internal Button CancelarInstalacion = new();
    internal TextBlock EstadoProgramas = new();
    internal ItemsControl ListaProgramas = new();

    internal Grid VistaHerramientas = new();
    internal ListBox ListaHerramientas = new();
    internal TextBlock TituloHerramienta = new();
    internal DockPanel HerramientaDiagnostico = new();
    internal Button AnalizarWindowsBoton = new();
    internal Button CopiarDiagnostico = new();
    internal TextBlock EstadoDiagnostico = new();
    internal ItemsControl ListaDiagnostico = new();
    internal DockPanel HerramientaDebloat = new();
    internal TextBlock EstadoDebloat = new();
    internal TabControl PestanasDebloat = new();
    /// <summary>
    /// Shares DesactivarDebloat_Click with BotonDesactivarDebloatAvanzado.
    /// </summary>
    private readonly Button BotonDesactivarDebloat = new();
    internal ItemsControl ListaDebloat = new();
    private readonly Button BotonDesactivarDebloatAvanzado = new();
    internal ItemsControl ListaDebloatAvanzado = new();
    private readonly Button BotonQuitarApps = new();
    internal ItemsControl ListaApps = new();
    internal TextBlock TituloQuitadas = new();
    internal ItemsControl ListaAppsQuitadas = new();
    internal ScrollViewer HerramientaLimpieza = new();
    internal ContentControl LimpiezaEnHerramientas = new();
    internal Border Limpieza = new();
    internal ItemsControl ListaLimpieza = new();
    internal Button PrevisualizarLimpieza = new();
    internal Button EjecutarLimpieza = new();
    private readonly Button BotonAbrirAlmacenamientoWindows = new();
    internal TextBlock EstadoLimpieza = new();
    internal Button VerResultadoLimpiezaInicio = new();
    internal Button BuscarDuplicados = new();
    internal TextBlock EstadoDuplicados = new();
    internal ListBox ListaDuplicados = new();
    internal Button RevisarProgramas = new();
    internal TextBlock EstadoUsoProgramas = new();
    internal ListBox ListaUsoProgramas = new();
    internal StackPanel HerramientaMemoria = new();
    private readonly Button BotonLiberarMemoria = new();
    internal TextBlock EstadoMemoriaHerramientas = new();
    internal StackPanel HerramientaInforme = new();
    private readonly Button BotonCopiarInformeHerramientas = new();
    internal TextBlock EstadoInformeHerramientas = new();
    internal StackPanel HerramientaVelocidad = new();
    private readonly Button BotonAbrirVelocidad = new();
    internal StackPanel HerramientaRedLocal = new();
    private readonly Button BotonAbrirRedLocal = new();
    internal StackPanel HerramientaInicio = new();
    private readonly Button BotonAbrirInicio = new();

    internal ScrollViewer VistaVentiladores = new();
    internal TextBlock EstadoControlVentiladores = new();
    internal ItemsControl ListaControlesVentilador = new();
    internal Button RestaurarVentilador = new();
    internal TextBlock AccionVentiladores = new();

    internal Grid VistaPerifericos = new();
    internal Button ActualizarPerifericos = new();
    internal TextBlock EstadoPerifericos = new();
    internal ListBox ListaPerifericos = new();
    internal Border InsigniaPeriferico = new();
    /// <summary>
    /// Written in full because the imported System.IO namespace makes a bare Path mean
    /// System.IO.Path, a static class, while the shapes namespace is not imported.
    /// </summary>
    internal System.Windows.Shapes.Path IconoPeriferico = new();
    internal Image IlustracionPeriferico = new();
    internal TextBlock NombrePeriferico = new();
    internal Border MarcaPeriferico = new();
    internal TextBlock MarcaPerifericoTexto = new();
    internal TextBlock DetallePeriferico = new();
    internal Border PanelBateriaBluetooth = new();
    internal Button ActualizarBateriaBluetooth = new();
    internal TextBlock InfoBateriaBluetooth = new();
    internal TabControl PestanasPeriferico = new();
    internal StackPanel PanelMouse = new();
    internal Slider VelocidadPuntero = new();
    internal Slider LineasRueda = new();
    internal Slider DobleClic = new();
    internal CheckBox PrecisionPuntero = new();
    internal CheckBox MouseZurdo = new();
    /// <summary>
    /// PreviewMouseDown and PreviewMouseWheel tunnel from the window down, so this border sees
    /// every button and wheel event before any child inside it can handle it. A Border receives
    /// mouse input over its empty area only when Background is not null; Transparent is enough.
    /// </summary>
    private readonly Border ZonaPruebaMouse = new();
    internal TextBlock EstadoPruebaMouse = new();
    internal StackPanel PanelTeclado = new();
    internal Slider RetrasoTeclado = new();
    internal Slider RepeticionTeclado = new();
    internal TextBox PruebaTeclado = new();
    internal StackPanel PanelControl = new();
    internal Button ProbarControl = new();
    internal TextBlock EstadoPruebaControl = new();
    internal StackPanel PanelAudio = new();
    internal TextBlock InfoAudio = new();
    internal TextBlock ConsejoAudio = new();
    internal WrapPanel AudioVolumen = new();
    internal Slider VolumenAudio = new();
    private readonly Button BotonAplicarVolumenAudio = new();
    internal StackPanel AccionesAudio = new();
    internal StackPanel AudioEntrada = new();
    private readonly Button BotonGrabarAudio = new();
    internal Button EscucharAudio = new();
    internal Button GuardarAudio = new();
    internal ProgressBar NivelMicrofono = new();
    internal StackPanel AudioSalida = new();
    internal WrapPanel CanalesAudio = new();
    /// <summary>
    /// All three channel buttons run CanalAudio_Click, which can only tell them apart through the
    /// sender.
    /// </summary>
    private readonly Button BotonCanalAudio1 = new();
    private readonly Button BotonCanalAudio2 = new();
    private readonly Button BotonCanalAudio3 = new();
    internal Slider GravesAudio = new();
    internal Slider MediosAudio = new();
    internal Slider AgudosAudio = new();
    internal TextBlock EstadoAudio = new();
    internal StackPanel PanelOtros = new();
    internal TextBlock TextoOtros = new();
    internal WrapPanel BotonesOtros = new();
    internal WrapPanel BotonesAjustesPeriferico = new();
    private readonly Button BotonAplicarPerifericos = new();
    private readonly Button BotonPerifericosParaJugar = new();
    internal Button RestaurarPerifericos = new();
    internal TextBlock EstadoAjustesPerifericos = new();
    internal TabItem PestanaMarca = new();
    internal TextBlock FuncionesMarca = new();
    internal Button BotonSoftwareMarca = new();
    internal Button BotonPaginaMarca = new();
    internal Border PanelLogitech = new();
    internal Button LeerLogitech = new();
    internal StackPanel ControlesLogitech = new();
    internal ComboBox DpiLogitech = new();
    internal ComboBox FrecuenciaLogitech = new();
    private readonly Button BotonAplicarLogitech = new();
    internal TextBlock EstadoLogitech = new();
    private readonly Button BotonAbrirHerramientaPeriferico = new();
    internal TextBlock LucesMarca = new();
    internal ItemsControl InfoPeriferico = new();

    internal ScrollViewer VistaAjustes = new();
    internal TextBox NombreSaludo = new();
    private readonly Button BotonGuardarSaludo = new();
    internal TextBlock EstadoSaludo = new();
    /// <summary>
    /// ModoLigero and EnviarDiagnostico react through Click, so loading saved values into IsChecked
    /// does not trigger CambiarModoLigero_Click or CambiarDiagnostico_Click.
    /// </summary>
    internal CheckBox ModoLigero = new();
    internal CheckBox EnviarDiagnostico = new();
    internal TextBlock EstadoActualizacion = new();
    private readonly Button BotonBuscarActualizacion = new();
    internal Button AbrirNuevaVersion = new();
    /// <summary>
    /// Runs the same CambiarPerfil_Click as the CambiarPerfil button.
    /// </summary>
    private readonly Button BotonCambiarPerfilAjustes = new();
    internal TextBlock PerfilEnAjustes = new();
    internal Button ElegirFotoAjustes = new();
    internal TextBlock EstadoAjustesFoto = new();
    internal Border SombraPerfil = new();

    internal Grid PantallaCarga = new();
    /// <summary>
    /// A RotateTransform turns its element about CenterX and CenterY, both 0 by default, so unless
    /// those or the element's RenderTransformOrigin are changed, animating Angle spins it around
    /// its top-left corner.
    /// </summary>
    internal RotateTransform GiroCarga = new();
    internal TextBlock TituloCarga = new();
    internal TextBlock DetalleCarga = new();

    /// <summary>
    /// Places the controls through Disenar, makes Raiz the window's content and subscribes every handler once.
    /// Calling it a second time would subscribe each handler again, and every click would then run
    /// twice.
    /// </summary>
    public void InitializeComponent()
    {
        Disenar();
        Content = Raiz;

        Nav.SelectionChanged += Nav_SelectionChanged;

        CoheteInicio.Click += CoheteInicio_Click;
        MedirPuntajeBoton.Click += MedirPuntaje_Click;
        BotonAplicarMejorasInicio.Click += AplicarMejorasInicio_Click;
        BotonAbrirVistaInicio1.Click += AbrirVista_Click;
        BotonAbrirVistaInicio2.Click += AbrirVista_Click;
        BotonAbrirVistaInicio3.Click += AbrirVista_Click;
        BotonAbrirVistaInicio4.Click += AbrirVista_Click;
        DeshacerIntervencionInicio.Click += DeshacerIntervencionInicio_Click;

        BotonCopiarInformeEquipo.Click += CopiarInforme_Click;
        ElegirFoto.Click += ElegirFoto_Click;

        VerTodasLecturas.Click += VerTodasLecturas_Click;

        BotonMedirDisco.Click += MedirDisco_Click;
        BotonDetenerDisco.Click += DetenerDisco_Click;

        BotonMedirInternet.Click += MedirInternet_Click;
        BotonDnsRapido.Click += ElegirDns_Click;
        BotonDnsVolver.Click += VolverDns_Click;
        BuscarDispositivos.Click += BuscarDispositivos_Click;
        SeleccionarJuego.SelectionChanged += CambiarJuego_SelectionChanged;
        BotonAbrirEstadoRegion.Click += AbrirEstadoRegion_Click;
        BotonCompararRutaJuego.Click += CompararRutaJuego_Click;
        BotonGuardarServidorJuego.Click += GuardarServidorJuego_Click;
        BotonAbrirVistaRed.Click += AbrirVista_Click;

        AplicarRecomendados.Click += AplicarRecomendados_Click;
        CambiarPerfil.Click += CambiarPerfil_Click;
        ModoAutoPerfil.Checked += ModoAutoPerfil_Cambio;
        ModoAutoPerfil.Unchecked += ModoAutoPerfil_Cambio;
        ActualizarProgramasPerfil.Click += ActualizarProgramasPerfil_Click;
        PanelTareasInicio.Expanded += MostrarTareasInicio;
        PrepararWindowsJuego.Click += PrepararWindowsJuego_Click;
        BotonAnalizarEquipoJuego.Click += AnalizarEquipoJuego_Click;
        ModoJuegoAuto.Checked += ModoJuegoAuto_Cambio;
        ModoJuegoAuto.Unchecked += ModoJuegoAuto_Cambio;
        OpcionFrenarFondo.Click += OpcionModoJuego_Click;
        OpcionNucleos.Click += OpcionModoJuego_Click;
        OpcionPausarWindows.Click += OpcionModoJuego_Click;
        OpcionContadorFps.Click += OpcionModoJuego_Click;
        BotonElegirCerrarAlJugar.Click += ElegirCerrarAlJugar_Click;
        BotonAbrirGraficosWindows.Click += AbrirGraficosWindows_Click;
        ActualizarJuegos.Click += DetectarInstalados_Click;
        ListaJuegosOptimizacion.SelectionChanged += ListaJuegosOptimizacion_SelectionChanged;
        MejorasJuego.Click += MejorasJuego_Click;
        RestaurarJuego.Click += RestaurarJuego_Click;
        MedirFluidez.Click += MedirFluidez_Click;

        BuscarDriversBoton.Click += BuscarDrivers_Click;
        BotonActualizacionesOpcionales.Click += ActualizacionesOpcionales_Click;
        BotonAbrirCarpetaDescargas.Click += AbrirCarpetaDescargas_Click;
        InstalarProgramasBoton.Click += InstalarProgramas_Click;
        ActualizarProgramasBoton.Click += ActualizarProgramas_Click;
        CancelarInstalacion.Click += CancelarInstalacion_Click;

        ListaHerramientas.SelectionChanged += Herramienta_Changed;
        AnalizarWindowsBoton.Click += AnalizarWindows_Click;
        CopiarDiagnostico.Click += CopiarDiagnostico_Click;
        BotonDesactivarDebloat.Click += DesactivarDebloat_Click;
        BotonDesactivarDebloatAvanzado.Click += DesactivarDebloat_Click;
        BotonQuitarApps.Click += QuitarApps_Click;
        PrevisualizarLimpieza.Click += PrevisualizarLimpieza_Click;
        EjecutarLimpieza.Click += EjecutarLimpieza_Click;
        BotonAbrirAlmacenamientoWindows.Click += AbrirAlmacenamientoWindows_Click;
        VerResultadoLimpiezaInicio.Click += VerResultadoLimpiezaInicio_Click;
        BuscarDuplicados.Click += BuscarDuplicados_Click;
        RevisarProgramas.Click += RevisarProgramas_Click;
        BotonLiberarMemoria.Click += LiberarMemoria_Click;
        BotonCopiarInformeHerramientas.Click += CopiarInforme_Click;
        BotonAbrirVelocidad.Click += AbrirVista_Click;
        BotonAbrirRedLocal.Click += AbrirVista_Click;
        BotonAbrirInicio.Click += AbrirVista_Click;

        RestaurarVentilador.Click += RestaurarVentilador_Click;

        ActualizarPerifericos.Click += ActualizarPerifericos_Click;
        ListaPerifericos.SelectionChanged += SeleccionPeriferico_Changed;
        ActualizarBateriaBluetooth.Click += ActualizarBateriaBluetooth_Click;
        ZonaPruebaMouse.PreviewMouseDown += ProbarBotonMouse;
        ZonaPruebaMouse.PreviewMouseWheel += ProbarRuedaMouse;
        ProbarControl.Click += ProbarControl_Click;
        BotonAplicarVolumenAudio.Click += AplicarVolumenAudio_Click;
        BotonGrabarAudio.Click += GrabarAudio_Click;
        EscucharAudio.Click += EscucharAudio_Click;
        GuardarAudio.Click += GuardarAudio_Click;
        BotonCanalAudio1.Click += CanalAudio_Click;
        BotonCanalAudio2.Click += CanalAudio_Click;
        BotonCanalAudio3.Click += CanalAudio_Click;
        BotonAplicarPerifericos.Click += AplicarPerifericos_Click;
        BotonPerifericosParaJugar.Click += PerifericosParaJugar_Click;
        RestaurarPerifericos.Click += RestaurarPerifericos_Click;
        BotonSoftwareMarca.Click += SoftwareMarca_Click;
        BotonPaginaMarca.Click += PaginaMarca_Click;
        LeerLogitech.Click += LeerLogitech_Click;
        BotonAplicarLogitech.Click += AplicarLogitech_Click;
        BotonAbrirHerramientaPeriferico.Click += AbrirHerramientaPeriferico_Click;

        BotonGuardarSaludo.Click += GuardarSaludo_Click;
        ModoLigero.Click += CambiarModoLigero_Click;
        EnviarDiagnostico.Click += CambiarDiagnostico_Click;
        BotonBuscarActualizacion.Click += BuscarActualizacion_Click;
        AbrirNuevaVersion.Click += AbrirNuevaVersion_Click;
        BotonCambiarPerfilAjustes.Click += CambiarPerfil_Click;
        ElegirFotoAjustes.Click += ElegirFoto_Click;
    }
}
