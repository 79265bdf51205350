/*
 * This code runs the main window's navigation, its periodic sensor and network readings, several
 * button handlers, and an automated screenshot run. Picking an item in Nav calls Mostrar, which
 * shows one view panel, hides the others and loads that view's data. AbrirVista turns a
 * sub-section name into a Nav tag plus an inner tab index. Tick and TickRed each skip a call while
 * their previous run is still pending, using the _leyendo and _leyendoRed flags. Capturar selects
 * every Nav item and tab in turn, saves each view as a PNG through CapturarVista, writes the
 * report and closes the window.
 */
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace KitRendimiento;

public partial class MainWindow : Window
{
    /// <summary>
    /// Both photo buttons are disabled while the save runs, so a second save cannot start. The
    /// finally block turns them back on even when the save throws.
    /// </summary>
    private async void ElegirFoto_Click(object sender, RoutedEventArgs e)
    {
        // Sirve para que el propio usuario escoja la fotografía de su máquina.
        var dialogo = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Elegir foto de este equipo",
            Filter = "Imágenes PNG y JPEG|*.png;*.jpg;*.jpeg"
        };
        // ShowDialog returns a nullable bool. Cancelling or closing the dialog gives something
        // other than true, which leaves everything unchanged.
        if (dialogo.ShowDialog(this) != true) return;

