/*
 * Runs the network and games part of the main window. It measures and switches DNS, starts or
 * releases GPU fan boost, queries a game's service status, and compares latency to the local
 * router with latency to a game server. Slow work is awaited off the UI thread, and each handler
 * disables its button until it finishes. _juegosInstalados, filled by DetectarInstalados, and
 * _juegosActivos, filled by the periodic SondearJuegos, both feed ActualizarListaRed and
 * ActualizarJuegosOptimizacion. Results that arrive after an await are mostly written only if the
 * same game is still selected.
 */
using KitRendimiento.Servicios;
using Microsoft.Win32;
using System.Net.NetworkInformation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace KitRendimiento;

public partial class MainWindow : Window
{
    /// <summary>
    /// Measures DNS servers and lists every measurement. It applies the elected server through
    /// HistorialAjustes only when one was elected and the process is elevated. The early returns
    /// still pass through finally, so _midiendoDns is lowered and MostrarDns runs on every path.
    /// </summary>
    private async void ElegirDns_Click(object sender, RoutedEventArgs e)
    {
        _midiendoDns = true;
        // Both buttons are disabled here, but finally re-enables only BotonDnsVolver before
        // calling MostrarDns.
        BotonDnsRapido.IsEnabled = BotonDnsVolver.IsEnabled = false;
        try
        {
            EstadoDns.Text = "Midiendo los DNS desde tu red…";
            var resultado = await DnsRapido.Medir();
            ListaDns.ItemsSource = resultado.Mediciones.Select(m => new Dato(m.Nombre, m.Texto)).ToList();
            if (resultado.Elegido is null)
            {
                EstadoDns.Text = resultado.Motivo;
                // With no elected server, DnsRapido.Mantener is called and no setting is applied.
                DnsRapido.Mantener();
                return;
            }
            if (!App.EsAdmin)
            {
                EstadoDns.Text = resultado.Motivo + " Abre NexCore como administrador para cambiarlo.";
                return;
            }
            EstadoDns.Text = resultado.Motivo + " Cambiando…";
            // Aplicar receives a one-element list, so Cambios[0] is the outcome of that single DNS
            // change. The success text appears only for Estado "Aplicado"; otherwise the change's
            // Error is shown, or the measurement reason when Error is null.
            var cambio = (await Task.Run(() => HistorialAjustes.Aplicar(
                "DNS más rápido", [AjusteDns()]))).Cambios[0];
            EstadoDns.Text = cambio.Estado == "Aplicado"
                ? $"Listo: ahora usas {resultado.Elegido.Nombre}. {resultado.Motivo}"
                : cambio.Error ?? resultado.Motivo;
        }
        catch (Exception x)
        {
            EstadoDns.Text = "No se pudo medir el DNS: " + x.Message;
        }
        finally
        {
            _midiendoDns = false;
            BotonDnsVolver.IsEnabled = true;
            MostrarDns();
        }
    }

    /// <summary>
    /// First throws if the catalog has no "dnsrapido" entry, and both DNS handlers catch that into
    /// their status text.
    /// </summary>
    private static Ajuste AjusteDns() => Optimizacion.Catalogo().First(a => a.Id == "dnsrapido");

    /// <summary>
    /// Reverts the DNS setting through Optimizacion.Deshacer. It refuses early without admin rights
    /// and clears the measurement list only after a successful revert.
    /// </summary>
    private async void VolverDns_Click(object sender, RoutedEventArgs e)
    {
        if (!App.EsAdmin)
        {
            EstadoDns.Text = "Abre NexCore como administrador para volver al DNS de antes.";
            return;
        }
        BotonDnsVolver.IsEnabled = false;
        try
        {
            await Task.Run(() => Optimizacion.Deshacer(AjusteDns()));
            EstadoDns.Text = "Volviste al DNS de antes.";
            ListaDns.ItemsSource = null;
        }
        catch (Exception x) { EstadoDns.Text = "No se pudo volver: " + x.Message; }
        finally { BotonDnsVolver.IsEnabled = true; MostrarDns(); }
    }

