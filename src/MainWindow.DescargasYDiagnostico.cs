/*
 * Runs the window's debloat, driver and program download, and Windows diagnostic tabs. Handlers
 * run blocking service calls on worker threads through Task.Run and write progress and results
 * back into status text on the UI thread. Re-entry is blocked with busy flags or by disabling the
 * clicked button. Removing apps and changing settings both ask for confirmation first. Program
 * installs and winget updates share one cancellation source, _cancelarInstalacion, which the
 * cancel button signals. CargarDescargas loads once per window and ends by scanning drivers.
 */
using Microsoft.Web.WebView2.Wpf;
using KitRendimiento.Servicios;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using System.Collections;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Media;
using System.Runtime.InteropServices;
using System.Management;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Text.Json;

namespace KitRendimiento;

public partial class MainWindow : Window
{
    // -------------------------- Debloat --------------------------

    private async void QuitarApps_Click(object sender, RoutedEventArgs e)
    {
        // Awaits hand the UI thread back, so without this flag a second click could start an
        // overlapping removal; finally always clears it.
        if (_debloatOcupado) return;
        // The null-forgiving operator assumes the app list was loaded before this button can be
        // clicked.
        var elegidas = _apps!.Where(a => a.Elegida).ToList();
        if (elegidas.Count == 0) { EstadoDebloat.Text = "Marca al menos una app."; return; }
        if (!ConfirmarDebloat("Apps que se quitarán de tu cuenta", elegidas.Select(a => a.Nombre),
            "Windows puede eliminar datos y preferencias locales de estas apps. Para volver a usarlas, reinstálalas desde Debloat si Windows conserva sus archivos o desde Microsoft Store si siguen disponibles.")) return;

        _debloatOcupado = true;
        try
        {
            EstadoDebloat.Text = "Creando respaldo…";
            // The using declaration disposes the loading handle when the try block ends, whether
            // it finishes or throws.
            using var carga = Carga("Quitando apps", "Creando un punto de restauración…");
            // The restore point is attempted before any removal, and its returned text is appended
            // to the final summary.
            var punto = await Task.Run(() => Optimizacion.PuntoDeRestauracion("NexCore - Quitar apps preinstaladas"));
            var ok = 0;
            var errores = new List<string>();
            // Apps are removed one at a time, and a failure is only recorded, so the rest still
            // run. For example, with 5 chosen and 1 throwing, the summary reads "4 de 5 apps
            // quitadas." followed by that app's error line.
            foreach (var app in elegidas)
            {
                EstadoDebloat.Text = "Quitando " + app.Nombre + "…";
                DetalleDeCarga("Quitando " + app.Nombre + "…");
                try { await Task.Run(() => AppsPreinstaladas.Quitar(app)); ok++; }
                catch (Exception ex) { errores.Add(app.Nombre + ": " + ex.Message); }
            }
            // The list is reloaded after the removals so the UI shows what is still installed.
            await CargarDebloat(true);
            EstadoDebloat.Text = $"{ok} de {elegidas.Count} apps quitadas. {punto}"
                + (errores.Count > 0 ? "\n" + string.Join("\n", errores) : "");
        }
        finally { _debloatOcupado = false; }
    }

    /// <summary>
    /// A false result from Reinstalar sends the user to the app's Store link instead of reporting a
    /// failure.
    /// </summary>
    private async void ReinstalarApp_Click(object sender, RoutedEventArgs e)
    {
        // The row's data item comes from the button's DataContext; any other sender is ignored.
        if (sender is not Button boton || boton.DataContext is not AppQuitada app) return;
        // Disabling only this row's button blocks a double reinstall of the same app, and finally
        // re-enables it even after an exception.
        boton.IsEnabled = false;
        try
        {
            if (await Task.Run(() => AppsPreinstaladas.Reinstalar(app)))
            {
                EstadoDebloat.Text = app.Nombre + " se reinstaló.";
                await CargarDebloat(true);
            }
            else
            {
                EstadoDebloat.Text = "Windows ya no tiene los archivos de " + app.Nombre
                    + ": se abrió su página en Microsoft Store para reinstalarla.";
                AbrirSistema(AppsPreinstaladas.EnlaceTienda(app));
            }
        }
        catch (Exception ex) { EstadoDebloat.Text = "No se pudo reinstalar. " + ex.Message; }
        finally { boton.IsEnabled = true; }
    }