        ElegirFoto.IsEnabled = ElegirFotoAjustes.IsEnabled = false;
        try
        {
            // Guardar la foto tarda un poco; se hace fuera del hilo de la interfaz.
            var modelo = Servicios.EquipoInfo.Modelo;
            // The model and file name are copied into locals before Task.Run, so the background
            // lambda only uses plain values and not the dialog.
            var ruta = dialogo.FileName;
            var imagen = await Task.Run(() => Servicios.FotoEquipo.Guardar(modelo, ruta));
            // The counter goes up only after Guardar has returned, just before the new image is
            // passed to the view model.
            _solicitudFoto++;
            _vm.MostrarFoto(imagen, "Foto del equipo elegida por ti");
            Copiado.Text = EstadoAjustesFoto.Text = "Foto del equipo guardada.";
        }
        catch (Exception ex)
        {
            // The same failure text, with the exception message, goes to both status labels.
            Copiado.Text = EstadoAjustesFoto.Text = "No se pudo guardar la foto. " + ex.Message;
        }
        finally { ElegirFoto.IsEnabled = ElegirFotoAjustes.IsEnabled = true; }
    }

    // Se lee fuera del hilo de la interfaz; cada aviso lleva una acción lista para que cualquiera lo resuelva.
    private async Task Tick()
    {
        // A tick that arrives while the previous one is still awaiting returns at once; calls are
        // not queued. The flag is cleared in finally, so an exception cannot leave it set.
        if (_leyendo) return;
        _leyendo = true;
        try
        {
            // When the sensors are not ready, an empty list is used, so the view model, the fan
            // controls and the thermal alerts still run with no readings.
            var lecturas = _sensoresListos ? await Task.Run(_sensores.Leer) : new List<Servicios.Lectura>();
            _vm.Aplicar(lecturas, _pawnIO);
            ActualizarControlesVentiladores();
            if (DateTime.Now >= _proximosAvisos)
            {
                // The next deadline is set before awaiting Diagnosticar. If the diagnosis throws,
                // it is not retried until 30 seconds later. Between runs, the stored
                // _avisosDiagnostico list is reused.
                _proximosAvisos = DateTime.Now.AddSeconds(30);
                _avisosDiagnostico = await Diagnosticar(lecturas);
            }

            // Error sorts as 0, Atención as 1 and any other level as 2. OrderBy is stable, so
            // within one level the order is kept: thermal alerts, then diagnosis, then games.
            var avisos = Servicios.Estado.Termicas(lecturas).Concat(_avisosDiagnostico).Concat(AvisosJuegos())
                .OrderBy(a => a.Nivel == "Error" ? 0 : a.Nivel == "Atención" ? 1 : 2)
                .ToList();
            // "Bien" entries are dropped only when a problem exists. For example, [Atención, Bien,
            // Bien] becomes [Atención], while a list with only Bien entries stays as it is.
            if (avisos.Any(a => a.Nivel is "Error" or "Atención"))
                avisos.RemoveAll(a => a.Nivel == "Bien");
            _vm.PonerAvisos(avisos);

            // Sale solo al aparecer un problema nuevo; el resto del tiempo queda recogido para no estorbar.
            var criticos = _vm.AvisosPendientes.Where(a => a.Nivel == "Error").Select(a => a.Clave).ToHashSet();
            // Example: last tick had {A}, now {A, B}: B is new, so the panel expands. Now only
            // {A}: no change. This code only expands the panel; it never collapses it.
            if (criticos.Except(_criticos).Any()) PanelAvisos.IsExpanded = true;
            // The set is replaced as a whole, so a key that disappears and comes back later counts
            // as new again.
            _criticos = criticos;
        }
        catch (Exception ex)
        {
            // A read failure is shown in the window title instead of being thrown. The next tick
            // tries again.
            _vm.Titulo = Servicios.EquipoInfo.Modelo + " · error al leer sensores: " + ex.Message;
        }
        finally
        {
            _leyendo = false;
        }
    }

    private void Nav_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A selection that is not a ListBoxItem gives a null tag. Mostrar then matches no view and
        // hides every panel it handles.
        var item = Nav.SelectedItem as ListBoxItem;
        Mostrar(item?.Tag as string);
    }

    private void AbrirVista_Click(object sender, RoutedEventArgs e)
    {
        // Clicks from anything other than a Button with a string Tag are ignored.
        if (sender is not Button boton || boton.Tag is not string vista) return;
        AbrirVista(vista);
    }

    // Algunas acciones pertenecen a una sección hermana, pero se ofrece llegar
    // a ellas con un nombre concreto para que una alerta no exija navegar la app.
    private void AbrirVista(string vista)
    {
        // destino keeps the exact name requested, and vista is reduced to the parent Nav tag used
        // for the lookup.
        var destino = vista;
        vista = vista switch
        {
            "disco-velocidad" or "limpieza" => "disco",
            "red-dispositivos" or "red-juegos" or "red-cortes" => "red",
            "optimizar-inicio" or "optimizar-juegos" => "optimizar",
            _ => vista
        };
        // A name that maps to no Nav item ends the call with nothing changed.
        var item = Nav.Items.OfType<ListBoxItem>().FirstOrDefault(item => Equals(item.Tag, vista));
        if (item is null)
            return;

        // Changing SelectedItem raises Nav_SelectionChanged, which shows the parent view through
        // Mostrar before the inner tab is chosen.
        Nav.SelectedItem = item;
        if (vista == "disco")
            SeccionesDisco.SelectedIndex = destino switch { "disco-velocidad" => 2, "limpieza" => 1, _ => 0 };
        if (vista == "red")
            SeccionesRed.SelectedIndex = destino switch { "red-dispositivos" => 1, "red-cortes" => 2, "red-juegos" => 3, _ => 0 };
        if (vista == "optimizar")
            SeccionesOptimizacion.SelectedIndex = destino switch { "optimizar-inicio" => 1, "optimizar-juegos" => 2, _ => 0 };
        // The game analysis starts only outside capture mode, where App.Captura is null.
        if (destino == "optimizar-juegos" && App.Captura is null)
            AnalizarEquipoJuego();
        if (destino == "limpieza")
            Limpieza.BringIntoView();
        item.Focus();
    }

    private void Mostrar(string? vista)
    {
        // Nothing is changed while VistaResumen is still null.
        if (VistaResumen is null) return;
        // The disk-space alert is cleared whenever any view other than disco is shown.
        if (vista != "disco") _avisoEspacio = null;
        VistaResumen.Visibility = vista == "resumen" ? Visibility.Visible : Visibility.Collapsed;
        VistaEquipo.Visibility = vista == "equipo" ? Visibility.Visible : Visibility.Collapsed;
        VistaSensores.Visibility = vista == "sensores" ? Visibility.Visible : Visibility.Collapsed;
        VistaDisco.Visibility = vista == "disco" ? Visibility.Visible : Visibility.Collapsed;
        VistaRed.Visibility = vista == "red" ? Visibility.Visible : Visibility.Collapsed;
        if (vista == "red") MostrarDns();
        // The checks are staged. If VistaOptimizar is null, none of the later views are touched.
        // Once VistaAjustes exists, herramientas, descargas and ajustes are updated as well.
        if (VistaOptimizar == null) return;
        VistaOptimizar.Visibility = vista == "optimizar" ? Visibility.Visible : Visibility.Collapsed;
        if (VistaAjustes == null) return;
        VistaHerramientas.Visibility = vista == "herramientas" ? Visibility.Visible : Visibility.Collapsed;
        VistaDescargas.Visibility = vista == "descargas" ? Visibility.Visible : Visibility.Collapsed;
        if (vista == "descargas") CargarDescargas();
        VistaAjustes.Visibility = vista == "ajustes" ? Visibility.Visible : Visibility.Collapsed;
        if (VistaVentiladores != null) VistaVentiladores.Visibility = vista == "ventiladores" ? Visibility.Visible : Visibility.Collapsed;
        if (VistaPerifericos != null) VistaPerifericos.Visibility = vista == "perifericos" ? Visibility.Visible : Visibility.Collapsed;
        // La limpieza se muestra tanto en Disco como en Herramientas.
        if (vista == "disco" || vista == "herramientas")
            MostrarLimpiezaEn(vista == "disco");
        if (vista == "perifericos") CargarAjustesPerifericos();
        // The peripheral load is started and its task is discarded. It is skipped in capture mode
        // because Capturar awaits CargarPerifericos itself.
        if (vista == "perifericos" && App.Captura is null) _ = CargarPerifericos();
        if (vista == "optimizar") CargarOptimizacion();
        if (vista == "ajustes") PerfilEnAjustes.Text = PerfilActual?.Nombre ?? "Elige el perfil que mejor calce con tu uso.";
    }

    /// <summary>
    /// These handlers only forward to the view model. async void lets the click handlers await it.
    /// </summary>
    private async void MedirDisco_Click(object sender, RoutedEventArgs e) => await _vm.Disco.Medir();
    private void DetenerDisco_Click(object sender, RoutedEventArgs e) => _vm.Disco.Detener();
    private async void MedirInternet_Click(object sender, RoutedEventArgs e) => await _vm.Red.MedirInternet();

    private void QuitarDestino_Click(object sender, RoutedEventArgs e)
    {
        // Only a button whose DataContext is a DestinoPing marked PuedeQuitar goes on. Any other
        // click does nothing.
        if (sender is not Button { DataContext: DestinoPing destino } || !destino.PuedeQuitar) return;
        try
        {
            _vm.Red.QuitarDestino(destino);
            EstadoDestino.Text = "Destino quitado.";
            // Focus moves to SeccionesRed after the destination is removed.
            SeccionesRed.Focus();
        }
        catch (Exception ex)
        {
            EstadoDestino.Text = "No se pudo guardar el cambio: " + ex.Message;
        }
    }

    private async void BuscarDispositivos_Click(object sender, RoutedEventArgs e)
    {
        BuscarDispositivos.IsEnabled = false;
        EstadoDispositivos.Text = "Buscando dispositivos…";
        // The old results are cleared before searching, so a failed search leaves an empty list
        // rather than stale devices.
        ListaDispositivos.ItemsSource = null;
        try
        {
            // Buscar runs off the UI thread, and its array becomes the list's source.
            var dispositivos = await Task.Run(Servicios.Dispositivos.Buscar);
            ListaDispositivos.ItemsSource = dispositivos;
            // The "g" format gives the short date and time in the current culture.
            EstadoDispositivos.Text = $"Dispositivos encontrados: {dispositivos.Length} · {DateTime.Now:g}";
        }
        catch (Exception ex) { EstadoDispositivos.Text = "No se pudo completar la búsqueda: " + ex.Message; }
        finally { BuscarDispositivos.IsEnabled = true; }
    }

    private async Task TickRed()
    {
        // This uses the same overlap guard as Tick. Game polling finishes before the network tick
        // starts. Any exception is swallowed and the flag is cleared.
        if (_leyendoRed) return;
        _leyendoRed = true;
        try { await SondearJuegos(); await _vm.Red.Tick(); }
        catch { /* se reintenta en la próxima lectura; no detiene la interfaz */ }
        finally { _leyendoRed = false; }
    }

    private void CopiarInforme_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard.SetText can throw when another process holds the clipboard. Any exception only
        // changes the two status labels.
        try { Clipboard.SetText(_vm.Informe()); Copiado.Text = EstadoInformeHerramientas.Text = "Informe copiado. Pégalo donde lo necesites."; }
        catch { Copiado.Text = EstadoInformeHerramientas.Text = "No se pudo copiar. Inténtalo de nuevo."; }
    }

    // --- Capturas automáticas para revisar la interfaz ---
    private async Task Capturar(string carpeta)
    {
        // CreateDirectory does nothing when the folder already exists.
        Directory.CreateDirectory(carpeta);
        // Lecturas, discos y adaptadores tardan un par de ciclos en tener datos reales.
        await Task.Delay(4000);
        // The Windows analysis runs only when the --diagnostico argument was passed.
        if (Environment.GetCommandLineArgs().Contains("--diagnostico"))
            await AnalizarWindows();
        // Disk and internet measurements run only when App.MedirEnCaptura is set, one after
        // another, before any screenshot.
        if (App.MedirEnCaptura)
        {
            await _vm.Disco.Cargar();
            await _vm.Disco.Medir();
            await _vm.Red.MedirInternet();
        }
        foreach (ListBoxItem item in Nav.Items)
        {
            // Selecting each item runs Mostrar for it, so the view is visible before its
            // screenshots.
            Nav.SelectedItem = item;
            if (Equals(item.Tag, "perifericos"))
            {
                await CargarPerifericos();
                // The battery read is awaited only if one was started, so the peripheral shots
                // show its data.
                if (_lecturaBaterias != null) await _lecturaBaterias;
            }
            if (Equals(item.Tag, "optimizar"))
                await CargarOptimizacion();
            await CapturarVista(carpeta, $"{item.Tag}");
            // También se captura la pantalla de carga al aplicar los ajustes de rendimiento.
            if (Equals(item.Tag, "optimizar"))
            {
                // The loading overlay from Carga stays up only inside the using block and is
                // disposed after the screenshot.
                using (Carga("Aplicando ajustes", "12 cambios. Primero se crea un punto de restauración y un respaldo de cada uno; en equipos lentos tarda un par de minutos."))
                    await CapturarVista(carpeta, "optimizar-carga");
            }
            if (item.Tag is "resumen")
            {
                // With no _ultimaIntervencion, the extra screenshot is skipped. continue also
                // skips the remaining tag checks.
                if (_ultimaIntervencion is null)
                    continue;
                PanelAvisos.IsExpanded = true;
                PanelIntervencionInicio.BringIntoView();
                await CapturarVista(carpeta, "inicio-intervencion");
                continue;
            }
            if (item.Tag is "disco")
            {
                // Tab indexes match AbrirVista: 1 is cleanup and 2 is speed.
                SeccionesDisco.SelectedIndex = 1;
                await CapturarVista(carpeta, "disco-limpieza");
                SeccionesDisco.SelectedIndex = 2;
                await CapturarVista(carpeta, "disco-velocidad");
                continue;
            }
            if (item.Tag is "red")
            {
                SeccionesRed.SelectedIndex = 1;
                await CapturarVista(carpeta, "red-dispositivos");
                SeccionesRed.SelectedIndex = 2;
                await CapturarVista(carpeta, "red-cortes");
                SeccionesRed.SelectedIndex = 3;
                await CapturarVista(carpeta, "red-juegos");
                continue;
            }
            if (item.Tag is "herramientas")
            {
                ElegirHerramienta("limpieza");
                await CapturarVista(carpeta, "herramientas-limpieza");
                ElegirHerramienta("debloat");
                // El informe se genera antes de capturar, para que la foto
                // muestre datos reales y no un panel vacío.
                await CargarDebloat(false);
                await CapturarVista(carpeta, "herramientas-debloat");
                PestanasDebloat.SelectedIndex = 1;
                await CapturarVista(carpeta, "herramientas-debloat-avanzado");
                PestanasDebloat.SelectedIndex = 0;
                ElegirHerramienta("memoria");
                await CapturarVista(carpeta, "herramientas-memoria");
                ElegirHerramienta("diagnostico");
                continue;
            }
            if (item.Tag is "perifericos")
            {
                // Se captura un periférico de cada tipo; si ninguno trae software
                // de marca, se muestra un ejemplo.
                if (ListaPerifericos.ItemsSource is not IEnumerable<Servicios.Periferico> lista) continue;
                foreach (var (tipo, indice, id) in new[] { ("Teclado", 0, "perifericos-teclado"), ("Cámara", 0, "perifericos-camara") })
                {
                    if (lista.FirstOrDefault(x => x.Tipo == tipo) is not { } encontrado) continue;
                    ListaPerifericos.SelectedItem = encontrado;
                    PestanasPeriferico.SelectedIndex = indice;
                    await CapturarVista(carpeta, id);
                }
                // A device with its own software is preferred. Otherwise a made-up sample
                // peripheral is shown so the brand tab is not empty.
                if (lista.FirstOrDefault(x => x.Software != null) is { } conMarca)
                    ListaPerifericos.SelectedItem = conMarca;
                else
                    MostrarPeriferico(new Servicios.Periferico("Mouse Logitech (ejemplo de captura)", "Mouse", "Logitech · USB/HID", "Logitech",
                        "Listo según Windows", "046D:C092", Servicios.AjustesPerifericos.Marca("046D", "")));
                PestanasPeriferico.SelectedIndex = 1;
                await CapturarVista(carpeta, "perifericos-marca");
                PestanasPeriferico.SelectedIndex = 0;
                // Una captura por cada entrada y salida de audio.
                foreach (var (tipoAudio, id) in new[] { ("Entrada de audio", "perifericos-microfono"), ("Salida de audio", "perifericos-salida") })
                {
                    if (lista.FirstOrDefault(x => x.Tipo == tipoAudio) is not { } dispositivoAudio) continue;
                    ListaPerifericos.SelectedItem = dispositivoAudio;
                    await CapturarVista(carpeta, id);
                }
                // The wireless screenshot needs an audio output marked Inalambrico. Without one it
                // is skipped.
                if (lista.FirstOrDefault(x => x.Tipo == "Salida de audio" && x.Inalambrico) is not { } auricular)
                    continue;
                ListaPerifericos.SelectedItem = auricular;
                await CapturarVista(carpeta, "perifericos-inalambricos");
                continue;
            }
            if (item.Tag is "optimizar")
            {
                PanelProgramasPerfil.IsExpanded = true;
                await CapturarVista(carpeta, "optimizar-aplicaciones");
                PanelProgramasPerfil.IsExpanded = false;
                SeccionesOptimizacion.SelectedIndex = 1;
                await CapturarVista(carpeta, "optimizar-inicio");
                PanelTareasInicio.IsExpanded = true;
                // This waits for the startup-tasks load when one was started; otherwise it
                // continues at once.
                await (_cargaTareasInicio ?? Task.CompletedTask);
                await CapturarVista(carpeta, "optimizar-tareas");
                PanelTareasInicio.IsExpanded = false;
                SeccionesOptimizacion.SelectedIndex = 2;
                await CapturarVista(carpeta, "optimizar-juegos");
                // The comparison screenshot uses the first game that has at least one saved
                // Fluidez entry. It is skipped when none does.
                if (ListaJuegosOptimizacion.Items.OfType<Servicios.Juego>()
                    .FirstOrDefault(j => Servicios.Config.Actual.Fluidez.TryGetValue(j.Id, out var r) && r.Count > 0) is { } comparado)
                {
                    ListaJuegosOptimizacion.SelectedItem = comparado;
                    ListaJuegosOptimizacion.ScrollIntoView(comparado);
                    PanelComparacionJuego.BringIntoView();
                    await CapturarVista(carpeta, "optimizar-juegos-comparacion");
                }
                SeccionesOptimizacion.SelectedIndex = 3;
                await CapturarVista(carpeta, "optimizar-historial");
            }
        }
        // The report is written after every view has been captured. Close then ends the run.
        File.WriteAllText(Path.Combine(carpeta, "informe.txt"), _vm.Informe());
        Close();
    }

    private async Task CapturarVista(string carpeta, string nombre)
    {
        // The 400 ms wait and UpdateLayout let the newly shown view finish laying out before
        // rendering.
        await Task.Delay(400);
        UpdateLayout();
        var dpi = VisualTreeHelper.GetDpi(this);
        // Logical size is converted to device pixels. Example: 1200 units at 150% scaling gives
        // 1800 pixels, and the int cast drops any fraction.
        var ancho = (int)(Raiz.ActualWidth * dpi.DpiScaleX);
        var alto = (int)(Raiz.ActualHeight * dpi.DpiScaleY);
        var imagen = new RenderTargetBitmap(ancho, alto, dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
        imagen.Render(Raiz);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(imagen));
        // File.Create overwrites an existing file of the same name. The stream is closed once Save
        // returns.
        using var archivo = File.Create(Path.Combine(carpeta, nombre + ".png"));
        encoder.Save(archivo);
    }
}