    private async void ReforzarVentilador_Click(object sender, RoutedEventArgs e)
    {
        // Taking the ControlVentilador from the button's DataContext lets one handler serve every
        // row of the fan list. Any other sender is ignored.
        if (sender is not Button { DataContext: ControlVentilador canal } boton) return;
        boton.IsEnabled = false;
        try
        {
            await Task.Run(() => _sensores.Reforzar(canal.Id));
            AccionVentiladores.Text = "Refuerzo por 30 segundos. Puedes volver al modo automático ahora.";
        }
        catch (Exception x)
        {
            AccionVentiladores.Text = "No se pudo activar el refuerzo. " + x.Message;
        }
        finally { boton.IsEnabled = true; }
    }

    private async void RestaurarVentilador_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await Task.Run(_sensores.RestaurarAutomatico);
            AccionVentiladores.Text = "Modo automático restablecido.";
        }
        catch (Exception x)
        {
            AccionVentiladores.Text = "No se pudo devolver el control al firmware. " + x.Message;
        }
    }

    /// <summary>
    /// Replaces ItemsSource only when the sequence differs under the element type's equality.
    /// Periodic refreshes with unchanged channels therefore keep the existing rows and their
    /// buttons. With zero channels, the text depends on whether the process is elevated.
    /// </summary>
    private void ActualizarControlesVentiladores()
    {
        var controles = _sensores.Controles;
        if (ListaControlesVentilador.ItemsSource is not IEnumerable<ControlVentilador> previos ||
            !previos.SequenceEqual(controles))
            ListaControlesVentilador.ItemsSource = controles;
        EstadoControlVentiladores.Text = controles.Count > 0
            ? "La GPU informa que admite refuerzo temporal. Su control es independiente de los ventiladores del notebook."
            : App.EsAdmin ? "Solo lectura. No se detectó un control compatible."
                          : "Solo lectura en modo estándar.";
        // The restore button shows only while at least one channel reports EnRefuerzo.
        RestaurarVentilador.Visibility = controles.Any(c => c.EnRefuerzo)
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void CambiarJuego_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A change made while the dropdown is open or focused is counted as the user's own choice.
        // After that, ActualizarListaRed stops jumping to the first open game.
        if (SeleccionarJuego.IsDropDownOpen || SeleccionarJuego.IsKeyboardFocusWithin)
            _eligioJuegoRed = true;
        // These null guards cover the handler running before the named controls are assigned.
        if (DestinoServidorJuego is null) return;
        if (SeleccionarJuego.SelectedItem is not Juego juego) return;

        DestinoServidorJuego.Text = Config.Actual.DestinosJuego.GetValueOrDefault(juego.Id) ?? "";
        if (PanelRegionJuego is null) return;
        // Only "lol" and "valorant" have region lists; any other id hides the region panel.
        var regiones = juego.Id switch
        {
            "lol" => Juegos.RegionesLol,
            "valorant" => Juegos.RegionesValorant,
            _ => null
        };
        PanelRegionJuego.Visibility = regiones is null ? Visibility.Collapsed : Visibility.Visible;
        // The reference check keeps the current region choice when the list instance is unchanged.
        // A new list selects its first region, or -1 when there is none.
        if (!ReferenceEquals(SeleccionarRegionJuego.ItemsSource, regiones))
        {
            SeleccionarRegionJuego.ItemsSource = regiones;
            SeleccionarRegionJuego.SelectedIndex = regiones is null ? -1 : 0;
        }
        EstadoServicioJuego.Text = "";
        EstadoRutaJuego.Text = "";
    }

    private async void AbrirEstadoRegion_Click(object sender, RoutedEventArgs e)
    {
        if (SeleccionarJuego.SelectedItem is not Juego juego || sender is not Button boton) return;
        var region = SeleccionarRegionJuego.SelectedItem as RegionJuego;
        boton.IsEnabled = false;
        EstadoServicioJuego.Text = $"Consultando {juego.Nombre}…";
        try
        {
            var resultado = await EstadoJuegos.Consultar(juego, region);
            // The answer is dropped if the game or the region changed during the query. The error
            // path below checks only the game.
            if ((SeleccionarJuego.SelectedItem as Juego)?.Id == juego.Id &&
                Equals(SeleccionarRegionJuego.SelectedItem, region))
                EstadoServicioJuego.Text = resultado;
        }
        catch (Exception x)
        {
            if ((SeleccionarJuego.SelectedItem as Juego)?.Id == juego.Id)
                EstadoServicioJuego.Text = $"No se pudo consultar {juego.Nombre}. {x.Message}";
        }
        finally { boton.IsEnabled = true; }
    }

    /// <summary>
    /// Takes 10 samples to the gateway and 10 to a destination picked in one of three ways. It then
    /// blames the local link, the route, or nothing.
    /// </summary>
    private async void CompararRutaJuego_Click(object sender, RoutedEventArgs e)
    {
        if (SeleccionarJuego.SelectedItem is not Juego juego || sender is not Button boton) return;
        var puerta = Red.PuertaDeEnlace();
        if (puerta is null)
        {
            EstadoRutaJuego.Text = "Windows no informa un router conectado.";
            return;
        }
        boton.IsEnabled = false;
        try
        {
            var host = Config.Actual.DestinosJuego.GetValueOrDefault(juego.Id);
            EstadoRutaJuego.Text = "Midiendo…";
            (double? promedio, double variacion, double perdida) router = await ServidoresJuego.Muestras(puerta, 10);
            var lineas = new List<string> { DescribirPing($"Tu router ({puerta})", router) };
            (double? promedio, double variacion, double perdida) destino;

            if (ServidoresJuego.EsValve(juego))
            {
                // Uses the first of up to five returned servers. An empty list throws so that the
                // catch shows the failure.
                var mejores = await ServidoresJuego.MejoresValve(5);
                if (mejores.Count == 0)
                    throw new InvalidOperationException("Los servidores de Valve no respondieron.");
                lineas.Add("Servidores de Valve más cercanos: " +
                    string.Join(" · ", mejores.Select(m => $"{m.Nombre} {m.Ms} ms")));
                destino = await ServidoresJuego.Muestras(mejores[0].Ip, 10);
                lineas.Add(DescribirPing($"Estabilidad hacia {mejores[0].Nombre}", destino));
            }
            else if (!string.IsNullOrWhiteSpace(host))
            {
                destino = await ServidoresJuego.Muestras(host, 10);
                lineas.Add(DescribirPing($"{juego.Nombre} ({host})", destino));
            }
            else
            {
                // Fallback when no host was saved for this game: the router is compared with a
                // fixed public address.
                destino = await ServidoresJuego.Muestras("1.1.1.1", 10);
                lineas.Add(DescribirPing("Internet (Cloudflare)", destino));
                lineas.Add($"{juego.Nombre} no publica servidores que respondan al ping: se compara tu router con internet.");
            }
            // The router is judged first, with loss above 2 or variation above 8. Example: router
            // loss 0 and variation 3, destination loss 5 gives the provider/route message.
            // Destination variation 12 with loss 0 counts as stable, because its limit is 15.
            lineas.Add(router.perdida > 2 || router.variacion > 8
                ? "Diagnóstico: la falla está en tu conexión local (WiFi o cable). Acércate al router, usa 5 GHz o conéctate por cable."
                : destino.perdida > 2 || destino.variacion > 15
                    ? "Diagnóstico: tu red local está bien; la inestabilidad está en el proveedor de internet o en la ruta al servidor."
                    : "Diagnóstico: conexión estable para jugar.");
            if ((SeleccionarJuego.SelectedItem as Juego)?.Id == juego.Id)
                EstadoRutaJuego.Text = string.Join(Environment.NewLine, lineas);
        }
        catch (Exception x)
        {
            if ((SeleccionarJuego.SelectedItem as Juego)?.Id == juego.Id)
                EstadoRutaJuego.Text = "No se pudo medir. " + x.Message;
        }
        finally { boton.IsEnabled = true; }
    }

    /// <summary>
    /// ActualizarJuegos.IsEnabled doubles as a reentrancy guard, so a call made while a scan runs
    /// returns at once. The inventory and the installed games are read together on a worker thread.
    /// Each game gets ArchivoIcono from PreferenciaGpu.Ejecutable.
    /// </summary>
    private async Task DetectarInstalados()
    {
        if (!ActualizarJuegos.IsEnabled) return;
        ActualizarJuegos.IsEnabled = false;
        EstadoInventarioJuegos.Text = "Buscando en las bibliotecas locales…";
        try
        {
            var (inventario, juegos) = await Task.Run(() =>
            {
                var inventario = Aplicaciones.Leer();
                return (inventario, Juegos.Instalados(inventario).Select(j => j with
                { ArchivoIcono = PreferenciaGpu.Ejecutable(j) }).ToArray());
            });
            _juegosInstalados = juegos;
            // Drops any earlier "Programas instalados" section before appending the new one, so
            // repeated scans never duplicate it. Each detail joins only non-blank version and
            // publisher; version "1.2" with a blank publisher gives "1.2".
            _vm.Secciones = _vm.Secciones.Where(s => s.Titulo != "Programas instalados").Append(new()
            {
                Titulo = "Programas instalados",
                Datos = inventario.Select(p => new Dato(p.Nombre,
                    string.Join(" · ", new[] { p.Version, p.Editor }
                        .Where(x => !string.IsNullOrWhiteSpace(x))))).ToList()
            }).ToList();
            ActualizarListaRed();
            ActualizarJuegosOptimizacion();
            EstadoInventarioJuegos.Text = juegos.Length == 0
                ? "No se encontraron juegos en los registros o bibliotecas disponibles."
                : $"{juegos.Length} juegos instalados encontrados en este equipo.";
        }
        catch (Exception x) { EstadoInventarioJuegos.Text = "No se pudo leer la lista de instalados. " + x.Message; }
        finally { ActualizarJuegos.IsEnabled = true; }
    }

    /// <summary>
    /// Thin async void adapter so the button can await the Task-returning scan.
    /// </summary>
    private async void DetectarInstalados_Click(object sender, RoutedEventArgs e)
        => await DetectarInstalados();

    private void ActualizarJuegosOptimizacion()
    {
        // Installed entries come before active ones, so DistinctBy keeps the installed record for
        // a shared Id. If the shown items match on all six fields in the same order, the list is
        // left as is and only the advice is refreshed.
        var catalogo = _juegosInstalados.Concat(_juegosActivos)
            .DistinctBy(j => j.Id).OrderBy(j => j.Nombre, StringComparer.CurrentCultureIgnoreCase).ToArray();
        if (ListaJuegosOptimizacion.Items.Count == catalogo.Length && ListaJuegosOptimizacion.Items.Cast<Juego>()
            .Select(j => (j.Id, j.Nombre, j.Origen, j.Carpeta, j.Ejecutable, j.ArchivoIcono))
            .SequenceEqual(catalogo.Select(j => (j.Id, j.Nombre, j.Origen, j.Carpeta, j.Ejecutable, j.ArchivoIcono))))
        { MostrarConsejoJuego(); return; }
        var previo = ListaJuegosOptimizacion.SelectedItem as Juego;
        ListaJuegosOptimizacion.ItemsSource = catalogo;
        // Restores the previous selection by Id, otherwise selects the first game, or null when
        // the catalog is empty.
        ListaJuegosOptimizacion.SelectedItem = catalogo.FirstOrDefault(j => j.Id == previo?.Id) ?? catalogo.FirstOrDefault();
        MostrarConsejoJuego();
    }

    private void AbrirGraficosWindows_Click(object sender, RoutedEventArgs e)
        => AbrirSistema("ms-settings:display-advancedgraphics");

    private void GuardarServidorJuego_Click(object sender, RoutedEventArgs e)
    {
        if (SeleccionarJuego.SelectedItem is not Juego juego) return;
        var destino = DestinoServidorJuego.Text.Trim();
        // Empty text means "remove". Text that CheckHostName rejects as neither IP nor DNS name,
        // such as one containing a slash, is refused.
        if (destino.Length > 0 && Uri.CheckHostName(destino) == UriHostNameType.Unknown)
        {
            EstadoServidorJuego.Text = "Escribe una IP o un dominio, sin ruta ni puerto.";
            DestinoServidorJuego.Focus();
            return;
        }

        var destinos = Config.Actual.DestinosJuego;
        var previo = destinos.GetValueOrDefault(juego.Id);
        if (destino.Length > 0) destinos[juego.Id] = destino;
        else destinos.Remove(juego.Id);
        // The dictionary is changed before saving. On failure the earlier value is put back, or
        // the key removed, so memory matches what was saved.
        try { Config.Actual.Guardar(); }
        catch (Exception x)
        {
            if (previo is null) destinos.Remove(juego.Id); else destinos[juego.Id] = previo;
            EstadoServidorJuego.Text = "No se pudo guardar. " + x.Message;
            return;
        }
        EstadoServidorJuego.Text = destino.Length == 0
            ? "Destino quitado."
            : "Destino guardado. La medición empieza cuando se detecta el juego.";
        ActualizarMedicionesJuego();
    }

    private async Task SondearJuegos()
    {
        // Throttles polling to once per 5 seconds. The next time is set before any await, so
        // overlapping calls inside that window return immediately.
        if (DateTime.UtcNow < _proximoSondeoJuegos) return;
        _proximoSondeoJuegos = DateTime.UtcNow.AddSeconds(5);
        // Ids are sorted before joining, so detection order does not matter. For example,
        // "cs2,lol" before and "lol" after counts as a change and triggers ModoJuegoAutomatico
        // instead of VigilarSesionJuego.
        var previos = string.Join(",", _juegosActivos.Select(j => j.Id).Order());
        var instalados = _juegosInstalados;
        _juegosActivos = await Task.Run(() => Juegos.Activos(instalados));
        await ModoAutomaticoPerfil();
        if (previos != string.Join(",", _juegosActivos.Select(j => j.Id).Order()))
            await ModoJuegoAutomatico();
        else await VigilarSesionJuego();
        ActualizarMedicionesJuego();
        ActualizarJuegosOptimizacion();
        ActualizarListaRed();
    }

    private void ActualizarListaRed()
    {
        // Lo abierto primero, después lo instalado y al final el catálogo (sin repetir).
        var activos = _juegosActivos.Select(j => j with { Situacion = "abierto ahora" });
        var instalados = _juegosInstalados.Select(j => j with
        { Situacion = string.IsNullOrEmpty(j.Origen) ? "instalado" : "instalado en " + j.Origen });
        var catalogo = Juegos.Catalogo.Select(j => j with { Situacion = "sin instalar" });
        // DistinctBy keeps the first occurrence by name, ignoring case. So a game that is open
        // keeps "abierto ahora" over its installed and catalog copies.
        var lista = activos.Concat(instalados.OrderBy(j => j.Nombre, StringComparer.CurrentCultureIgnoreCase))
            .Concat(catalogo.OrderBy(j => j.Nombre, StringComparer.CurrentCultureIgnoreCase))
            .DistinctBy(j => j.Nombre, StringComparer.OrdinalIgnoreCase).ToArray();

        // When the label-and-icon signature is unchanged, rebinding is skipped, which leaves the
        // current selection untouched.
        var firma = string.Join("|", lista.Select(j => j.Etiqueta + ":" + j.ArchivoIcono));
        if (firma == _firmaListaRed) return;
        _firmaListaRed = firma;
        var previo = (SeleccionarJuego.SelectedItem as Juego)?.Id;
        SeleccionarJuego.ItemsSource = lista;
        // Until the user picks a game, an open game wins: open games come first, so FirstOrDefault
        // is one of them. Otherwise the previous Id is restored, falling back to the first entry.
        SeleccionarJuego.SelectedItem = (!_eligioJuegoRed && _juegosActivos.Length != 0
            ? lista.FirstOrDefault()
            : null) ?? lista.FirstOrDefault(j => j.Id == previo) ?? lista.FirstOrDefault();
    }
}