    /// <summary>
    /// Builds a modal confirmation dialog in code. It returns true only when Confirmar sets
    /// DialogResult; Cancel, Esc or closing the window all give false.
    /// </summary>
    private bool ConfirmarDebloat(string encabezado, IEnumerable<string> lista, string vuelta)
    {
        // Only the admin wording can promise a restore point, because the non-admin text tells the
        // user to restart elevated.
        var aviso = App.EsAdmin
            ? "NexCore intentará crear un punto de restauración antes de aplicar los cambios."
            : "Para intentar crear un punto de restauración, abre NexCore como administrador.";
        // MaxHeight is the smaller of 600 and the work area height, so a long list scrolls inside
        // the ScrollViewer instead of pushing the dialog off-screen.
        var dialogo = new Window
        {
            Title = "Debloat", Owner = this, Width = 580, SizeToContent = SizeToContent.Height,
            MaxHeight = Math.Min(600, SystemParameters.WorkArea.Height), WindowStartupLocation = WindowStartupLocation.CenterOwner,
            ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Background = (Brush)FindResource("Panel")
        };
        var raiz = new DockPanel { Margin = new Thickness(18) };
        var titulo = new TextBlock { Text = encabezado, Style = (Style)FindResource("H2"), Margin = new Thickness(0, 0, 0, 10) };
        // The top and bottom docked children are added before the ScrollViewer, so the
        // ScrollViewer, as the last child, fills the space left between them.
        DockPanel.SetDock(titulo, Dock.Top); raiz.Children.Add(titulo);
        var botones = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
        var cancelar = new Button { Content = "Cancelar", IsCancel = true, Style = (Style)FindResource("BotonSecundario") };
        var confirmar = new Button { Content = "Confirmar", Style = (Style)FindResource("Boton"), Margin = new Thickness(8, 0, 0, 0) };
        // Setting DialogResult closes the modal window and makes ShowDialog return true.
        confirmar.Click += (_, _) => { dialogo.DialogResult = true; };
        botones.Children.Add(cancelar); botones.Children.Add(confirmar);
        DockPanel.SetDock(botones, Dock.Bottom); raiz.Children.Add(botones);
        // With the list ["A","B"], the text becomes "• A", "• B", the admin notice and the return
        // note, separated by blank lines.
        var texto = string.Join("\n\n", lista.Select(x => "• " + x).Append(aviso).Append(vuelta));
        raiz.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Margin = new Thickness(0, 0, 0, 12),
            Content = new TextBlock { Text = texto, Style = (Style)FindResource("Suave"), TextWrapping = TextWrapping.Wrap } });
        dialogo.Content = raiz;
        // Focus starts on Cancelar so that pressing Enter by accident does not confirm.
        dialogo.Loaded += (_, _) => cancelar.Focus();
        return dialogo.ShowDialog() == true;
    }

    // -------------------------- Drivers --------------------------

    private async Task CargarDescargas()
    {
        // The flag is set before the first await, so a reentrant call during loading returns
        // early. It is never cleared here, so a failed load is not retried by this method.
        if (_descargasCargadas) return;
        _descargasCargadas = true;
        var winget = await Task.Run(Descargas.HayWinget);
        InfoInstalador.Text = winget
            ? "Se instalan con winget, el instalador oficial de Windows, que comprueba cada archivo. Al instalar aceptas la licencia de cada programa."
            : "Este Windows no tiene winget (pasa en versiones recortadas): los programas se descargan del servidor oficial y se instalan solo si la firma digital es del fabricante. Los que no tienen descarga directa abren su página oficial dentro del programa.";
        // The update-all button is offered only when winget was detected.
        ActualizarProgramasBoton.Visibility = winget ? Visibility.Visible : Visibility.Collapsed;
        _programas = await Task.Run(Descargas.Filas);
        // The grouping description is added to the shared default view; the load-once flag keeps
        // it from being added twice.
        var vista = CollectionViewSource.GetDefaultView(_programas);
        vista.GroupDescriptions.Add(new PropertyGroupDescription("Categoria"));
        ListaProgramas.ItemsSource = vista;
        EstadoProgramas.Text = $"{_programas.Count(p => p.Instalado)} de {_programas.Count} ya están instalados.";
        // The driver scan starts only after the program list has been shown.
        await BuscarDrivers();
    }

    private async void BuscarDrivers_Click(object sender, RoutedEventArgs e) => await BuscarDrivers();

    private async Task BuscarDrivers()
    {
        BuscarDriversBoton.IsEnabled = false;
        EstadoDrivers.Text = "Revisando el hardware…";
        try
        {
            // Hardware detection runs on a worker thread. Entries that carry a Resolver get their
            // download link filled in afterwards.
            var drivers = await Task.Run(Descargas.BuscarDrivers);
            ListaDrivers.ItemsSource = drivers;
            EstadoDrivers.Text = drivers.Count == 0
                ? "No se reconoció hardware con drivers oficiales en el catálogo."
                : "Buscando las últimas versiones…";
            // Resolvers are awaited one after another on the UI thread. A failure only sets that
            // driver's Estado and the loop continues.
            foreach (var driver in drivers.Where(d => d.Resolver != null))
                try { await driver.Resolver!(driver); }
                catch (Exception ex) { driver.Estado = ex.Message; }
            // Refresca el enlace ya resuelto.
            ListaDrivers.ItemsSource = null; ListaDrivers.ItemsSource = drivers;
            // This count includes drivers whose resolver failed.
            EstadoDrivers.Text = $"{drivers.Count} componentes revisados.";
        }
        catch (Exception ex) { EstadoDrivers.Text = "No se pudo revisar el hardware. " + ex.Message; }
        finally { BuscarDriversBoton.IsEnabled = true; }
    }

    private async void DescargarDriver_Click(object sender, RoutedEventArgs e)
    {
        // If the user clicks before the background search resolved this driver, it is resolved on
        // demand. A resolver error is shown on the row and stops here.
        if (sender is not Button boton || boton.DataContext is not DriverEncontrado driver) return;
        // Por si pulsaron antes de que terminara la búsqueda.
        if (driver.Url == null && driver.Resolver != null)
            try { await driver.Resolver(driver); } catch (Exception ex) { driver.Estado = ex.Message; return; }
        // A driver that still has no URL after resolving is left as it is, without a message.
        if (driver.Url == null) return;
        if (MessageBox.Show(this,
            $"Se descargará desde {new Uri(driver.Url).Host} y se abrirá el instalador oficial de {driver.Componente}.\n\n" +
            "Guarda tu trabajo: la pantalla puede parpadear al cambiar el driver de video.",
            "Descargar driver", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
        // Only this row's button is disabled, so other drivers can be downloaded at the same time.
        boton.IsEnabled = false;
        try
        {
            // The Progress is created on the UI thread, so reports from the download and installer
            // steps are marshalled back before Estado changes.
            var avance = new Progress<string>(t => driver.Estado = t);
            // The download passes CancellationToken.None, so it cannot be cancelled. The
            // downloaded file is then handed to InstalarArchivo with the driver's Editor and
            // Argumentos.
            var archivo = await Descargas.Bajar(driver.Url, driver.Referer, avance, CancellationToken.None);
            await Descargas.InstalarArchivo(archivo, driver.Editor, driver.Argumentos, avance);
            driver.Estado = "Instalador terminado. Reinicia si te lo pide.";
        }
        catch (Exception ex) { driver.Estado = "No se completó. " + ex.Message; }
        finally { boton.IsEnabled = true; }
    }

    private async void PaginaDriver_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the row is a driver with a non-null Pagina.
        if (sender is Button { DataContext: DriverEncontrado d
                               } && d.Pagina is { } url)
            await AbrirInterno(d.Componente, url);
    }

    private async Task AbrirInterno(string titulo, string url)
    {
        // Errors from the embedded browser are reported in the drivers status text, including when
        // the page was opened for a program.
        try { await NavegadorInterno.Abrir(this, titulo, url); }
        catch (Exception ex) { EstadoDrivers.Text = "No se pudo abrir la página. " + ex.Message; }
    }

    private void ActualizacionesOpcionales_Click(object sender, RoutedEventArgs e)
        => AbrirSistema("ms-settings:windowsupdate-optionalupdates");

    private void AbrirCarpetaDescargas_Click(object sender, RoutedEventArgs e)
    {
        // CreateDirectory does nothing if the folder exists; calling it makes sure the folder
        // exists before it is opened.
        Directory.CreateDirectory(Descargas.Carpeta);
        AbrirSistema(Descargas.Carpeta);
    }

    private async void InstalarProgramas_Click(object sender, RoutedEventArgs e)
    {
        var elegidos = _programas!.Where(p => p.Elegido).ToList();
        if (elegidos.Count == 0) { EstadoProgramas.Text = "Marca los programas que quieres instalar."; return; }
        if (MessageBox.Show(this,
            $"Se instalarán {elegidos.Count} programas:\n\n{string.Join("\n", elegidos.Select(p => "• " + p.Nombre))}\n\n" +
            "Al instalar aceptas la licencia de cada uno.",
            "Instalar programas", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;

        // Each run gets a new token source, so the cancel button always targets the current run.
        _cancelarInstalacion = new CancellationTokenSource();
        // Both buttons are disabled because install and update share _cancelarInstalacion and must
        // not overlap.
        InstalarProgramasBoton.IsEnabled = ActualizarProgramasBoton.IsEnabled = false;
        CancelarInstalacion.Visibility = Visibility.Visible;
        var ok = 0;
        var paginas = 0;
        try
        {
            foreach (var p in elegidos)
            {
                // Cancellation is checked between programs; a cancel during an install instead
                // surfaces as OperationCanceledException below.
                if (_cancelarInstalacion.IsCancellationRequested) break;
                EstadoProgramas.Text = "Instalando " + p.Nombre + "…";
                // Sin descarga directa no se pide nada: se abre la página oficial.
                if (!Descargas.HayWinget() && p.Programa.Url == null && p.Programa.Pagina != null)
                {
                    // These entries only open a page, so they count toward paginas, not ok.
                    p.Estado = "Sin descarga directa: se abrió su página oficial.";
                    // For example, with 3 chosen, 1 installed and 1 opened as a page, the summary
                    // is "1 de 3 instalados. 1 se abren desde su página oficial."
                    await AbrirInterno(p.Nombre, p.Programa.Pagina);
                    paginas++;
                    continue;
                }
                try
                {
                    p.Estado = await Descargas.Instalar(p.Programa,
                        new Progress<string>(t => p.Estado = t), _cancelarInstalacion.Token);
                    // Programs that installed are unticked, so running the action again skips
                    // them.
                    p.Instalado = true; p.Elegido = false; ok++;
                }
                catch (OperationCanceledException) { p.Estado = "Cancelado."; break; }
                catch (Exception ex) { p.Estado = ex.Message; }
            }
            // A cancelled loop still reaches this summary, counting only what finished.
            EstadoProgramas.Text = $"{ok} de {elegidos.Count} instalados."
                + (paginas > 0 ? $" {paginas} se abren desde su página oficial." : "");
        }
        finally
        {
            InstalarProgramasBoton.IsEnabled = ActualizarProgramasBoton.IsEnabled = true;
            CancelarInstalacion.Visibility = Visibility.Collapsed;
        }
    }

    private async void ActualizarProgramas_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this,
            "¿Actualizar todos los programas que winget reconoce? Algunos pueden cerrarse durante la actualización.",
            "Actualizar programas", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
        // Uses the same shared source as installation, so the single cancel button stops either
        // task.
        _cancelarInstalacion = new CancellationTokenSource();
        InstalarProgramasBoton.IsEnabled = ActualizarProgramasBoton.IsEnabled = false;
        CancelarInstalacion.Visibility = Visibility.Visible;
        EstadoProgramas.Text = "Actualizando programas con winget (puede tardar varios minutos)…";
        // The status is replaced by whatever text ActualizarTodo returns.
        try { EstadoProgramas.Text = await Descargas.ActualizarTodo(_cancelarInstalacion.Token); }
        catch (OperationCanceledException) { EstadoProgramas.Text = "Actualización cancelada."; }
        catch (Exception ex) { EstadoProgramas.Text = "No se pudo actualizar. " + ex.Message; }
        finally
        {
            InstalarProgramasBoton.IsEnabled = ActualizarProgramasBoton.IsEnabled = true;
            CancelarInstalacion.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The null-conditional operator covers a click before any install or update has started.
    /// </summary>
    private void CancelarInstalacion_Click(object sender, RoutedEventArgs e) => _cancelarInstalacion?.Cancel();

    // -------------------------- Diagnóstico de Windows --------------------------

    private async void AnalizarWindows_Click(object sender, RoutedEventArgs e) => await AnalizarWindows();

    private async Task AnalizarWindows()
    {
        // Re-entry guard; it is reset in finally even when the analysis throws.
        if (_diagnosticando) return;
        _diagnosticando = true;
        AnalizarWindowsBoton.IsEnabled = CopiarDiagnostico.IsEnabled = false;
        // Clearing the list hides the previous results while the new analysis runs.
        ListaDiagnostico.ItemsSource = null;
        try
        {
            _diagnostico = await Diagnostico.Analizar(new Progress<string>(t => EstadoDiagnostico.Text = t));
            ListaDiagnostico.ItemsSource = _diagnostico;
            // Levels are compared as exact strings, so any other Nivel value is counted in none of
            // the three totals.
            var graves = _diagnostico.Count(p => p.Nivel == "Error");
            var avisos = _diagnostico.Count(p => p.Nivel == "Atención");
            var info = _diagnostico.Count(p => p.Nivel == "Info");
            // The serious-problem and suggestion counts pick singular or plural wording; the
            // review count does not.
            EstadoDiagnostico.Text = $"Listo: {graves} {(graves == 1 ? "problema grave" : "problemas graves")}, {avisos} para revisar y {info} {(info == 1 ? "sugerencia" : "sugerencias")}. {DateTime.Now:HH:mm}";
        }
        catch (Exception ex) { EstadoDiagnostico.Text = "No se pudo completar el diagnóstico. " + ex.Message; }
        finally
        {
            _diagnosticando = false;
            AnalizarWindowsBoton.IsEnabled = true;
            // If Analizar throws, _diagnostico keeps the previous result, so Copy stays enabled
            // for that earlier non-empty list.
            CopiarDiagnostico.IsEnabled = _diagnostico?.Count > 0;
        }
    }

    private void CopiarDiagnostico_Click(object sender, RoutedEventArgs e)
    {
        // The non-null assertion relies on Copy being enabled only after an analysis returned
        // items.
        try { Clipboard.SetText(Diagnostico.Informe(_diagnostico!)); EstadoDiagnostico.Text = "Resultado copiado."; }
        catch (Exception ex) { EstadoDiagnostico.Text = "No se pudo copiar. " + ex.Message; }
    }

    /// <summary>
    /// Applies or undoes a catalog setting from a diagnostic row. Unknown ids are ignored without a
    /// message.
    /// </summary>
    private async Task CambiarAjusteDiagnostico(string id, bool deshacer)
    {
        var ajuste = Optimizacion.Catalogo().FirstOrDefault(a => a.Id == id);
        if (ajuste == null) return;
        if (ajuste.NecesitaAdmin && !App.EsAdmin) { EstadoDiagnostico.Text = "Este ajuste necesita abrir el programa como administrador."; return; }
        if (MessageBox.Show(this, deshacer ? $"¿Volver «{ajuste.Nombre}» a como estaba?" : $"¿Aplicar «{ajuste.Nombre}»? Se guarda el valor anterior para deshacerlo desde Optimización.", "Diagnóstico de Windows", MessageBoxButton.OKCancel, MessageBoxImage.Information) != MessageBoxResult.OK) return;
        // Undoing always counts as success. Applying sends a one-item batch through
        // HistorialAjustes and reads its single change: an Error becomes an exception, and success
        // means Estado is "Aplicado".
        var ok = await Task.Run(() => { if (deshacer) { Optimizacion.Deshacer(ajuste); return true; } var c = HistorialAjustes.Aplicar("Diagnóstico · " + ajuste.Nombre, [ajuste]).Cambios[0]; if (c.Error != null) throw new InvalidOperationException(c.Error); return c.Estado == "Aplicado"; });
        // Any other apply outcome is reported as the setting already being applied.
        if (!ok) { EstadoDiagnostico.Text = "El ajuste ya estaba aplicado."; return; }
        // A pending restart is recorded only when the setting is applied and its Reinicio value is
        // "reiniciar".
        if (!deshacer && ajuste.Reinicio == "reiniciar") RegistrarReinicio();
        // Any non-null Reinicio text is inserted verbatim after "debes".
        EstadoDiagnostico.Text = (deshacer ? "Se restauró el valor anterior." : "Ajuste aplicado.") + (ajuste.Reinicio == null ? "" : $" Para que surta efecto debes {ajuste.Reinicio}.");
        // Reloads the optimization view so it shows the new value and its undo option.
        CargarOptimizacion();
    }

    /// <summary>
    /// Runs a program hidden with both output streams captured, and throws if it exits with a
    /// nonzero code.
    /// </summary>
    private static async Task Comando(string exe, string args)
    {
        var info = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true
        };
        using var p = Process.Start(info) ?? throw new InvalidOperationException("No se pudo ejecutar " + exe + ".");
        // Both streams are read at the same time before waiting, so a full pipe buffer cannot
        // stall the child process.
        var salida = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        await p.WaitForExitAsync();
        // The message is the first line of trimmed stderr, or of trimmed stdout when stderr is
        // blank; for example, empty stderr and stdout "X\nY" give "X".
        if (p.ExitCode != 0) throw new InvalidOperationException(((await error).Trim() is { Length: > 0 } e ? e : (await salida).Trim()).Split('\n')[0]);
    }

    private void MostrarDns()
    {
        // Does nothing while a DNS measurement is running, leaving that run's display in place.
        if (_midiendoDns) return;
        var adaptador = DnsRapido.Activo();
        // With no active adapter, the fast-DNS button is disabled.
        if (adaptador == null) { DnsActual.Text = "Sin conexión a internet."; BotonDnsRapido.IsEnabled = false; return; }
        // Each server is labeled with its known provider's name, otherwise "router" if it equals
        // the gateway, otherwise "proveedor". Distinct drops repeated label and address pairs.
        var servidores = adaptador.Servidores.Select(s => (DnsRapido.ProveedorDe(s)?.Nombre ?? (s.ToString() == adaptador.Puerta ? "router" : "proveedor")) + " " + s).Distinct();
        DnsActual.Text = $"Usas: {string.Join(" · ", servidores)} ({adaptador.Nombre})";
        var motivo = DnsRapido.Bloqueo(adaptador);
        // Bloqueo returns a reason text or null; only null allows the change.
        BotonDnsRapido.IsEnabled = motivo == null;
        if (motivo != null) EstadoDns.Text = "No se recomienda cambiarlo: " + motivo + ".";
        // The revert button appears only while the backup holds a "dnsrapido" entry.
        BotonDnsVolver.Visibility = Respaldo.Cargar().ContainsKey("dnsrapido") ? Visibility.Visible : Visibility.Collapsed;
    }
}
