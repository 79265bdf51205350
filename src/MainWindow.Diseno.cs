/*
 * Builds the whole window tree in code. Disenar lays out a sidebar column and a content column on
 * Raiz, calls one Armar method per view and then DisenarTrabajo, and stacks the loading overlay
 * and the profile shade across both columns. Most elements are bound by path against the window's
 * DataContext, so paths such as "DiscoUso.Valor" or "Red.Destinos" must match properties on that
 * object. Brushes and styles are looked up by the keys App registers. Named controls such as Nav,
 * CoheteInicio or PanelAvisos are fields that already exist; these methods only configure and
 * place them. Row templates are assembled with FrameworkElementFactory through Moldes and the
 * Pieza helpers.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Path = System.Windows.Shapes.Path;
using Shape = System.Windows.Shapes.Shape;

namespace KitRendimiento;

/// <summary>
/// Armado de la ventana en código: la barra lateral con la navegación, la celda donde se
/// turnan las once vistas, las capas de carga y de sombra encima de todo, y el contenido de
/// Inicio, Equipo, Sensores, Disco, Red, Ventiladores y Ajustes. Las vistas de Optimización,
/// Descargas, Herramientas y Periféricos las llena DisenarTrabajo.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// The order matters. Every view is armed before it is added to the content grid. The final
    /// selection relies on Nav_SelectionChanged not being attached yet.
    /// </summary>
    void Disenar()
    {
        // Barra lateral: título, navegación y el modo en que corre el programa.
        var titulo = Rotulo("Kit de rendimiento", "H2");
        // The machine title under the program name: bound, dimmed, and spaced from the navigation
        // list by its bottom margin.
        var equipo = Enlazado("Titulo");
        equipo.Foreground = (Brush)FindResource("Tenue");
        equipo.Margin = new Thickness(0, 0, 0, 12);
        // Navigation items carry their view key in Tag. The sidebar order here is independent of
        // the order views are added to the content grid; the two lists match up to optimizar and
        // diverge after it.
        foreach (var (tag, texto) in new[]
        {
            ("resumen", "Inicio"), ("equipo", "Equipo"), ("sensores", "Sensores"), ("disco", "Disco"),
            ("red", "Red"), ("optimizar", "Optimización"), ("herramientas", "Herramientas"),
            ("descargas", "Descargas"), ("ajustes", "Ajustes"), ("ventiladores", "Ventiladores"),
            ("perifericos", "Periféricos"),
        })
        {
            // Optimización reuses the existing NavOptimizar field so other code can reach that
            // item; every other entry is a new ListBoxItem.
            var item = tag == "optimizar" ? NavOptimizar : new ListBoxItem();
            item.Content = texto;
            item.Tag = tag;
            item.Padding = new Thickness(10, 7, 10, 7);
            Nav.Items.Add(item);
        }
        Nav.BorderThickness = new Thickness(0);
        Nav.Background = Brushes.Transparent;
        // FindResource fails if App.CargarRecursos has not registered Suave yet.
        Permiso.Style = (Style)FindResource("Suave");
        Permiso.Margin = new Thickness(0, 10, 0, 0);
        var lateral = new DockPanel { Margin = new Thickness(14) };
        DockPanel.SetDock(titulo, Dock.Top);
        DockPanel.SetDock(equipo, Dock.Top);
        // Permiso docks to the bottom and the titles to the top. Nav is added last, and a
        // DockPanel gives its last child the remaining space, so the list fills the middle.
        DockPanel.SetDock(Permiso, Dock.Bottom);
        lateral.Children.Add(titulo);
        lateral.Children.Add(equipo);
        lateral.Children.Add(Permiso);
        lateral.Children.Add(Nav);
        // The first Raiz column is Auto, so this fixed 210 width sets the sidebar's width.
        var barra = new Border { Child = lateral, Width = 210 };
        barra.SetResourceReference(Border.BackgroundProperty, "Panel");

        ArmarResumen();
        ArmarEquipo();
        ArmarSensores();
        ArmarDisco();
        ArmarRed();
        ArmarVentiladores();
        ArmarAjustes();
        DisenarTrabajo();

        // Las once vistas comparten una celda; Mostrar deja visible solo una.
        var contenido = new Grid { Margin = new Thickness(20, 14, 20, 14) };
        foreach (var vista in new FrameworkElement[]
        {
            VistaResumen, VistaEquipo, VistaSensores, VistaDisco, VistaRed, VistaOptimizar,
            VistaDescargas, VistaHerramientas, VistaVentiladores, VistaPerifericos, VistaAjustes,
        })
        {
            // Only Resumen starts visible, which matches the Nav.SelectedIndex = 0 at the end,
            // since that selection does not trigger Mostrar.
            vista.Visibility = vista == VistaResumen ? Visibility.Visible : Visibility.Collapsed;
            contenido.Children.Add(vista);
        }
        // Column 1 is the star-sized column added to Raiz below and takes all remaining width. The
        // sidebar stays in column 0 by default.
        Grid.SetColumn(contenido, 1);

        // Encima de todo: la pantalla de carga que abre Carga y la sombra del diálogo de perfil.
        var aro = new System.Windows.Shapes.Ellipse { Width = 48, Height = 48, StrokeThickness = 5 };
        // A grey full ring that sits under the blue arc drawn next.
        aro.SetResourceReference(Shape.StrokeProperty, "Pista");
        // The arc runs from the top (24,2.5) to the right (45.5,24), a quarter of the ring. Its
        // radius of 21.5 is 48/2 minus half the 5-unit stroke, so it lies on the ellipse's stroke
        // centerline. GiroCarga spins it around the center set by RenderTransformOrigin 0.5,0.5.
        var giro = new Path
        {
            Width = 48, Height = 48, StrokeThickness = 5,
            Data = Geometry.Parse("M24,2.5 A21.5,21.5 0 0 1 45.5,24"),
            RenderTransform = GiroCarga, RenderTransformOrigin = new Point(0.5, 0.5),
        };
        giro.SetResourceReference(Shape.StrokeProperty, "Azul");
        // TituloCarga and DetalleCarga are the texts code changes while the loading screen is up;
        // here they only get centred styles.
        TituloCarga.Style = (Style)FindResource("H2");
        TituloCarga.TextAlignment = TextAlignment.Center;
        TituloCarga.Margin = new Thickness(0, 16, 0, 4);
        DetalleCarga.Style = (Style)FindResource("Suave");
        DetalleCarga.TextAlignment = TextAlignment.Center;
        var tarjetaCarga = new Border
        {
            Padding = new Thickness(28), CornerRadius = new CornerRadius(10), MaxWidth = 460,
            HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            Child = Pila(new Grid { Children = { aro, giro }, HorizontalAlignment = HorizontalAlignment.Center }, TituloCarga, DetalleCarga),
        };
        tarjetaCarga.SetResourceReference(Border.BackgroundProperty, "Panel");
        // The same hex as the Fondo resource but with alpha 0xB0 (176/255, about 69% opaque), so
        // the views stay faintly visible behind the card. It is a fixed brush, so changing Fondo
        // does not update it.
        PantallaCarga.Background = new SolidColorBrush(Color.FromArgb(0xB0, 0xF4, 0xF6, 0xFA));
        PantallaCarga.Children.Add(tarjetaCarga);
        PantallaCarga.Visibility = Visibility.Collapsed;
        // Spanning both columns lets the overlay cover the sidebar too. A panel with a background
        // is hit-testable, so it blocks clicks on everything underneath while visible.
        Grid.SetColumnSpan(PantallaCarga, 2);
        // An alpha of 0x66 gives roughly 40% black behind the profile dialog.
        SombraPerfil.Background = new SolidColorBrush(Color.FromArgb(0x66, 0, 0, 0));
        SombraPerfil.Visibility = Visibility.Collapsed;
        Grid.SetColumnSpan(SombraPerfil, 2);

        // Auto column for the sidebar, star column for the views.
        Raiz.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Raiz.ColumnDefinitions.Add(new ColumnDefinition());
        // Later children draw on top, so PantallaCarga and SombraPerfil must stay after barra and
        // contenido.
        Raiz.Children.Add(barra);
        Raiz.Children.Add(contenido);
        Raiz.Children.Add(PantallaCarga);
        Raiz.Children.Add(SombraPerfil);

        // Nav_SelectionChanged se suscribe después: esta selección no llama a Mostrar, por eso
        // las demás vistas ya quedaron ocultas arriba.
        Nav.SelectedIndex = 0;
    }

    /// <summary>
    /// Builds the Inicio view inside VistaResumen, which is itself a scroll viewer. From top to
    /// bottom: greeting and status strip, quick-clean button, sensor and usage tiles, performance
    /// chart, score card, shortcuts and the alerts panel.
    /// </summary>
    void ArmarResumen()
    {
        // Saludo y estado del equipo, con la limpieza rápida.
        var saludo = Enlazado("Saludo");
        saludo.Style = (Style)FindResource("H1");
        var icono = new Path { Width = 20, Height = 20, Stretch = Stretch.Uniform, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
        // The icon geometry, the fill, the text color and the strip background below all come from
        // bound properties, so the data object decides how the status looks.
        icono.SetBinding(Path.DataProperty, "IconoEstadoEquipo");
        icono.SetBinding(Shape.FillProperty, "EstadoColor");
        var estado = Enlazado("EstadoEquipo");
        estado.SetBinding(TextBlock.ForegroundProperty, "EstadoColor");
        estado.FontWeight = FontWeights.SemiBold;
        estado.VerticalAlignment = VerticalAlignment.Center;
        var franja = new Border { Padding = new Thickness(12, 8, 12, 8), CornerRadius = new CornerRadius(8), Margin = new Thickness(0, 6, 0, 8), Child = Pila(Orientation.Horizontal, icono, estado) };
        franja.SetBinding(Border.BackgroundProperty, "FondoEstadoEquipo");
        Rotular(CoheteInicio, "Limpieza rápida", principal: true);
        // A render transform does not affect layout, so animating VueloCoheteInicio moves the
        // button without shifting the rest of the page.
        CoheteInicio.RenderTransform = VueloCoheteInicio;
        // The status text under the button starts collapsed and takes the Suave style.
        Moldes.Texto(EstadoCoheteInicio, "Suave").Visibility = Visibility.Collapsed;

        // Azulejos de sensores y de uso.
        var tiles = Moldes.Lista("Tiles", Moldes.Azulejo(true));
        // Replacing the default vertical panel with a WrapPanel makes the tiles flow into rows
        // that wrap with the view's width.
        tiles.ItemsPanel = new ItemsPanelTemplate(new FrameworkElementFactory(typeof(WrapPanel)));
        var usos = new WrapPanel();
        // GPU load and power use the tile template without the sub line. Each ContentControl's
        // content is bound to one tile object on the data context, which the template then reads.
        foreach (var ruta in new[] { "GpuCarga", "GpuConsumo" })
        {
            var azulejo = new ContentControl { ContentTemplate = Moldes.Azulejo(false) };
            azulejo.SetBinding(ContentControl.ContentProperty, ruta);
            usos.Children.Add(azulejo);
        }
        // The disk tile is built separately because it binds several DiscoUso properties plus
        // UnidadWindows, EspacioLibreDisco and CapacidadDisco.
        usos.Children.Add(AzulejoDisco());

        // Historial de rendimiento: tres series en una caja de 400×100.
        var grafico = new Grid { Width = 400, Height = 100 };
        var leyenda = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // Each series adds a filled area at 15% opacity and a 1.5-wide line on top, bound to the
        // Area and Trazo of its history object. Later series draw over earlier ones, so RAM ends
        // up on top.
        foreach (var (ruta, nombre, color) in new[] { ("HistorialCpu", "CPU", "AzulGrafico"), ("HistorialGpu", "GPU", "VerdeGrafico"), ("HistorialRam", "RAM", "Celeste") })
        {
            var area = new Path { Opacity = 0.15 };
            area.SetResourceReference(Shape.FillProperty, color);
            area.SetBinding(Path.DataProperty, ruta + ".Area");
            var linea = new Path { StrokeThickness = 1.5 };
            linea.SetResourceReference(Shape.StrokeProperty, color);
            linea.SetBinding(Path.DataProperty, ruta + ".Trazo");
            grafico.Children.Add(area);
            grafico.Children.Add(linea);
            var marca = new TextBlock { Text = "■ " + nombre, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 14, 0) };
            marca.SetResourceReference(TextBlock.ForegroundProperty, color);
            leyenda.Children.Add(marca);
        }
        // SelectedValuePath makes the selected value the item's Tag string. Choosing "Últimos 2
        // minutos" writes "120" to PeriodoRendimiento through the two-way binding, and a value of
        // "300" from the source selects the five-minute item.
        var periodo = new ComboBox { SelectedValuePath = "Tag", Width = 170, Margin = new Thickness(0, 0, 0, 6) };
        foreach (var (segundos, texto) in new[] { ("60", "Último minuto"), ("120", "Últimos 2 minutos"), ("300", "Últimos 5 minutos") })
            periodo.Items.Add(new ComboBoxItem { Content = texto, Tag = segundos });
        periodo.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedValueProperty,
            new Binding("PeriodoRendimiento") { Mode = BindingMode.TwoWay });
        var historial = Moldes.Tarjeta(Pila(
            Pila(Orientation.Horizontal, periodo, new Border { Width = 16 }, leyenda),
            new Viewbox { Stretch = Stretch.Fill, Height = 140, Child = grafico }));

        // Puntaje del equipo, mejoras y atajos.
        Rotular(MedirPuntajeBoton, "Medir mi equipo");
        ValorPuntaje.Style = (Style)FindResource("H1");
        ValorPuntaje.FontSize = 40;
        Moldes.Texto(NivelPuntaje).FontWeight = FontWeights.SemiBold;
        Moldes.Texto(ComparacionPuntaje);
        Moldes.Texto(EstadoPuntaje, "Suave");
        // Each score part shows its name, then its points with at most one decimal (12 shows "12",
        // 12.46 shows "12.5"), then "de" plus the maximum, and the detail on a second line.
        PartesPuntaje.ItemTemplate = Plantilla(PiezaPila(Orientation.Vertical,
            PiezaPila(Orientation.Horizontal, PiezaTexto("Nombre", true), Moldes.Pieza("Puntos", "{0:0.#}"), Moldes.Pieza("Maximo", "de {0}")),
            Moldes.Pieza("Detalle", estilo: "Suave")));
        Rotular(BotonAplicarMejorasInicio, "Aplicar las mejoras de mi perfil", principal: true);
        // Each shortcut keeps its target key in Tag. These include keys such as optimizar-inicio
        // or red-juegos that are not sidebar tags.
        foreach (var (boton, texto, vista) in new[]
        {
            (BotonAbrirVistaInicio1, "Programas que abren con Windows", "optimizar-inicio"),
            (BotonAbrirVistaInicio2, "Liberar espacio", "limpieza"),
            (BotonAbrirVistaInicio3, "Preparar para jugar", "optimizar-juegos"),
            (BotonAbrirVistaInicio4, "Conexión para jugar", "red-juegos"),
        })
            Rotular(boton, texto).Tag = vista;
        var puntaje = Moldes.Tarjeta(Pila(
            Rotulo("Puntaje del equipo", "H2"), MedirPuntajeBoton, ValorPuntaje, NivelPuntaje, ComparacionPuntaje,
            EstadoPuntaje, PartesPuntaje, BotonAplicarMejorasInicio));

        // Avisos: la lista completa (también los revisados, para volverlos a pendiente) y el
        // resultado de la última intervención.
        PanelAvisos.SetBinding(HeaderedContentControl.HeaderProperty, "ResumenAvisos");
        PanelAvisos.Margin = new Thickness(0, 10, 0, 0);
        Moldes.Texto(EstadoRevisionAvisos, "Suave");
        // Each alert's label color is bound to the alert's own Color property.
        var etiqueta = Moldes.Pieza("Etiqueta", negrita: true);
        etiqueta.SetBinding(TextBlock.ForegroundProperty, new Binding("Color"));
        // One alert row: a panel-colored border holding the label, the text and a horizontal strip
        // of three buttons, each wired to its own click handler.
        var fila = new FrameworkElementFactory(typeof(Border));
        fila.SetResourceReference(Border.BackgroundProperty, "Panel");
        fila.SetValue(Border.PaddingProperty, new Thickness(10, 6, 10, 6));
        fila.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 0, 6));
        fila.AppendChild(PiezaPila(Orientation.Vertical, etiqueta, PiezaTexto("Texto"),
            PiezaPila(Orientation.Horizontal,
                PiezaBoton("Boton", Intervencion_Click, "BotonVisible"),
                PiezaBoton("AccionRevision", RevisarAviso_Click, "RevisionVisible"),
                PiezaBoton("=Ver cortes", VerCortesAviso_Click, "VerCortes"))));
        // The list is bound to Avisos. The template above is shared by every alert.
        var avisos = Moldes.Lista("Avisos", Plantilla(fila));
        Rotular(DeshacerIntervencionInicio, "Deshacer");
        DeshacerIntervencionInicio.VerticalAlignment = VerticalAlignment.Top;
        // Deshacer is docked right and added first, so it sits at the top right while the text
        // stack, as the last child, takes the remaining width.
        DockPanel.SetDock(DeshacerIntervencionInicio, Dock.Right);
        TituloIntervencionInicio.Style = (Style)FindResource("H2");
        Moldes.Texto(ProblemaIntervencionInicio);
        Moldes.Texto(AntesIntervencionInicio);
        Moldes.Texto(DespuesIntervencionInicio);
        Moldes.Texto(DetalleIntervencionInicio, "Suave");
        // Layout of the last intervention: title, problem, "Antes:" and "Después:" values side by
        // side with their captions, then the detail.
        PanelIntervencionInicio.Child = new DockPanel
        {
            Children =
            {
                DeshacerIntervencionInicio,
                Pila(TituloIntervencionInicio, ProblemaIntervencionInicio,
                    Pila(Orientation.Horizontal, Moldes.Texto(new TextBlock { Text = "Antes: " }, "Suave"), AntesIntervencionInicio),
                    Pila(Orientation.Horizontal, Moldes.Texto(new TextBlock { Text = "Después: " }, "Suave"), DespuesIntervencionInicio),
                    DetalleIntervencionInicio),
            },
        };
        PanelIntervencionInicio.Padding = new Thickness(12);
        PanelIntervencionInicio.Margin = new Thickness(0, 6, 0, 0);
        PanelIntervencionInicio.CornerRadius = new CornerRadius(8);
        PanelIntervencionInicio.SetResourceReference(Border.BackgroundProperty, "Panel");
        // Status line, alert list and the last-intervention panel all go inside the alerts
        // control's content, under its bound header.
        PanelAvisos.Content = Pila(EstadoRevisionAvisos, avisos, PanelIntervencionInicio);

        // The scroll bar appears only when the page is taller than the window.
        VistaResumen.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        VistaResumen.Content = Pila(
            saludo, franja, Pila(Orientation.Horizontal, CoheteInicio), EstadoCoheteInicio,
            Rotulo("Sensores"), tiles, usos,
            Rotulo("Rendimiento"), historial,
            puntaje,
            Rotulo("Atajos"), new WrapPanel { Children = { BotonAbrirVistaInicio1, BotonAbrirVistaInicio2, BotonAbrirVistaInicio3, BotonAbrirVistaInicio4 } },
            PanelAvisos);
    }

    /// <summary>Azulejo del espacio usado en la unidad de Windows, con lo libre y la capacidad.</summary>
    static Border AzulejoDisco()
    {
        // This mirrors Moldes.Azulejo with direct DiscoUso bindings and extra lines for the drive,
        // free space and capacity, so changes to the tile look must be made in both places.
        var valor = Enlazado("DiscoUso.Valor");
        valor.FontSize = 28;
        valor.FontWeight = FontWeights.SemiBold;
        var unidad = Enlazado("DiscoUso.Unidad");
        unidad.Margin = new Thickness(4, 0, 0, 5);
        unidad.VerticalAlignment = VerticalAlignment.Bottom;
        var barra = new ProgressBar { Maximum = 100, Height = 4, Margin = new Thickness(0, 6, 0, 0) };
        // RangeBase.Value binds two-way by default. OneWay keeps the bar from writing back, which
        // would fail on a source property without a setter.
        barra.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new Binding("DiscoUso.Progreso") { Mode = BindingMode.OneWay });
        barra.SetBinding(Control.ForegroundProperty, "DiscoUso.Color");
        var tarjeta = new Border
        {
            Width = 210, Padding = new Thickness(12), Margin = new Thickness(0, 0, 10, 10), CornerRadius = new CornerRadius(8),
            Child = Pila(
                Pila(Orientation.Horizontal, Moldes.Suave(Enlazado("DiscoUso.Titulo")), Moldes.Suave(Enlazado("UnidadWindows"), 4)),
                Pila(Orientation.Horizontal, valor, unidad),
                Pila(Orientation.Horizontal, Moldes.Suave(Enlazado("EspacioLibreDisco")), Moldes.Suave(Enlazado("CapacidadDisco"), 4)),
                barra),
        };
        tarjeta.SetResourceReference(Border.BackgroundProperty, "Panel");
        return tarjeta;
    }

    /// <summary>
    /// The Equipo view: photo with caption next to a summary of hardware pairs, then the copy and
    /// photo buttons and the detailed sections.
    /// </summary>
    void ArmarEquipo()
    {
        var foto = new Image { Width = 220, Height = 160, Stretch = Stretch.Uniform, HorizontalAlignment = HorizontalAlignment.Left };
        // Foto and DescripcionFoto come from the data context. The image keeps its aspect ratio
        // inside 220×160.
        foto.SetBinding(Image.SourceProperty, "Foto");
        var descripcion = Moldes.Suave(Enlazado("DescripcionFoto"));
        descripcion.MaxWidth = 220;
        Rotular(BotonCopiarInformeEquipo, "Copiar informe");
        Rotular(ElegirFoto, "Cambiar foto");
        // Las fotos se guardan con el modelo del PC: Iniciar las habilita cuando ya lo leyó.
        ElegirFoto.IsEnabled = false;
        Moldes.Texto(Copiado, "Suave");
        // Each Par shows a 140-wide dimmed caption and the bound value. The second argument is the
        // property path on the data context.
        var resumen = Pila(
            Moldes.Par("Procesador", "Procesador"), Moldes.Par("Tarjeta de video", "Graficos"),
            Moldes.Par("Memoria", "MemoriaInstalada"), Moldes.Par("Disco", "DiscoPrincipal"),
            Moldes.Par("Windows", "EdicionWindows"), Moldes.Par("Versión", "VersionWindows"),
            Moldes.Par("Encendido hace", "TiempoActivo"));
        resumen.Margin = new Thickness(20, 0, 0, 0);
        var contenido = Pila(
            Rotulo("Equipo", "H1"),
            Pila(Orientation.Horizontal, Pila(foto, descripcion), resumen),
            Pila(Orientation.Horizontal, BotonCopiarInformeEquipo, ElegirFoto), Copiado,
            Moldes.Lista("Secciones", Moldes.Secciones()));
        // VistaEquipo is a panel, so scrolling is added here, unlike Resumen, whose view is itself
        // the scroll viewer.
        VistaEquipo.Children.Add(new ScrollViewer { Content = contenido, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
    }

    /// <summary>
    /// Sensors are shown as groups, each a header row followed by a nested list of reading rows
    /// bound to the group's Filas.
    /// </summary>
    void ArmarSensores()
    {
        VerTodasLecturas.Content = "Mostrar también las lecturas secundarias de la tarjeta de video";
        VerTodasLecturas.Margin = new Thickness(0, 0, 0, 8);
        var icono = new FrameworkElementFactory(typeof(Path));
        // The icon takes its look from the Icono style by dynamic reference and its shape from
        // each group's Icono geometry.
        icono.SetResourceReference(FrameworkElement.StyleProperty, "Icono");
        icono.SetBinding(Path.DataProperty, new Binding("Icono"));
        icono.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
        // Fixed column widths keep the name, type, value, minimum and maximum aligned across rows
        // and groups.
        var sensor = PiezaPila(Orientation.Horizontal,
            Moldes.Pieza("Nombre", ancho: 280), Moldes.Pieza("Tipo", ancho: 120, estilo: "Suave"),
            Moldes.Pieza("Valor", ancho: 110, negrita: true), Moldes.Pieza("Min", "mín. {0}", 120, estilo: "Suave"),
            Moldes.Pieza("Max", "máx. {0}", 120, estilo: "Suave"));
        // No converter is set, so each reading's Visible property must already be a Visibility
        // value. This row is how secondary readings are hidden or shown.
        sensor.SetBinding(UIElement.VisibilityProperty, new Binding("Visible"));
        sensor.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 1, 0, 1));
        var filas = new FrameworkElementFactory(typeof(ItemsControl));
        filas.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Filas"));
        filas.SetValue(ItemsControl.ItemTemplateProperty, Plantilla(sensor));
        var grupo = PiezaPila(Orientation.Vertical,
            PiezaPila(Orientation.Horizontal, icono, PiezaTexto("Nombre", true), Moldes.Pieza("Tipo", estilo: "Suave"),
                Moldes.Pieza("Ocultas", "· {0} lecturas secundarias", estilo: "Suave")),
            filas);
        grupo.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 10));
        // The heading and the checkbox are docked at the top, so only the group list scrolls.
        var contenido = new DockPanel();
        var cabecera = Pila(Rotulo("Sensores", "H1"), VerTodasLecturas);
        DockPanel.SetDock(cabecera, Dock.Top);
        contenido.Children.Add(cabecera);
        contenido.Children.Add(new ScrollViewer { Content = Moldes.Lista("Grupos", Plantilla(grupo)), VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        VistaSensores.Children.Add(contenido);
    }

    void ArmarDisco()
    {
        // 0: salud de los discos; 1: limpieza (MostrarLimpiezaEn pone aquí el panel); 2: velocidad.
        var salud = Pila(Moldes.Suave(new TextBlock { Text = "Estado que informa cada disco a Windows: tipo, capacidad, horas de uso, desgaste, temperatura y errores." }),
            Moldes.Lista("Disco.Salud", Moldes.Secciones()));
        // The drive list and the selected drive are both bound; the two-way selection writes the
        // chosen drive back to Disco.Unidad.
        var unidades = new ComboBox { Width = 120, Margin = new Thickness(0, 4, 8, 4) };
        unidades.SetBinding(ItemsControl.ItemsSourceProperty, "Disco.Unidades");
        unidades.SetBinding(System.Windows.Controls.Primitives.Selector.SelectedItemProperty, new Binding("Disco.Unidad") { Mode = BindingMode.TwoWay });
        Rotular(BotonMedirDisco, "Medir velocidad", principal: true);
        // Measure and stop are enabled by separate flags, NoMidiendo and Midiendo, so the data
        // object decides which one is usable.
        BotonMedirDisco.SetBinding(IsEnabledProperty, "Disco.NoMidiendo");
        Rotular(BotonDetenerDisco, "Detener");
        BotonDetenerDisco.SetBinding(IsEnabledProperty, "Disco.Midiendo");
        var veredicto = Enlazado("Disco.Veredicto");
        veredicto.FontWeight = FontWeights.SemiBold;
        veredicto.Margin = new Thickness(0, 8, 0, 0);
        // The velocity tab stacks, top to bottom, an explanation, the drive row with both buttons,
        // the bound progress text, the result rows and the verdict.
        var velocidad = Pila(
            Moldes.Suave(new TextBlock { Text = "Escribe y lee un archivo de prueba de 1 GB en la unidad elegida y luego lo borra." }),
            Pila(Orientation.Horizontal, Moldes.Suave(new TextBlock { Text = "Unidad:", VerticalAlignment = VerticalAlignment.Center }, 0, 8), unidades, BotonMedirDisco, BotonDetenerDisco),
            Moldes.Suave(Enlazado("Disco.Avance")),
            Moldes.Lista("Disco.Resultados", Moldes.Datos()),
            veredicto);
        SeccionesDisco.Items.Add(Pestana("Salud", salud));
        SeccionesDisco.Items.Add(Pestana("Limpieza", LimpiezaEnSalud));
        SeccionesDisco.Items.Add(Pestana("Velocidad", velocidad));
        // Opens on the Salud tab. Tab order is the index the existing comment lists.
        SeccionesDisco.SelectedIndex = 0;
        // ConTitulo docks the title at the top and lets the tab control fill the rest of the view.
        VistaDisco.Children.Add(Moldes.ConTitulo(Rotulo("Disco", "H1"), SeccionesDisco));
    }

    /// <summary>
    /// The Red view has four tabs: internet and DNS, local devices, connection drops, and games.
    /// </summary>
    void ArmarRed()
    {
        // Fila de un destino de ping; el botón Quitar solo aparece en los que se pueden quitar.
        var destino = Plantilla(PiezaPila(Orientation.Vertical,
            PiezaPila(Orientation.Horizontal, PiezaTexto("Nombre", true), Moldes.Pieza("Host", estilo: "Suave")),
            PiezaPila(Orientation.Horizontal, PiezaTexto("Resumen"), PiezaBoton("=Quitar", QuitarDestino_Click, "PuedeQuitar", true))));

        // 0: internet y DNS.
        Moldes.Texto(EstadoDestino, "Suave");
        Rotular(BotonMedirInternet, "Medir velocidad de internet", principal: true);
        // Disabled while a speed test runs, through the bound NoMidiendo flag.
        BotonMedirInternet.SetBinding(IsEnabledProperty, "Red.NoMidiendo");
        var avance = new ProgressBar { Maximum = 100, Height = 6, Margin = new Thickness(0, 4, 0, 4) };
        // OneWay for the same reason as the disk tile bar. The bar is filled from
        // PorcentajeVelocidad on a 0–100 scale.
        avance.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new Binding("Red.PorcentajeVelocidad") { Mode = BindingMode.OneWay });
        Moldes.Texto(DnsActual);
        ListaDns.ItemTemplate = Moldes.Datos();
        Moldes.Texto(EstadoDns, "Suave");
        Rotular(BotonDnsRapido, "Usar el DNS más rápido");
        Rotular(BotonDnsVolver, "Volver al DNS de antes");
        // The internet tab, top to bottom: connection and WiFi data, ping destinations with their
        // status, speed test with stage, progress and results, then the current DNS, candidate
        // list and the two DNS buttons.
        var internet = Pila(
            Rotulo("Conexión", "H2"), Enlazado("Red.Conexion"), Moldes.Lista("Red.Wifi", Moldes.Datos()),
            Rotulo("Respuesta de internet", "H2"), Moldes.Lista("Red.Destinos", destino), EstadoDestino,
            Rotulo("Velocidad", "H2"), BotonMedirInternet, Moldes.Suave(Enlazado("Red.EtapaVelocidad")), avance,
            Moldes.Par("Bajada", "Red.Bajada"), Moldes.Par("Subida", "Red.Subida"), Moldes.Par("Latencia", "Red.Latencia"),
            Moldes.Lista("Red.Internet", Moldes.Datos()),
            Rotulo("DNS", "H2"), DnsActual, ListaDns, EstadoDns, Pila(Orientation.Horizontal, BotonDnsRapido, BotonDnsVolver));

        // 1: dispositivos de la red local.
        Rotular(BuscarDispositivos, "Buscar dispositivos", principal: true);
        Moldes.Texto(EstadoDispositivos, "Suave");
        // Each device row shows name and IP, then type and "MAC" plus the address, then the
        // detail.
        ListaDispositivos.ItemTemplate = Plantilla(PiezaPila(Orientation.Vertical,
            PiezaPila(Orientation.Horizontal, PiezaTexto("Nombre", true), PiezaTexto("IP")),
            PiezaPila(Orientation.Horizontal, Moldes.Pieza("Tipo", estilo: "Suave"), Moldes.Pieza("Mac", "MAC {0}", estilo: "Suave")),
            Moldes.Pieza("Detalle", estilo: "Suave")));
        var dispositivos = Pila(BuscarDispositivos, EstadoDispositivos, ListaDispositivos);

        // 2: cortes de conexión y el ahorro de energía del adaptador WiFi.
        var cortes = Pila(
            Enlazado("Red.ResumenCortes"), Moldes.Lista("Red.Cortes", Moldes.Datos()),
            Rotulo("Ahorro de energía del adaptador WiFi", "H2"), Moldes.Lista("Red.AjustesWifi", Moldes.Datos()));

        // 3: juegos.
        Moldes.Texto(JuegosEnEjecucion);
        // Each game item shows its executable's icon at 16×16. IconoDeArchivo returns null for an
        // empty or missing path, which leaves the image empty but keeps its 16-unit slot and
        // margin.
        var iconoJuego = new FrameworkElementFactory(typeof(Image));
        iconoJuego.SetBinding(Image.SourceProperty, new Binding("ArchivoIcono") { Converter = new IconoDeArchivo() });
        iconoJuego.SetValue(FrameworkElement.WidthProperty, 16.0);
        iconoJuego.SetValue(FrameworkElement.HeightProperty, 16.0);
        iconoJuego.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0));
        SeleccionarJuego.ItemTemplate = Plantilla(PiezaPila(Orientation.Horizontal, iconoJuego, PiezaTexto("Etiqueta")));
        SeleccionarJuego.Width = 340;
        SeleccionarJuego.HorizontalAlignment = HorizontalAlignment.Left;
        // Regions show their Nombre; the combo sits after a "Región:" caption in a horizontal
        // panel.
        SeleccionarRegionJuego.DisplayMemberPath = "Nombre";
        SeleccionarRegionJuego.Width = 200;
        SeleccionarRegionJuego.Margin = new Thickness(0, 4, 8, 4);
        PanelRegionJuego.Orientation = Orientation.Horizontal;
        PanelRegionJuego.Children.Add(Moldes.Suave(new TextBlock { Text = "Región:", VerticalAlignment = VerticalAlignment.Center }, 0, 8));
        PanelRegionJuego.Children.Add(SeleccionarRegionJuego);
        Rotular(BotonAbrirEstadoRegion, "Ver estado del servicio");
        Rotular(BotonCompararRutaJuego, "Comparar router y servidor");
        Moldes.Texto(EstadoServicioJuego);
        Moldes.Texto(EstadoRutaJuego);
        DestinoServidorJuego.Width = 260;
        DestinoServidorJuego.Margin = new Thickness(0, 4, 8, 4);
        DestinoServidorJuego.VerticalContentAlignment = VerticalAlignment.Center;
        Rotular(BotonGuardarServidorJuego, "Guardar servidor");
        Moldes.Texto(EstadoServidorJuego, "Suave");
        // Tag holds the view key optimizar-juegos, the same key as the third Inicio shortcut.
        Rotular(BotonAbrirVistaRed, "Optimizar Windows para este juego").Tag = "optimizar-juegos";
        // The games tab, top to bottom: running games, game picker, region row with its two
        // buttons and status lines, the watched-server entry, the active game destinations and the
        // link to optimization.
        var juegos = Pila(
            JuegosEnEjecucion, SeleccionarJuego, PanelRegionJuego,
            Pila(Orientation.Horizontal, BotonAbrirEstadoRegion, BotonCompararRutaJuego), EstadoServicioJuego, EstadoRutaJuego,
            Rotulo("Servidor que se vigila mientras juegas (IP o dominio)"),
            Pila(Orientation.Horizontal, DestinoServidorJuego, BotonGuardarServidorJuego), EstadoServidorJuego,
            Moldes.Lista("Red.DestinosJuegoActivos", destino),
            BotonAbrirVistaRed);

        SeccionesRed.Items.Add(Pestana("Internet", internet));
        SeccionesRed.Items.Add(Pestana("Dispositivos", dispositivos));
        SeccionesRed.Items.Add(Pestana("Cortes", cortes));
        SeccionesRed.Items.Add(Pestana("Juegos", juegos));
        // Opens on the Internet tab; tab indexes follow the four Add calls above.
        SeccionesRed.SelectedIndex = 0;
        VistaRed.Children.Add(Moldes.ConTitulo(Rotulo("Red", "H1"), SeccionesRed));
    }

    /// <summary>
    /// Fan readings use the plain key/value row. Each control row shows equipment, name, an "En
    /// refuerzo" marker and a 30-second boost button.
    /// </summary>
    void ArmarVentiladores()
    {
        Moldes.Texto(EstadoControlVentiladores, "Suave");
        ListaControlesVentilador.ItemTemplate = Plantilla(PiezaPila(Orientation.Horizontal,
            PiezaTexto("Equipo", true), PiezaTexto("Nombre"), Moldes.Fijo("En refuerzo", "EnRefuerzo"),
            PiezaBoton("=Reforzar 30 s", ReforzarVentilador_Click)));
        Rotular(RestaurarVentilador, "Volver al modo automático");
        // Hidden until some other code shows it. Nothing here changes it.
        RestaurarVentilador.Visibility = Visibility.Collapsed;
        Moldes.Texto(AccionVentiladores, "Suave");
        VistaVentiladores.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        VistaVentiladores.Content = Pila(
            Rotulo("Ventiladores", "H1"), Moldes.Lista("Ventiladores", Moldes.Datos()),
            Rotulo("Control", "H2"), EstadoControlVentiladores, ListaControlesVentilador, RestaurarVentilador, AccionVentiladores);
    }

    /// <summary>
    /// Settings are a single scrolling column: greeting name, preferences, updates, profile, photo
    /// and the bound version text at the bottom.
    /// </summary>
    void ArmarAjustes()
    {
        NombreSaludo.Width = 260;
        NombreSaludo.Margin = new Thickness(0, 4, 8, 4);
        NombreSaludo.VerticalContentAlignment = VerticalAlignment.Center;
        Rotular(BotonGuardarSaludo, "Guardar");
        Moldes.Texto(EstadoSaludo, "Suave");
        ModoLigero.Content = "Modo ligero: lee los sensores cada 2 segundos en vez de cada segundo";
        ModoLigero.Margin = new Thickness(0, 4, 0, 4);
        EnviarDiagnostico.Content = "Enviar estadísticas de uso anónimas para mejorar el programa";
        EnviarDiagnostico.Margin = new Thickness(0, 4, 0, 4);
        Moldes.Texto(EstadoActualizacion, "Suave");
        Rotular(BotonBuscarActualizacion, "Buscar actualización");
        Rotular(AbrirNuevaVersion, "Abrir la versión nueva", principal: true);
        // The new-version button starts hidden and appears only when something sets it visible.
        AbrirNuevaVersion.Visibility = Visibility.Collapsed;
        Rotular(BotonCambiarPerfilAjustes, "Cambiar perfil");
        Moldes.Texto(PerfilEnAjustes);
        Rotular(ElegirFotoAjustes, "Elegir foto");
        // Disabled for the same reason ElegirFoto is disabled in ArmarEquipo.
        ElegirFotoAjustes.IsEnabled = false;
        Moldes.Texto(EstadoAjustesFoto, "Suave");
        VistaAjustes.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        VistaAjustes.Content = Pila(
            Rotulo("Ajustes", "H1"),
            Rotulo("Nombre para el saludo", "H2"), Pila(Orientation.Horizontal, NombreSaludo, BotonGuardarSaludo), EstadoSaludo,
            Rotulo("Preferencias", "H2"), ModoLigero, EnviarDiagnostico,
            Rotulo("Actualizaciones", "H2"), EstadoActualizacion, Pila(Orientation.Horizontal, BotonBuscarActualizacion, AbrirNuevaVersion),
            Rotulo("Perfil de uso", "H2"), BotonCambiarPerfilAjustes, PerfilEnAjustes,
            Rotulo("Foto del equipo", "H2"), ElegirFotoAjustes, EstadoAjustesFoto,
            Moldes.Suave(Enlazado("VersionAplicacion"), 0, 0, 16));
    }

    /// <summary>Piezas de estas vistas que no están en MainWindow.Piezas.cs.</summary>
    static class Moldes
    {
        /// <summary>Texto con nombre que el código llena: con ajuste de línea, margen arriba y abajo y,
        /// si se da, un estilo.</summary>
        public static TextBlock Texto(TextBlock texto, string? estilo = null, double margen = 2)
        {
            // The same control is changed and returned, so a call can sit inline inside Pila. The
            // top and bottom margins are equal; left and right are zero.
            texto.TextWrapping = TextWrapping.Wrap;
            texto.Margin = new Thickness(0, margen, 0, margen);
            // A dynamic resource reference. When estilo is null, any style set earlier is left
            // alone; for example, ValorPuntaje keeps H1.
            if (estilo is not null) texto.SetResourceReference(FrameworkElement.StyleProperty, estilo);
            return texto;
        }

        /// <summary>Texto tenue, con margen a la izquierda y a la derecha si se da.</summary>
        public static TextBlock Suave(TextBlock texto, double izquierda = 0, double derecha = 0, double arriba = 0)
        {
            // This replaces the whole margin: top from arriba, bottom always 0. Any earlier margin
            // is lost. Example: Suave(x, 0, 8) leaves 8 on the right and nothing else.
            texto.SetResourceReference(FrameworkElement.StyleProperty, "Suave");
            texto.Margin = new Thickness(izquierda, arriba, derecha, 0);
            return texto;
        }

        /// <summary>Rótulo tenue y valor enlazado, en una línea.</summary>
        public static StackPanel Par(string clave, string ruta)
            => Pila(Orientation.Horizontal, Suave(new TextBlock { Text = clave, Width = 140 }), Enlazado(ruta));

        /// <summary>Panel blanco con esquinas redondeadas.</summary>
        public static Border Tarjeta(UIElement contenido)
        {
            // The background is the Panel brush by dynamic reference, with 14 inner padding and 6
            // above and below.
            var tarjeta = new Border { Child = contenido, Padding = new Thickness(14), Margin = new Thickness(0, 6, 0, 6), CornerRadius = new CornerRadius(8) };
            tarjeta.SetResourceReference(Border.BackgroundProperty, "Panel");
            return tarjeta;
        }

        /// <summary>Título arriba y el resto (las pestañas) ocupando lo que queda.</summary>
        public static DockPanel ConTitulo(UIElement titulo, UIElement resto)
        {
            // In a DockPanel the last child fills, so resto gets all the space below titulo.
            DockPanel.SetDock(titulo, Dock.Top);
            return new DockPanel { Children = { titulo, resto } };
        }

        /// <summary>Lista enlazada a <paramref name="ruta"/> con la plantilla dada.</summary>
        public static ItemsControl Lista(string ruta, DataTemplate plantilla)
        {
            // ItemsSource is bound by path, so the same helper works for top-level lists like
            // "Avisos" and nested ones like "Disco.Salud".
            var lista = new ItemsControl { ItemTemplate = plantilla };
            lista.SetBinding(ItemsControl.ItemsSourceProperty, ruta);
            return lista;
        }

        /// <summary>Texto de la fila con formato, ancho fijo o estilo.</summary>
        public static FrameworkElementFactory Pieza(string ruta, string? formato = null, double ancho = double.NaN, bool negrita = false, string? estilo = null)
        {
            // Starts from PiezaTexto's text. With a format, the Text binding is replaced by one
            // carrying StringFormat; an ancho of NaN means no width is set. Example: Pieza("Min",
            // "mín. {0}", 120) shows "mín. 45" in a 120-wide column.
            var texto = PiezaTexto(ruta, negrita);
            if (formato is not null) texto.SetBinding(TextBlock.TextProperty, new Binding(ruta) { StringFormat = formato });
            if (!double.IsNaN(ancho)) texto.SetValue(FrameworkElement.WidthProperty, ancho);
            if (estilo is not null) texto.SetResourceReference(FrameworkElement.StyleProperty, estilo);
            return texto;
        }

        /// <summary>Texto fijo de la fila que se ve solo cuando la propiedad bool es verdadera.</summary>
        public static FrameworkElementFactory Fijo(string texto, string visible)
        {
            var fijo = new FrameworkElementFactory(typeof(TextBlock));
            fijo.SetValue(TextBlock.TextProperty, texto);
            fijo.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
            fijo.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 0));
            fijo.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            // The source is a bool, so Visibility goes through the SiVisible converter, unlike the
            // sensor rows, which bind a Visibility directly.
            fijo.SetBinding(UIElement.VisibilityProperty, new Binding(visible) { Converter = SiVisible });
            return fijo;
        }

        /// <summary>Fila de un Dato: clave y valor.</summary>
        public static DataTemplate Datos()
            => Plantilla(PiezaPila(Orientation.Horizontal, Pieza("Clave", ancho: 260, estilo: "Suave"), PiezaTexto("Valor")));

        /// <summary>Bloque de una Seccion: su título y sus datos.</summary>
        public static DataTemplate Secciones()
        {
            // A section template: a 15-point bold title over a nested list of key/value rows taken
            // from that section's Datos.
            var datos = new FrameworkElementFactory(typeof(ItemsControl));
            datos.SetBinding(ItemsControl.ItemsSourceProperty, new Binding("Datos"));
            datos.SetValue(ItemsControl.ItemTemplateProperty, Datos());
            var titulo = PiezaTexto("Titulo", true);
            titulo.SetValue(TextBlock.FontSizeProperty, 15.0);
            var seccion = PiezaPila(Orientation.Vertical, titulo, datos);
            seccion.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 8, 0, 6));
            return Plantilla(seccion);
        }

        /// <summary>Azulejo de un Tile: título, cifra con su unidad, subtexto (si se pide) y barra
        /// del 0 al 100 en el color del Tile.</summary>
        public static DataTemplate Azulejo(bool conSub)
        {
            // The tile number is bold at 28 points, and the unit sits bottom-aligned beside it,
            // lifted by 5 to line up with the number's baseline area.
            var valor = PiezaTexto("Valor", true);
            valor.SetValue(TextBlock.FontSizeProperty, 28.0);
            var unidad = PiezaTexto("Unidad");
            unidad.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Bottom);
            unidad.SetValue(FrameworkElement.MarginProperty, new Thickness(4, 0, 0, 5));
            var barra = new FrameworkElementFactory(typeof(ProgressBar));
            barra.SetValue(System.Windows.Controls.Primitives.RangeBase.MaximumProperty, 100.0);
            barra.SetValue(FrameworkElement.HeightProperty, 4.0);
            barra.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 6, 0, 0));
            // OneWay because the bar's Value would otherwise bind two-way. The bar's color comes
            // from each tile's Color.
            barra.SetBinding(System.Windows.Controls.Primitives.RangeBase.ValueProperty, new Binding("Progreso") { Mode = BindingMode.OneWay });
            barra.SetBinding(Control.ForegroundProperty, new Binding("Color"));
            var pila = PiezaPila(Orientation.Vertical, Pieza("Titulo", estilo: "Suave"), PiezaPila(Orientation.Horizontal, valor, unidad));
            // The sub line is appended before the bar, so it sits between the number row and the
            // bar.
            if (conSub) pila.AppendChild(Pieza("Sub", estilo: "Suave"));
            pila.AppendChild(barra);
            var tarjeta = new FrameworkElementFactory(typeof(Border));
            tarjeta.SetResourceReference(Border.BackgroundProperty, "Panel");
            // The same 210 width and margins as AzulejoDisco, so the disk tile lines up with these
            // in the wrapping rows.
            tarjeta.SetValue(FrameworkElement.WidthProperty, 210.0);
            tarjeta.SetValue(Border.PaddingProperty, new Thickness(12));
            tarjeta.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
            tarjeta.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 10, 10));
            tarjeta.AppendChild(pila);
            return Plantilla(tarjeta);
        }
    }
}
