/*
 * Builds in code the contents of four work views of the main window: optimization, downloads,
 * tools and peripherals. DisenarTrabajo calls one builder per view. Each builder works on controls
 * the window already holds as fields: it sets their labels, styles, ranges and starting
 * visibility, gives each list a row template built from FrameworkElementFactory pieces, and then
 * places everything into its view's grid or panel. WPF lets an element have only one parent, so
 * each control added here goes into a single container, and the build can run only once per
 * window. The helpers at the end are shared by the four builders.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;

namespace KitRendimiento;

/// <summary>
/// El contenido de las vistas de trabajo: Optimización, Descargas, Herramientas y Periféricos.
/// Disenar lo llama cuando las vistas ya están en la ventana. Cada lista recibe la plantilla de su
/// fila; el botón o la casilla de la fila llama a su manejador con la fila como DataContext.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// None of the four builders reads what another one builds. What matters is that this runs a
    /// single time: a second pass would add already-parented elements to panels again, and WPF
    /// throws on that. It would also append extra row and column definitions to the view grids.
    /// </summary>
    void DisenarTrabajo()
    {
        DisenarOptimizar();
        DisenarDescargas();
        DisenarHerramientas();
        DisenarPerifericos();
    }

    // ---------------------------------------------------------------- Optimización

    void DisenarOptimizar()
    {
        // El perfil y el estado quedan sobre las pestañas: la carga desactiva las pestañas y el
        // botón de perfil por separado, y el resultado de cada cambio (inicio, historial) se lee
        // en EstadoOptimizacion desde cualquier pestaña.
        Rotular(AplicarRecomendados, "Aplicar recomendados", principal: true);
        Rotular(CambiarPerfil, "Cambiar perfil");
        // FindResource resolves the style once, at build time, and throws if the key is missing.
        // Lines that use SetResourceReference instead keep following later changes to the
        // resource.
        NombrePerfil.Style = (Style)FindResource("H2");
        foreach (var texto in new[] { DetallePerfil, ConsejosPerfil, TextoModoAutoPerfil, EstadoModoAutoPerfil, RecomendacionJuego,
            EstadoOptimizacion }) Moldes.Texto(texto, margen: 4);
        DetallePerfil.Style = (Style)FindResource("Suave");
        ModoAutoPerfil.Content = TextoModoAutoPerfil;
        PanelModoAutoPerfil.Children.Add(ModoAutoPerfil);
        PanelModoAutoPerfil.Children.Add(EstadoModoAutoPerfil);
        // Starts hidden; nothing in this builder shows it again.
        RecomendacionJuego.Visibility = Visibility.Collapsed;
        // The header is a vertical stack whose first child is the horizontal row of the two
        // profile buttons. The profile name, details, tips, auto-mode panel, game recommendation
        // and status sit under that row.
        var encabezado = Pila(Pila(Orientation.Horizontal, AplicarRecomendados, CambiarPerfil),
            NombrePerfil, DetallePerfil, ConsejosPerfil, PanelModoAutoPerfil, RecomendacionJuego, EstadoOptimizacion);
        // An 8-pixel gap below the header separates it from the tabs, which go in the next grid
        // row.
        encabezado.Margin = new Thickness(0, 0, 0, 8);

        // 0 · Perfil y ajustes
        PanelProgramasPerfil.Header = "Aplicaciones de tu perfil";
        Rotular(ActualizarProgramasPerfil, "Actualizar");
        Moldes.Texto(EstadoProgramasPerfil, margen: 4);
        // The refresh button, its status text and the list stack inside the group's content, in
        // that order.
        PanelProgramasPerfil.Content = Pila(ActualizarProgramasPerfil, EstadoProgramasPerfil, ListaProgramasPerfil);
        // Every row gets the fixed "=Revisar" button docked right and three bound texts. Name is
        // passed with the extra true flag, which the other two texts in the row do not get.
        ListaProgramasPerfil.ItemTemplate = Plantilla(PiezaFila(Dock.Right,
            PiezaBoton("=Revisar", AbrirHerramientaPerfil_Click),
            PiezaTexto("Nombre", true), PiezaTexto("Estado"), PiezaTexto("Consejo")));

        // The button text comes from the row's Accion, not a fixed label. Its enabled state
        // follows PuedeCambiar, so rows that cannot be changed show a disabled button.
        var cambiar = PiezaBoton("Accion", CambiarAjuste_Click);
        cambiar.SetBinding(IsEnabledProperty, new Binding("PuedeCambiar"));
        // Screen readers read NombreAccesible instead of the visible text, so buttons with the
        // same text in different rows can still be told apart.
        cambiar.SetBinding(AutomationProperties.NameProperty, new Binding("NombreAccesible"));
        var recomendado = PiezaTexto("Recomendacion");
        // Visibility follows the row's Recomendado value, passed through the SiVisible converter.
        recomendado.SetBinding(VisibilityProperty, new Binding("Recomendado") { Converter = SiVisible });
        // A resource reference rather than a fixed brush, so the text follows the Verde resource
        // if it changes while the window is open.
        recomendado.SetResourceReference(TextBlock.ForegroundProperty, "Verde");
        // The name and the recommendation sit side by side in a horizontal stack. That stack is
        // the first of the row's texts, with Detalles below it.
        ListaAjustes.ItemTemplate = Plantilla(PiezaFila(Dock.Right, cambiar,
            PiezaPila(Orientation.Horizontal, PiezaTexto("Ajuste.Nombre", true), recomendado), PiezaTexto("Detalles")));
        var perfilYAjustes = Pila(PanelProgramasPerfil, Rotulo("Ajustes de Windows", "H2"), ListaAjustes);

        // 1 · Inicio de Windows
        foreach (var texto in new[] { EstadoInicio, ResumenArranque, EstadoTareasInicio }) Moldes.Texto(texto, margen: 4);
        // Quitting a program from startup is a fixed-label button. Its visibility is tied to the
        // row's VerQuitar.
        ListaRetrasos.ItemTemplate = Plantilla(PiezaFila(Dock.Right,
            PiezaBoton("=Quitar del inicio", DesactivarInicio, "VerQuitar"),
            PiezaTexto("Texto", true), PiezaTexto("Consejo")));
        PanelTareasInicio.Header = "Tareas programadas al iniciar";
        // The status text comes before the list, so it stays visible even when the list is empty.
        PanelTareasInicio.Content = Pila(EstadoTareasInicio, ListaTareasInicio);
        var tarea = PiezaBoton("Accion", CambiarTareaInicio_Click);
        tarea.SetBinding(IsEnabledProperty, new Binding("PuedeCambiar"));
        tarea.SetBinding(AutomationProperties.NameProperty, new Binding("AccionAccesible"));
        ListaTareasInicio.ItemTemplate = Plantilla(PiezaFila(Dock.Right, tarea,
            PiezaTexto("Nombre", true), PiezaTexto("Estado"), PiezaTexto("Cuando"), PiezaTexto("Autor"),
            PiezaTexto("Descripcion"), PiezaTexto("Restriccion")));
        // La casilla muestra el estado leído (solo en un sentido): CambiarInicio_Click la devuelve a
        // ese estado y la lista recargada trae el nuevo.
        var activo = new FrameworkElementFactory(typeof(CheckBox));
        // IsChecked binds two-way by default. OneWay keeps a click from writing the new value into
        // the row's Activo before CambiarInicio_Click has acted.
        activo.SetBinding(ToggleButton.IsCheckedProperty, new Binding("Activo") { Mode = BindingMode.OneWay });
        activo.SetBinding(IsEnabledProperty, new Binding("PuedeCambiar"));
        activo.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        activo.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        // The handler is attached on the factory, so every checkbox the template creates gets it.
        // The click reaches it as a routed ButtonBase.Click event.
        activo.AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler(CambiarInicio_Click));
        // Dock.Left puts the checkbox before the texts. The text stack, appended last in
        // PiezaFila, fills the rest of the row.
        ListaInicio.ItemTemplate = Plantilla(PiezaFila(Dock.Left, activo,
            PiezaTexto("Nombre", true), PiezaTexto("Titulo"), PiezaTexto("Descripcion"), PiezaTexto("Origen"), PiezaTexto("Restriccion")));
        // The startup tab reads top to bottom: status, what delays boot with its summary and list,
        // scheduled startup tasks, then programs that start with Windows.
        var inicio = Pila(EstadoInicio, Rotulo("Lo que atrasa el inicio", "H2"), ResumenArranque, ListaRetrasos,
            PanelTareasInicio, Rotulo("Programas que abren con Windows", "H2"), ListaInicio);

        // 2 · Juegos
        NivelEquipoJuego.Style = (Style)FindResource("H2");
        // All thirteen game-tab texts get the same 4-pixel mold in one pass. Their styles and
        // visibility are set separately below where needed.
        foreach (var texto in new[] { ResumenEquipoJuego, ObjetivoJuego, TextoOpcionNucleos, TextoOpcionPausar, ResumenCerrarAlJugar,
            EstadoEquipoJuego, EstadoInventarioJuegos, ConsejosJuego, EstadoJuegoOptimizado, AntesFluidez, DespuesFluidez,
            NotaComparacionJuego, EstadoFluidez }) Moldes.Texto(texto, margen: 4);
        // Recomendar resuelve el hallazgo y vuelve a analizar, así la lista deja de mostrarlo.
        var hallazgo = PiezaBoton("Etiqueta", Recomendar, "Visible");
        // The row's Accion travels on the button's Tag, separate from the text the button shows.
        hallazgo.SetBinding(TagProperty, new Binding("Accion"));
        HallazgosJuego.ItemTemplate = Plantilla(PiezaFila(Dock.Right, hallazgo, PiezaTexto("Texto")));
        Rotular(PrepararWindowsJuego, "Preparar Windows para jugar", principal: true);
        Rotular(BotonAnalizarEquipoJuego, "Volver a analizar");
        Rotular(ModoJuegoAuto, "Modo juego automático al abrir un juego");
        Rotular(OpcionFrenarFondo, "Frenar los programas de fondo");
        OpcionNucleos.Content = TextoOpcionNucleos;
        OpcionPausarWindows.Content = TextoOpcionPausar;
        Rotular(OpcionContadorFps, "Mostrar el contador de FPS");
        Rotular(BotonElegirCerrarAlJugar, "Elegir qué cerrar al jugar");
        GpuIntegrada.GroupName = GpuDedicada.GroupName = "GpuJuego";
        Rotular(BotonAbrirGraficosWindows, "Gráficos de Windows");
        Rotular(ActualizarJuegos, "Buscar juegos instalados");
        NombreJuegoOptimizado.Style = (Style)FindResource("H2");
        Rotular(MejorasJuego, "Aplicar la configuración recomendada", principal: true);
        Rotular(RestaurarJuego, "Restaurar");
        // Starts collapsed; only the apply button is visible next to the optimized game name until
        // something shows this one.
        RestaurarJuego.Visibility = Visibility.Collapsed;
        Rotular(MedirFluidez, "Medir fluidez (30 s)");
        // A fixed warning text that starts hidden. It appears only when something makes it visible
        // next to the before and after measurements.
        NotaComparacionJuego.Text = "Las dos mediciones se tomaron en escenas distintas: compáralas con cuidado.";
        NotaComparacionJuego.Visibility = Visibility.Collapsed;
        PanelComparacionJuego.Child = Pila(Rotulo("Fluidez antes y después", "H2"), MedirFluidez,
            Rotulo("Antes"), AntesFluidez, Rotulo("Después"), DespuesFluidez, NotaComparacionJuego);
        // The comparison box is a bordered block with its own padding, spacing and Panel
        // background. Like its note, it starts collapsed.
        PanelComparacionJuego.Padding = new Thickness(10);
        PanelComparacionJuego.Margin = new Thickness(0, 8, 0, 4);
        PanelComparacionJuego.SetResourceReference(Border.BackgroundProperty, "Panel");
        PanelComparacionJuego.Visibility = Visibility.Collapsed;
        // A 260-pixel cap gives the game list its own scrolling inside the long game tab. For
        // example, with many games the tab does not grow past that height; the list scrolls
        // instead.
        PrepararListaConFilas(ListaJuegosOptimizacion, 260);
        // Passing null means no visibility binding, so the icon element is in every game row. The
        // image shows whatever IconoDeArchivo returns for ArchivoIcono.
        ListaJuegosOptimizacion.ItemTemplate = Plantilla(PiezaFila(Dock.Left, PiezaIconoArchivo(null),
            PiezaTexto("Nombre", true), PiezaTexto("OrigenVisible")));
        // The game tab is one vertical stack. Horizontal sub-stacks pair buttons with their status
        // texts: prepare and re-analyze, choose what to close and its summary, find games and
        // inventory status, apply and restore.
        var juegos = Pila(NivelEquipoJuego, ResumenEquipoJuego, ObjetivoJuego, HallazgosJuego,
            Pila(Orientation.Horizontal, PrepararWindowsJuego, BotonAnalizarEquipoJuego),
            Rotulo("Modo juego", "H2"), ModoJuegoAuto, OpcionFrenarFondo, OpcionNucleos, OpcionPausarWindows, OpcionContadorFps,
            Pila(Orientation.Horizontal, BotonElegirCerrarAlJugar, ResumenCerrarAlJugar), EstadoEquipoJuego,
            Rotulo("Tarjeta de video del juego elegido"), GpuIntegrada, GpuDedicada, BotonAbrirGraficosWindows,
            Rotulo("Tus juegos", "H2"), Pila(Orientation.Horizontal, ActualizarJuegos, EstadoInventarioJuegos), ListaJuegosOptimizacion,
            NombreJuegoOptimizado, ConsejosJuego, Pila(Orientation.Horizontal, MejorasJuego, RestaurarJuego), EstadoJuegoOptimizado,
            PanelComparacionJuego, EstadoFluidez);

        // 3 · Historial
        Moldes.Texto(EstadoHistorial, margen: 4);
        // Unlike VerQuitar or VerDescarga, PuedeDeshacer is passed with visibleEsBool set. The
        // undo button's visibility is driven by a true or false value rather than a Visibility
        // value.
        ListaHistorial.ItemTemplate = Plantilla(PiezaFila(Dock.Right,
            PiezaBoton("=Deshacer", RestaurarLoteDebloat, "PuedeDeshacer", visibleEsBool: true),
            PiezaTexto("Lote.Nombre", true), PiezaTexto("Fecha"), PiezaTexto("Detalle")));
        var historial = Pila(EstadoHistorial, ListaHistorial);

        // The order of the tabs gives them indexes 0 to 3, matching the numbered headings above
        // each section.
        SeccionesOptimizacion.Items.Add(Pestana("Perfil y ajustes", perfilYAjustes));
        SeccionesOptimizacion.Items.Add(Pestana("Inicio de Windows", inicio));
        SeccionesOptimizacion.Items.Add(Pestana("Juegos", juegos));
        SeccionesOptimizacion.Items.Add(Pestana("Historial", historial));
        // Row 0 is Auto, so it takes the header's height; row 1 is star-sized and gives the tabs
        // all remaining height. The header needs no Grid.SetRow call because row 0 is the default.
        VistaOptimizar.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        VistaOptimizar.RowDefinitions.Add(new RowDefinition());
        Grid.SetRow(SeccionesOptimizacion, 1);
        VistaOptimizar.Children.Add(encabezado);
        VistaOptimizar.Children.Add(SeccionesOptimizacion);
    }

    // ---------------------------------------------------------------- Descargas

    void DisenarDescargas()
    {
        Rotular(BuscarDriversBoton, "Buscar drivers", principal: true);
        Rotular(BotonActualizacionesOpcionales, "Actualizaciones opcionales de Windows");
        Rotular(BotonAbrirCarpetaDescargas, "Abrir la carpeta de descargas");
        foreach (var texto in new[] { EstadoDrivers, InfoInstalador, EstadoProgramas }) Moldes.Texto(texto, margen: 4);
        // Two buttons share the right side of each driver row in a horizontal stack. Each is shown
        // or hidden through its own row property, VerDescarga or VerPagina.
        ListaDrivers.ItemTemplate = Plantilla(PiezaFila(Dock.Right,
            PiezaPila(Orientation.Horizontal,
                PiezaBoton("=Descargar e instalar", DescargarDriver_Click, "VerDescarga"),
                PiezaBoton("=Página oficial", PaginaDriver_Click, "VerPagina")),
            PiezaTexto("Componente", true), PiezaTexto("Detalle"), PiezaTexto("Estado")));

        Rotular(InstalarProgramasBoton, "Instalar los elegidos", principal: true);
        Rotular(ActualizarProgramasBoton, "Actualizar todos");
        Rotular(CancelarInstalacion, "Cancelar");
        // Cancel starts hidden next to the install and update buttons.
        CancelarInstalacion.Visibility = Visibility.Collapsed;
        // La lista llega agrupada por Categoria (CargarDescargas): cada grupo lleva su nombre.
        ListaProgramas.GroupStyle.Add(new GroupStyle { HeaderTemplate = Plantilla(PiezaTexto("Name", true)) });
        // The checkbox is docked left and bound to Elegido, which holds each program's selection.
        ListaProgramas.ItemTemplate = Plantilla(PiezaFila(Dock.Left, PiezaCasilla("Elegido"),
            PiezaTexto("Nombre", true), PiezaTexto("Descripcion"), PiezaTexto("Estado")));

        // Both download tabs follow the same shape: a row of buttons, a status text, then the
        // list.
        SeccionesDescargas.Items.Add(Pestana("Drivers", Pila(
            Pila(Orientation.Horizontal, BuscarDriversBoton, BotonActualizacionesOpcionales, BotonAbrirCarpetaDescargas),
            EstadoDrivers, ListaDrivers)));
        SeccionesDescargas.Items.Add(Pestana("Programas", Pila(InfoInstalador,
            Pila(Orientation.Horizontal, InstalarProgramasBoton, ActualizarProgramasBoton, CancelarInstalacion),
            EstadoProgramas, ListaProgramas)));
        VistaDescargas.Children.Add(SeccionesDescargas);
    }

    // ---------------------------------------------------------------- Herramientas

    void DisenarHerramientas()
    {
        foreach (var (tag, titulo) in new[]
        {
            ("diagnostico", "Diagnóstico de Windows"), ("limpieza", "Limpieza"), ("debloat", "Debloat"),
            ("memoria", "Memoria"), ("informe", "Informe del equipo"), ("velocidad", "Velocidad del disco"),
            ("redlocal", "Red local"), ("inicio", "Inicio de Windows"),
        })
        {
            // Each item carries its tag in Tag, with the visible title as content and the padding
            // set here.
            var item = new ListBoxItem { Content = titulo, Tag = tag, Padding = new Thickness(8, 6, 8, 6) };
            // The accessible name is set explicitly to the same title the item shows.
            AutomationProperties.SetName(item, titulo);
            ListaHerramientas.Items.Add(item);
        }

        // Diagnóstico
        Rotular(AnalizarWindowsBoton, "Analizar Windows", principal: true);
        Rotular(CopiarDiagnostico, "Copiar el resultado");
        // Copiar queda apagado hasta que un análisis dé resultados (AnalizarWindows).
        CopiarDiagnostico.IsEnabled = false;
        Moldes.Texto(EstadoDiagnostico, margen: 4);
        var arreglo = PiezaBoton("Etiqueta", Diagnosticar, "Visible");
        arreglo.SetBinding(TagProperty, new Binding("Accion"));
        // Nivel and Categoria sit side by side at the top of each finding, with Texto below them.
        ListaDiagnostico.ItemTemplate = Plantilla(PiezaFila(Dock.Right, arreglo,
            PiezaPila(Orientation.Horizontal, PiezaTexto("Nivel", true), PiezaTexto("Categoria")), PiezaTexto("Texto")));
        var cabezaDiagnostico = Pila(Pila(Orientation.Horizontal, AnalizarWindowsBoton, CopiarDiagnostico), EstadoDiagnostico);
        // Docked top, the header keeps its height. The ScrollViewer added after it is the last
        // child and fills the rest of the panel.
        DockPanel.SetDock(cabezaDiagnostico, Dock.Top);
        HerramientaDiagnostico.Children.Add(cabezaDiagnostico);
        HerramientaDiagnostico.Children.Add(new ScrollViewer { Content = ListaDiagnostico, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        // Debloat
        Moldes.Texto(EstadoDebloat, margen: 4);
        Rotular(BotonDesactivarDebloat, "Aplicar lo marcado", principal: true);
        // The basic and advanced buttons share the same label and are told apart only by the extra
        // value avanzado passed to Rotular.
        Rotular(BotonDesactivarDebloatAvanzado, "Aplicar lo marcado", "avanzado", principal: true);
        Rotular(BotonQuitarApps, "Quitar las apps marcadas", principal: true);
        var plantillaDebloat = Plantilla(PiezaFila(Dock.Left, PiezaCasilla("Elegido", "Marcable"),
            PiezaTexto("Ajuste.Nombre", true), PiezaTexto("Impacto"), PiezaTexto("Recuperacion"),
            PiezaPila(Orientation.Horizontal, PiezaTexto("Estado"), PiezaBoton("=Deshacer", DeshacerDebloat_Click, "VerDeshacer"))));
        // One template serves both lists, because a data template builds new elements for each
        // item.
        ListaDebloat.ItemTemplate = ListaDebloatAvanzado.ItemTemplate = plantillaDebloat;
        ListaApps.ItemTemplate = Plantilla(PiezaFila(Dock.Left, PiezaCasilla("Elegida"),
            PiezaTexto("Nombre", true), PiezaTexto("Descripcion")));
        TituloQuitadas.Text = "Apps que quitaste";
        TituloQuitadas.Style = (Style)FindResource("H2");
        // The heading for removed apps starts collapsed above its list.
        TituloQuitadas.Visibility = Visibility.Collapsed;
        // This date text is built by hand instead of with PiezaTexto, because it needs a
        // StringFormat.
        var quitada = new FrameworkElementFactory(typeof(TextBlock));
        // StringFormat applies because Text is a string property. The date is shown as a two-digit
        // day, a two-digit month and a four-digit year, separated by hyphens.
        quitada.SetBinding(TextBlock.TextProperty, new Binding("Fecha") { StringFormat = "Quitada el {0:dd-MM-yyyy}" });
        ListaAppsQuitadas.ItemTemplate = Plantilla(PiezaFila(Dock.Right,
            PiezaBoton("=Reinstalar", ReinstalarApp_Click), PiezaTexto("Nombre", true), quitada));
        PestanasDebloat.Items.Add(Pestana("Básico", Pila(BotonDesactivarDebloat, ListaDebloat)));
        PestanasDebloat.Items.Add(Pestana("Avanzado", Pila(BotonDesactivarDebloatAvanzado, ListaDebloatAvanzado)));
        PestanasDebloat.Items.Add(Pestana("Apps preinstaladas", Pila(BotonQuitarApps, ListaApps, TituloQuitadas, ListaAppsQuitadas)));
        // The status is docked top above the tabs, and the tabs, added last, fill the tool panel.
        DockPanel.SetDock(EstadoDebloat, Dock.Top);
        HerramientaDebloat.Children.Add(EstadoDebloat);
        HerramientaDebloat.Children.Add(PestanasDebloat);

        // Limpieza: el borde Limpieza no recibe padre aquí; MostrarLimpiezaEn lo lleva a
        // LimpiezaEnSalud o a LimpiezaEnHerramientas.
        ListaLimpieza.ItemTemplate = Plantilla(PiezaFila(Dock.Left,
            PiezaPila(Orientation.Horizontal, PiezaCasilla("Elegida", "Disponible"), PiezaIconoArchivo("VerIcono")),
            PiezaTexto("Nombre", true), PiezaTexto("Descripcion"), PiezaTexto("Detalle")));
        Rotular(PrevisualizarLimpieza, "Analizar");
        Rotular(EjecutarLimpieza, "Limpiar lo marcado", principal: true);
        Rotular(BotonAbrirAlmacenamientoWindows, "Almacenamiento de Windows");
        Moldes.Texto(EstadoLimpieza, margen: 4);
        Rotular(VerResultadoLimpiezaInicio, "Ver el resultado en Inicio");
        // Left alignment keeps this button from stretching across the stack.
        VerResultadoLimpiezaInicio.HorizontalAlignment = HorizontalAlignment.Left;
        VerResultadoLimpiezaInicio.Visibility = Visibility.Collapsed;
        // Only the border's child is set here. Which host shows the cleanup block is decided
        // elsewhere.
        Limpieza.Child = Pila(ListaLimpieza,
            Pila(Orientation.Horizontal, PrevisualizarLimpieza, EjecutarLimpieza, BotonAbrirAlmacenamientoWindows),
            EstadoLimpieza, VerResultadoLimpiezaInicio);

        Rotular(BuscarDuplicados, "Elegir carpeta y analizar");
        BuscarDuplicados.HorizontalAlignment = HorizontalAlignment.Left;
        foreach (var texto in new[] { EstadoDuplicados, EstadoUsoProgramas }) Moldes.Texto(texto, margen: 4);
        // Each duplicate group holds its own inner list bound to Archivos. Every file in a group
        // gets a row with the show-in-folder button on the right and its path and size beside it.
        var copias = new FrameworkElementFactory(typeof(ItemsControl));
        copias.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Archivos"));
        copias.SetValue(ItemsControl.ItemTemplateProperty, Plantilla(PiezaFila(Dock.Right,
            PiezaBoton("=Mostrar en la carpeta", VerDuplicado_Click), PiezaTexto("Ruta"), PiezaTexto("Tamano"))));
        // The duplicates list and the unused programs list are capped at 320 pixels, so they
        // scroll by themselves inside the scrolling cleanup tool.
        PrepararListaConFilas(ListaDuplicados, 320);
        // A group shows its title on top and its files below, in a vertical stack rather than a
        // docked row.
        ListaDuplicados.ItemTemplate = Plantilla(PiezaPila(Orientation.Vertical, PiezaTexto("Titulo", true), copias));
        Rotular(RevisarProgramas, "Revisar programas sin uso");
        RevisarProgramas.HorizontalAlignment = HorizontalAlignment.Left;
        PrepararListaConFilas(ListaUsoProgramas, 320);
        // The button text comes from the row's Accion. The texts read nested Aplicacion properties
        // and the row's Evidencia.
        ListaUsoProgramas.ItemTemplate = Plantilla(PiezaFila(Dock.Right,
            PiezaBoton("Accion", RevisarDesinstalacion_Click),
            PiezaTexto("Aplicacion.Nombre", true), PiezaTexto("Aplicacion.Editor"), PiezaTexto("Evidencia")));
        HerramientaLimpieza.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        // LimpiezaEnHerramientas comes first in the tool's scrolling stack, above the duplicates
        // and unused programs sections.
        HerramientaLimpieza.Content = Pila(LimpiezaEnHerramientas,
            Rotulo("Archivos duplicados", "H2"), Rotulo("Busca copias idénticas dentro de una carpeta."),
            BuscarDuplicados, EstadoDuplicados, ListaDuplicados,
            Rotulo("Programas que no usas", "H2"), Rotulo("Programas instalados que no se abren hace más de 90 días."),
            RevisarProgramas, EstadoUsoProgramas, ListaUsoProgramas);

        // Memoria, informe y accesos a otras vistas
        Rotular(BotonLiberarMemoria, "Liberar memoria", principal: true);
        // The memory tool and the report tool each get a short description, one main button and a
        // status text, added in that order.
        foreach (var texto in new[] { EstadoMemoriaHerramientas, EstadoInformeHerramientas }) Moldes.Texto(texto, margen: 4);
        Llenar(HerramientaMemoria, Rotulo("Libera la RAM que los programas reservan y no usan."), BotonLiberarMemoria, EstadoMemoriaHerramientas);
        Rotular(BotonCopiarInformeHerramientas, "Copiar el informe del equipo", principal: true);
        Llenar(HerramientaInforme, Rotulo("Copia un resumen del equipo para pegarlo donde te pidan ayuda."), BotonCopiarInformeHerramientas, EstadoInformeHerramientas);
        // The last three tools hold only a description and a button. Each button's extra Rotular
        // value differs, and those buttons open other views.
        Rotular(BotonAbrirVelocidad, "Abrir la prueba de velocidad", "disco-velocidad");
        Llenar(HerramientaVelocidad, Rotulo("Mide cuánto lee y escribe tu disco."), BotonAbrirVelocidad);
        Rotular(BotonAbrirRedLocal, "Ver los dispositivos de la red", "red-dispositivos");
        Llenar(HerramientaRedLocal, Rotulo("Revisa qué dispositivos están conectados a tu red."), BotonAbrirRedLocal);
        Rotular(BotonAbrirInicio, "Revisar el inicio de Windows", "optimizar-inicio");
        Llenar(HerramientaInicio, Rotulo("Revisa qué programas abren con Windows y qué atrasa el inicio."), BotonAbrirInicio);

        // Al abrir se ve Diagnóstico: Herramienta_Changed aún no está suscrito, así que la
        // selección, el título y los paneles se dejan como él los dejaría.
        ListaHerramientas.SelectedIndex = 0;
        TituloHerramienta.Text = "Diagnóstico de Windows";
        TituloHerramienta.Style = (Style)FindResource("H1");
        TituloHerramienta.Margin = new Thickness(0, 0, 0, 8);
        FrameworkElement[] herramientas = [HerramientaDiagnostico, HerramientaLimpieza, HerramientaDebloat, HerramientaMemoria,
            HerramientaInforme, HerramientaVelocidad, HerramientaRedLocal, HerramientaInicio];
        // Column 0 is a fixed 210 pixels for the tool list, and column 1 takes the rest. Row 0 is
        // Auto for the title, and row 1 takes the remaining height.
        VistaHerramientas.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
        VistaHerramientas.ColumnDefinitions.Add(new ColumnDefinition());
        VistaHerramientas.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        VistaHerramientas.RowDefinitions.Add(new RowDefinition());
        ListaHerramientas.Margin = new Thickness(0, 0, 12, 0);
        // The list spans both rows, so it runs from the top of the view while the title and the
        // panels stack in column 1.
        Grid.SetRowSpan(ListaHerramientas, 2);
        Grid.SetColumn(TituloHerramienta, 1);
        VistaHerramientas.Children.Add(ListaHerramientas);
        VistaHerramientas.Children.Add(TituloHerramienta);
        foreach (var panel in herramientas)
        {
            // All eight panels share row 1, column 1. Visibility alone decides which one is seen,
            // and collapsed panels take no space in that cell.
            if (panel != HerramientaDiagnostico) panel.Visibility = Visibility.Collapsed;
            Grid.SetRow(panel, 1);
            Grid.SetColumn(panel, 1);
            VistaHerramientas.Children.Add(panel);
        }
    }

    // ---------------------------------------------------------------- Periféricos

    void DisenarPerifericos()
    {
        // Lista de dispositivos
        Rotular(ActualizarPerifericos, "Actualizar");
        Moldes.Texto(EstadoPerifericos, margen: 4);
        // With no height given, MaxHeight stays infinite. The list fills the remaining height of
        // its DockPanel and scrolls within that.
        PrepararListaConFilas(ListaPerifericos);
        var insignia = new FrameworkElementFactory(typeof(Border));
        // Each device badge is a 40-pixel rounded square filled from the row's ColorMarca.
        insignia.SetBinding(Border.BackgroundProperty, new Binding("ColorMarca"));
        insignia.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        insignia.SetValue(WidthProperty, 40.0);
        insignia.SetValue(HeightProperty, 40.0);
        insignia.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        // The path and the image share the same grid cell. Which one shows depends on the row's
        // VerTrazo and VerIlustracion values.
        var dibujo = new FrameworkElementFactory(typeof(Grid));
        var trazo = new FrameworkElementFactory(typeof(System.Windows.Shapes.Path));
        trazo.SetResourceReference(StyleProperty, "Icono");
        trazo.SetBinding(System.Windows.Shapes.Path.DataProperty, new Binding("Geometria"));
        trazo.SetBinding(VisibilityProperty, new Binding("VerTrazo"));
        // A local value beats a style setter whatever order they are set in, so the glyph stays
        // white even if the Icono style sets a fill.
        trazo.SetValue(System.Windows.Shapes.Shape.FillProperty, Brushes.White);
        var ilustracion = new FrameworkElementFactory(typeof(Image));
        ilustracion.SetBinding(Image.SourceProperty, new Binding("Ilustracion"));
        ilustracion.SetBinding(VisibilityProperty, new Binding("VerIlustracion"));
        dibujo.AppendChild(trazo);
        dibujo.AppendChild(ilustracion);
        insignia.AppendChild(dibujo);
        // Resumen ya trae la batería cuando Windows la informa.
        ListaPerifericos.ItemTemplate = Plantilla(PiezaFila(Dock.Left, insignia,
            PiezaTexto("Nombre", true), PiezaTexto("Resumen")));
        // The outer vertical stack holds a single horizontal row with the refresh button and its
        // status text.
        var cabezaLista = Pila(Pila(Orientation.Horizontal, ActualizarPerifericos, EstadoPerifericos));
        DockPanel.SetDock(cabezaLista, Dock.Top);
        // The header is docked top, and the list, added last, fills the rest of the left column.
        // The right margin separates it from the detail column.
        var izquierda = new DockPanel { Margin = new Thickness(0, 0, 12, 0), Children = { cabezaLista, ListaPerifericos } };

        // Cabecera del dispositivo elegido
        InsigniaPeriferico.Width = InsigniaPeriferico.Height = 64;
        InsigniaPeriferico.CornerRadius = new CornerRadius(8);
        InsigniaPeriferico.Margin = new Thickness(0, 0, 12, 0);
        IconoPeriferico.Style = (Style)FindResource("Icono");
        IconoPeriferico.Width = IconoPeriferico.Height = 36;
        IconoPeriferico.Fill = Brushes.White;
        IlustracionPeriferico.Width = IlustracionPeriferico.Height = 56;
        InsigniaPeriferico.Child = new Grid { Children = { IconoPeriferico, IlustracionPeriferico } };
        NombrePeriferico.Style = (Style)FindResource("H2");
        foreach (var texto in new[] { NombrePeriferico, DetallePeriferico, InfoBateriaBluetooth }) Moldes.Texto(texto, margen: 4);
        MarcaPeriferico.Child = MarcaPerifericoTexto;
        MarcaPeriferico.CornerRadius = new CornerRadius(4);
        MarcaPeriferico.Padding = new Thickness(6, 1, 6, 1);
        MarcaPeriferico.HorizontalAlignment = HorizontalAlignment.Left;
        // The brand tag starts collapsed under the device name.
        MarcaPeriferico.Visibility = Visibility.Collapsed;
        Rotular(ActualizarBateriaBluetooth, "Leer la batería");
        PanelBateriaBluetooth.Child = Pila(Orientation.Horizontal, ActualizarBateriaBluetooth, InfoBateriaBluetooth);
        // The Bluetooth battery panel, with its read button and text, starts hidden.
        PanelBateriaBluetooth.Visibility = Visibility.Collapsed;
        var datos = new DockPanel { LastChildFill = true, Children = { InsigniaPeriferico,
            Pila(NombrePeriferico, MarcaPeriferico, DetallePeriferico, PanelBateriaBluetooth) } };
        // The dock can be set after the badge is already in the panel's children. The text stack,
        // added last, fills the rest because LastChildFill is true.
        DockPanel.SetDock(InsigniaPeriferico, Dock.Left);
        datos.Margin = new Thickness(0, 0, 0, 8);

        // 0 · Ajustes: MostrarPeriferico deja visible solo el panel del tipo elegido.
        Rango(VelocidadPuntero, 1, 20);
        Rango(LineasRueda, 1, 20);
        Rango(DobleClic, 200, 900);
        Rotular(PrecisionPuntero, "Mejorar la precisión del puntero (aceleración)");
        Rotular(MouseZurdo, "Mouse para zurdos (intercambiar botones)");
        EstadoPruebaMouse.HorizontalAlignment = HorizontalAlignment.Center;
        EstadoPruebaMouse.VerticalAlignment = VerticalAlignment.Center;
        ZonaPruebaMouse.Child = EstadoPruebaMouse;
        // A fixed 90-pixel area with the Pista background holds the mouse test text, centered both
        // ways.
        ZonaPruebaMouse.Height = 90;
        ZonaPruebaMouse.Margin = new Thickness(0, 8, 0, 4);
        ZonaPruebaMouse.SetResourceReference(Border.BackgroundProperty, "Pista");
        Llenar(PanelMouse, Rotulo("Velocidad del puntero"), VelocidadPuntero, Rotulo("Líneas por giro de la rueda"), LineasRueda,
            Rotulo("Tiempo del doble clic (ms)"), DobleClic, PrecisionPuntero, MouseZurdo, ZonaPruebaMouse);
        // The keyboard sliders accept the ranges shown here: 0 to 3 for the repeat delay and 0 to
        // 31 for the repeat rate.
        Rango(RetrasoTeclado, 0, 3);
        Rango(RepeticionTeclado, 0, 31);
        // A fixed 320-pixel test box, left aligned, so it does not stretch across the panel.
        PruebaTeclado.Width = 320;
        PruebaTeclado.HorizontalAlignment = HorizontalAlignment.Left;
        Llenar(PanelTeclado, Rotulo("Espera antes de repetir una tecla"), RetrasoTeclado, Rotulo("Velocidad de repetición"),
            RepeticionTeclado, Rotulo("Escribe aquí para probar"), PruebaTeclado);
        Rotular(ProbarControl, "Probar el control");
        ProbarControl.HorizontalAlignment = HorizontalAlignment.Left;
        Moldes.Texto(EstadoPruebaControl, margen: 4);
        Llenar(PanelControl, ProbarControl, EstadoPruebaControl);

        foreach (var texto in new[] { InfoAudio, ConsejoAudio, EstadoAudio }) Moldes.Texto(texto, margen: 4);
        // The volume slider accepts 0 to 100. Its value is used only when the Aplicar nivel button
        // is pressed.
        Rango(VolumenAudio, 0, 100);
        Rotular(BotonAplicarVolumenAudio, "Aplicar nivel");
        // The volume label is built here as a plain TextBlock, centered vertically with an 8-pixel
        // gap before the slider.
        Llenar(AudioVolumen, new TextBlock { Text = "Nivel", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) },
            VolumenAudio, BotonAplicarVolumenAudio);
        Rotular(BotonGrabarAudio, "Grabar 5 s", principal: true);
        Rotular(EscucharAudio, "Escuchar");
        Rotular(GuardarAudio, "Guardar la muestra");
        // The microphone level runs from 0 to 1, so a value of 0.5 fills half of the 10-pixel bar.
        Rango(NivelMicrofono, 0, 1);
        NivelMicrofono.Height = 10;
        // The recording buttons sit in one row, with the labeled level bar below them.
        Llenar(AudioEntrada, Pila(Orientation.Horizontal, BotonGrabarAudio, EscucharAudio, GuardarAudio), Rotulo("Nivel del micrófono"), NivelMicrofono);
        Rotular(BotonCanalAudio1, "Izquierdo", "1");
        Rotular(BotonCanalAudio2, "Derecho", "2");
        Rotular(BotonCanalAudio3, "Ambos", "3");
        // Ambos queda fuera de CanalesAudio: una salida mono apaga solo izquierdo y derecho.
        Llenar(CanalesAudio, BotonCanalAudio1, BotonCanalAudio2);
        // Ganancia en dB de cada banda del tono de prueba.
        Rango(GravesAudio, -12, 12);
        Rango(MediosAudio, -12, 12);
        Rango(AgudosAudio, -12, 12);
        // The output block puts the channel buttons and Ambos in one row, then a labeled slider
        // for each of the three tone bands.
        Llenar(AudioSalida, Rotulo("Tono de prueba"), Pila(Orientation.Horizontal, CanalesAudio, BotonCanalAudio3), Rotulo("Graves"), GravesAudio, Rotulo("Medios"), MediosAudio,
            Rotulo("Agudos"), AgudosAudio);
        // Input and output go into AccionesAudio, which is then placed between the volume row and
        // the audio status.
        Llenar(AccionesAudio, AudioEntrada, AudioSalida);
        Llenar(PanelAudio, InfoAudio, ConsejoAudio, AudioVolumen, AccionesAudio, EstadoAudio);

        foreach (var texto in new[] { TextoOtros, EstadoAjustesPerifericos }) Moldes.Texto(texto, margen: 4);
        Llenar(PanelOtros, TextoOtros, BotonesOtros);
        Rotular(BotonAplicarPerifericos, "Aplicar", principal: true);
        Rotular(BotonPerifericosParaJugar, "Valores para jugar");
        Rotular(RestaurarPerifericos, "Volver a como estaba");
        Llenar(BotonesAjustesPeriferico, BotonAplicarPerifericos, BotonPerifericosParaJugar, RestaurarPerifericos);
        // All six settings blocks start collapsed, including the shared apply, gaming values and
        // restore buttons.
        foreach (var panel in new UIElement[] { PanelMouse, PanelTeclado, PanelControl, PanelAudio, PanelOtros, BotonesAjustesPeriferico })
            panel.Visibility = Visibility.Collapsed;

        // 1 · Marca
        foreach (var texto in new[] { FuncionesMarca, EstadoLogitech, LucesMarca }) Moldes.Texto(texto, margen: 4);
        Rotular(BotonSoftwareMarca, "Software de la marca");
        Rotular(BotonPaginaMarca, "Página oficial");
        // Both brand buttons start hidden.
        BotonSoftwareMarca.Visibility = BotonPaginaMarca.Visibility = Visibility.Collapsed;
        Rotular(LeerLogitech, "Leer el mouse");
        LeerLogitech.HorizontalAlignment = HorizontalAlignment.Left;
        // The DPI and polling rate controls share a fixed 160-pixel width and left alignment.
        DpiLogitech.Width = FrecuenciaLogitech.Width = 160;
        DpiLogitech.HorizontalAlignment = FrecuenciaLogitech.HorizontalAlignment = HorizontalAlignment.Left;
        Rotular(BotonAplicarLogitech, "Aplicar al mouse");
        BotonAplicarLogitech.HorizontalAlignment = HorizontalAlignment.Left;
        Llenar(ControlesLogitech, Rotulo("DPI"), DpiLogitech, Rotulo("Frecuencia de sondeo"), FrecuenciaLogitech, BotonAplicarLogitech);
        // The DPI and rate controls start collapsed inside the Logitech panel, which is itself
        // collapsed.
        ControlesLogitech.Visibility = Visibility.Collapsed;
        PanelLogitech.Child = Pila(Rotulo("DPI y frecuencia", "H2"), LeerLogitech, ControlesLogitech, EstadoLogitech);
        PanelLogitech.Visibility = Visibility.Collapsed;
        // AbrirHerramientaPeriferico_Click abre el destino del Tag con el shell.
        Rotular(BotonAbrirHerramientaPeriferico, "Abrir Iluminación dinámica", "ms-settings:personalization-lighting");
        BotonAbrirHerramientaPeriferico.HorizontalAlignment = HorizontalAlignment.Left;
        // Each device data row shows a key and its value side by side.
        InfoPeriferico.ItemTemplate = Plantilla(PiezaPila(Orientation.Horizontal, PiezaTexto("Clave", true), PiezaTexto("Valor")));
        // The brand tab is a TabItem field set up by hand rather than made by Pestana, so the
        // field keeps a direct reference to it.
        PestanaMarca.Header = "Marca";
        // The brand tab scrolls on its own, with a 4-pixel padding around its stack.
        PestanaMarca.Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new Thickness(4),
            Content = Pila(FuncionesMarca, Pila(Orientation.Horizontal, BotonSoftwareMarca, BotonPaginaMarca), PanelLogitech,
                Rotulo("Iluminación", "H2"), BotonAbrirHerramientaPeriferico, LucesMarca,
                Rotulo("Datos del dispositivo", "H2"), InfoPeriferico),
        };
        // The settings tab stacks every settings block in a fixed order. Their collapsed
        // visibility, set above, decides which ones take space.
        PestanasPeriferico.Items.Add(Pestana("Ajustes", Pila(PanelMouse, PanelTeclado, PanelControl, PanelAudio, PanelOtros,
            BotonesAjustesPeriferico, EstadoAjustesPerifericos)));
        PestanasPeriferico.Items.Add(PestanaMarca);

        // The device header is docked top, and the tabs, added last, fill the rest of the right
        // column.
        DockPanel.SetDock(datos, Dock.Top);
        var derecha = new DockPanel { Children = { datos, PestanasPeriferico } };
        // Column 0 is a fixed 300 pixels for the device list, and column 1 takes the rest. The
        // left side needs no SetColumn call because column 0 is the default.
        VistaPerifericos.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(300) });
        VistaPerifericos.ColumnDefinitions.Add(new ColumnDefinition());
        Grid.SetColumn(derecha, 1);
        VistaPerifericos.Children.Add(izquierda);
        VistaPerifericos.Children.Add(derecha);
    }

    // ---------------------------------------------------------------- Piezas de estas vistas

    /// <summary>Pone los elementos dentro de un panel que ya existe.</summary>
    static void Llenar(Panel panel, params UIElement[] hijos)
    {
        // Children are added in the given order, which sets their order in a stack and which one
        // fills last in a dock panel. An element that already has a parent makes WPF throw here.
        foreach (var hijo in hijos) panel.Children.Add(hijo);
    }

    /// <summary>Los valores que acepta un regulador o una barra.</summary>
    static void Rango(RangeBase control, double minimo, double maximo)
    {
        // Minimum is set before Maximum. If Minimum goes above the control's current maximum, WPF
        // coerces the maximum up until the real one is set. For example, DobleClic gets Minimum
        // 200 while a slider's default maximum is 10, then Maximum 900. The value is coerced into
        // the new range as well.
        control.Minimum = minimo;
        control.Maximum = maximo;
        // Every ranged control gets the same 280-pixel width and left alignment, including the
        // 10-pixel-high microphone bar.
        control.Width = 280;
        control.HorizontalAlignment = HorizontalAlignment.Left;
    }

    /// <summary>Una ListBox de filas con texto: las filas ocupan el ancho y el texto se ajusta. Dentro
    /// de una vista que se desplaza, <paramref name="alto"/> le da su propio desplazamiento.</summary>
    static void PrepararListaConFilas(ListBox lista, double alto = double.PositiveInfinity)
    {
        // Stretch lets each row take the list's full width, instead of only the width its content
        // asks for.
        lista.HorizontalContentAlignment = HorizontalAlignment.Stretch;
        // With the horizontal scrollbar disabled, the list gives its rows only the visible width,
        // so long text wraps instead of widening the row.
        ScrollViewer.SetHorizontalScrollBarVisibility(lista, ScrollBarVisibility.Disabled);
        // The default of positive infinity leaves the height uncapped. A finite value such as 260
        // or 320 makes the list scroll once its rows pass that height.
        lista.MaxHeight = alto;
    }

    /// <summary>Fila con un control a un lado (casilla a la izquierda, botón a la derecha) y sus
    /// textos en el resto del ancho, para que se ajusten.</summary>
    static FrameworkElementFactory PiezaFila(Dock lado, FrameworkElementFactory control, params FrameworkElementFactory[] textos)
    {
        // The row is a dock panel with 4 pixels above and below each row.
        var fila = new FrameworkElementFactory(typeof(DockPanel));
        fila.SetValue(MarginProperty, new Thickness(0, 4, 0, 4));
        // The dock side is set on the caller's factory, which is changed in place.
        control.SetValue(DockPanel.DockProperty, lado);
        // The control must be appended before the texts. In a DockPanel the last child fills, so
        // reversing the order would stretch the control and dock the texts instead.
        fila.AppendChild(control);
        // All the texts go into one vertical stack, which becomes the filling child and wraps
        // within the remaining width.
        fila.AppendChild(PiezaPila(Orientation.Vertical, textos));
        return fila;
    }

    /// <summary>El icono del archivo de la fila (ArchivoIcono); <paramref name="visible"/>, si se
    /// da, es la propiedad Visibility que lo muestra.</summary>
    static FrameworkElementFactory PiezaIconoArchivo(string? visible)
    {
        var icono = new FrameworkElementFactory(typeof(Image));
        // The image source comes from the row's ArchivoIcono, converted by IconoDeArchivo.
        icono.SetBinding(Image.SourceProperty, new Binding("ArchivoIcono") { Converter = new IconoDeArchivo() });
        // With null, as the game list passes, the icon has no visibility binding and stays in
        // every row.
        if (visible is not null) icono.SetBinding(VisibilityProperty, new Binding(visible));
        // Fixed at 24 pixels square, vertically centered, with an 8-pixel gap before the next
        // element.
        icono.SetValue(WidthProperty, 24.0);
        icono.SetValue(HeightProperty, 24.0);
        icono.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        icono.SetValue(MarginProperty, new Thickness(0, 0, 8, 0));
        return icono;
    }
}
