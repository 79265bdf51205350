/*
 * Backs the game tab of the main window. It keeps one ping measurement for each running game that
 * has a configured host, and turns those measurements into warnings. It also switches the visible
 * tool panel, analyses the machine, lists findings with action buttons, raises the refresh rate
 * behind a timed confirmation, and applies or restores per-game graphic plans. AnalizarEquipoJuego
 * stores the hardware snapshot in _equipoJuego, and SubirHz, PrepararWindows, MostrarConsejoJuego
 * and MejorasJuego_Click all read it. _cambiandoJuego and _midiendoFluidez stop an apply or
 * restore from starting while another is running.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using Microsoft.Win32;
using KitRendimiento.Servicios;

namespace KitRendimiento;

public partial class MainWindow : Window
{
    /// <summary>
    /// Rebuilds the running-games texts, then reconciles _medicionesJuego with
    /// _vm.Red.DestinosJuegoActivos. Every removal and addition touches both collections together,
    /// so each running game with a configured host ends up with exactly one DestinoPing in each.
    /// </summary>
    private void ActualizarMedicionesJuego()
    {
        JuegosEnEjecucion.Text = _juegosActivos.Length == 0
            ? "No se detectaron juegos compatibles abiertos."
            : "En ejecución: " + string.Join(", ", _juegosActivos.Select(x => x.Nombre));
        // When nothing is running, the recommendation is both hidden and emptied, so no stale game
        // names are left behind.
        RecomendacionJuego.Visibility = _juegosActivos.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        RecomendacionJuego.Text = _juegosActivos.Length == 0 ? ""
            : string.Join(", ", _juegosActivos.Select(x => x.Nombre)) +
              " en ejecución. Revisa Modo de juego, la grabación en segundo plano y el ahorro del adaptador desde el perfil Gamer.";
        var configurados = Config.Actual.DestinosJuego;
        // Keyed by game Id, which requires the Ids in _juegosActivos to be distinct, because
        // ToDictionary rejects repeated keys.
        var conDestino = _juegosActivos.Where(j => configurados.ContainsKey(j.Id))
            .ToDictionary(j => j.Id);

        // Iterates over a copy because entries are removed from the dictionary inside the loop. A
        // measurement is dropped when its game is no longer running or configured, or when the
        // configured host changed. In the host-changed case the next loop creates it again with
        // the new host. configurados[id] is only read once conDestino contains id, so the key is
        // always there.
        foreach (var (id, medicion) in _medicionesJuego.ToArray())
            if (!conDestino.ContainsKey(id) || !string.Equals(medicion.Host, configurados[id], StringComparison.OrdinalIgnoreCase))
            { _vm.Red.DestinosJuegoActivos.Remove(medicion); _medicionesJuego.Remove(id); }

        // Adds a measurement only for games that don't have one yet. Entries removed above for a
        // changed host land here again with the host now configured.
        foreach (var (id, juego) in conDestino)
            if (!_medicionesJuego.ContainsKey(id))
            { var m = new DestinoPing(juego.Nombre, configurados[id], false); _medicionesJuego[id] = m; _vm.Red.DestinosJuegoActivos.Add(m); }
    }

    /// <summary>
    /// A destination warns only after at least 10 samples, and then only if Perdida is 10 or more
    /// or Promedio is 120 or more. For example, 12 samples averaging 130 give a warning, while 8
    /// samples averaging 300 give none yet.
    /// </summary>
    private IEnumerable<Aviso> AvisosJuegos() =>
        _vm.Red.DestinosJuegoActivos
            .Where(d => d.CantidadMuestras >= 10 && (d.Perdida >= 10 || d.Promedio >= 120))
            .Select(d => new Aviso("Atención", d.Nombre + ": latencia alta o respuestas perdidas hacia " + d.Host + ". Revisa Red → Juegos."));

    /// <summary>
    /// Shows only the panel whose key equals the selected item's Tag and collapses the rest. Any
    /// item without a string Tag, an empty selection, or panels not yet assigned end the method
    /// before anything changes.
    /// </summary>
    private void Herramienta_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ListaHerramientas?.SelectedItem is not ListBoxItem item
            || item.Tag is not string clave || HerramientaDiagnostico is null) return;
        var vistas = new Dictionary<string, FrameworkElement>
        { ["diagnostico"] = HerramientaDiagnostico,
          ["limpieza"] = HerramientaLimpieza, ["debloat"] = HerramientaDebloat,
          ["memoria"] = HerramientaMemoria, ["informe"] = HerramientaInforme, ["velocidad"] = HerramientaVelocidad,
          ["redlocal"] = HerramientaRedLocal, ["inicio"] = HerramientaInicio };
        foreach (var (id, vista) in vistas)
            vista.Visibility = id == clave ? Visibility.Visible : Visibility.Collapsed;

        // The title comes from the item's AutomationProperties.Name and is empty when that isn't
        // set.
        TituloHerramienta.Text = item.GetValue(System.Windows.Automation.AutomationProperties.NameProperty) as string ?? "";

        // The cleanup and debloat panels load their content each time they are shown.
        if (clave == "limpieza") MostrarLimpiezaEn(false);
        if (clave == "debloat") CargarDebloat(false);
    }

    /// <summary>
    /// Setting SelectedItem raises Herramienta_Changed, which does the actual switching. If no item
    /// has this tag, FirstOrDefault gives null, and that handler then returns without touching the
    /// panels.
    /// </summary>
    private void ElegirHerramienta(string tag)
    {
        ListaHerramientas.SelectedItem = ListaHerramientas.Items.OfType<ListBoxItem>()
            .FirstOrDefault(i => Equals(i.Tag, tag));
    }

    // MODO JUEGO

    private void VerTodasLecturas_Click(object sender, RoutedEventArgs e)
    {
        // VerTodas is set on the SensorFila type itself, so it is one switch shared by every row,
        // and each row is then asked to recompute its visibility.
        SensorFila.VerTodas = VerTodasLecturas.IsChecked == true;
        foreach (var g in _vm.Grupos)
            foreach (var f in g.Filas)
                f.RefrescarVisible();
    }

    /// <summary>
    /// The hardware read runs on the thread pool. _equipoJuego is assigned only when
    /// EquipoJuego.Leer returns, so after a failure it keeps whatever an earlier analysis left
    /// there.
    /// </summary>
    private async Task AnalizarEquipoJuego()
    {
        NivelEquipoJuego.Text = "Analizando…";
        EquipoJuego equipo;
        try { equipo = _equipoJuego = await Task.Run(EquipoJuego.Leer); }
        catch (Exception err)
        {
            NivelEquipoJuego.Text = "Sin datos";
            EstadoEquipoJuego.Text = "No se pudo analizar el equipo. " + err.Message;
            return;
        }
        // Passing null instead of a game asks for the general baseline plan for the current
        // profile.
        var plan = equipo.PlanPara(null, Config.Actual.Perfil);
        NivelEquipoJuego.Text = "Nivel " + equipo.NombreNivel;
        ResumenEquipoJuego.Text = equipo.Resumen;
        // The render resolution is mentioned only below 100. For example, a Resolucion of 75 ends
        // the text with "y resolución de render al 75 %.", while 100 just ends it with a full
        // stop.
        ObjetivoJuego.Text = $"Punto de partida: {plan.Fps} FPS con calidad {plan.CalidadTexto.ToLowerInvariant()}" +
            (plan.Resolucion < 100 ? $" y resolución de render al {plan.Resolucion} %." : ".");
        HallazgosJuego.ItemsSource = Hallazgos(equipo);
        MostrarConsejoJuego();
    }

    /// <summary>
    /// Each check adds its finding on its own, so several can appear at once. The string keys "hz",
    /// "liberar-memoria" and "preparar" match the cases that AccionHallazgo_Click switches on.
    /// </summary>
    private List<Hallazgo> Hallazgos(EquipoJuego equipo)
    {
        var lista = new List<Hallazgo>();

        var modo = equipo.Pantalla;
        // The refresh-rate finding appears only when a display mode was read and its current rate
        // is below the maximum.
        if (modo is not null && modo.Hz < modo.HzMaximo)
            lista.Add(new Hallazgo(
                $"Tu pantalla está a {modo.Hz} Hz y puede llegar a {modo.HzMaximo} Hz. Con más Hz el juego se ve más fluido.",
                "hz", "Subir a " + modo.HzMaximo + " Hz"));

        if (equipo.EnBateria)
            lista.Add(new Hallazgo("Estás usando la batería: Windows limita el procesador y la tarjeta de video. Enchufa el cargador para jugar."));

        var (memoria, _, _) = Servicios.Memoria.Estado();
        // The first value from Memoria.Estado is compared with 75 and displayed as a percentage.
        if (memoria >= 75)
            lista.Add(new Hallazgo($"La RAM está al {memoria:0} %. Con poca memoria libre aparecen tirones.", "liberar-memoria", "Liberar memoria"));

        // The single-module advice requires at least 4 GB, so very small configurations don't get
        // it.
        if (equipo.Modulos == 1 && equipo.RamGb >= 4)
            lista.Add(new Hallazgo("La RAM está en un solo módulo. Agregar otro igual activa el doble canal y sube los FPS mínimos."));

        if (equipo.RamGb < 12)
            lista.Add(new Hallazgo($"Tienes {equipo.RamGb:0} GB de RAM. Cierra el navegador y otros programas antes de jugar."));

        if (!equipo.GpuDedicada)
            lista.Add(new Hallazgo("La tarjeta de video es integrada: comparte la RAM. Usa resolución de render baja y límite de FPS."));

        if (ListaAjustes.ItemsSource is IEnumerable<FilaAjuste> ajustes)
        {
            // Counts settings that are in AjustesParaJugar, not yet applied, and changeable. For
            // example, 1 gives "1 ajuste" and 3 gives "3 ajustes".
            int aplicables = ajustes.Count(f => AjustesParaJugar.Contains(f.Ajuste.Id) && !f.Aplicado && f.PuedeCambiar);
            if (aplicables > 0)
                lista.Add(new Hallazgo($"{aplicables} {(aplicables == 1 ? "ajuste" : "ajustes")} de Windows para jugar sin aplicar.", "preparar", "Aplicar"));
        }

        // Guarantees the list is never empty.
        if (lista.Count == 0) lista.Add(new Hallazgo("No se encontró nada que frene tus juegos."));
        return lista;
    }

    private async void AnalizarEquipoJuego_Click(object sender, RoutedEventArgs e) =>
        await AnalizarEquipoJuego();

    private async void AccionHallazgo_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string accion) return;
        switch (accion)
        {
            case "hz": await SubirHz(); break;
            case "liberar-memoria":
                // The button stays disabled during the release. Any exception is swallowed so that
                // the button is always re-enabled afterwards.
                b.IsEnabled = false;
                try { await Task.Run(Servicios.Memoria.LiberarAhora); } catch { }
                b.IsEnabled = true; break;
            case "preparar": await PrepararWindows(); break;
        }
    }

    private async Task SubirHz()
    {
        // Uses the display mode from the last analysis, so it does nothing until
        // AnalizarEquipoJuego has succeeded at least once.
        var modo = _equipoJuego?.Pantalla;
        if (modo is null) return;
        // CambiarHz runs off the UI thread and reports through its bool result whether Windows
        // accepted the mode.
        if (!await Task.Run(() => Pantallas.CambiarHz(modo.Dispositivo, modo.HzMaximo)))
        {
            EstadoEquipoJuego.Text = "Windows no aceptó ese cambio. Revisa el cable (HDMI antiguo limita los Hz) o cámbialo en Configuración → Pantalla.";
            return;
        }
        // Anything other than pressing Mantener within 15 seconds counts as a no: the Volver
        // button, closing the window, or the countdown running out. Each of these reverts to the
        // previous rate.
        if (ConfirmarConCuenta($"La pantalla ahora está a {modo.HzMaximo} Hz. ¿Se ve bien?", 15))
            EstadoEquipoJuego.Text = $"Pantalla a {modo.HzMaximo} Hz.";
        else
        {
            // The revert also runs off the UI thread, and the status tells whether Windows took it.
            EstadoEquipoJuego.Text = await Task.Run(() => Pantallas.CambiarHz(modo.Dispositivo, modo.Hz))
                ? $"Volvió a {modo.Hz} Hz." : $"Windows no aceptó volver a {modo.Hz} Hz. Cámbialo en Configuración → Pantalla.";
        }
    }

    /// <summary>Si en unos segundos no pulsas "Mantener", se vuelve solo atrás: el equipo puede quedar
    /// en una pantalla negra y no hay a quién preguntarle.</summary>
    private bool ConfirmarConCuenta(string pregunta, int segundos)
    {
        var texto = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) };
        var si = new Button { Content = "Mantener", IsDefault = true, Style = (Style)FindResource("Boton"), Margin = new Thickness(0, 0, 8, 0) };
        var no = new Button { Content = "Volver", IsCancel = true, Style = (Style)FindResource("BotonSecundario") };
        var cuerpo = new StackPanel { Margin = new Thickness(18) };
        cuerpo.Children.Add(texto);
        cuerpo.Children.Add(new WrapPanel { Children = { si, no } });
        var ventana = new Window { Owner = this, Title = "Confirmar pantalla", Width = 420, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = cuerpo, ShowInTaskbar = false };
        // With segundos = 15 the text starts at 15. Ticks 1 to 14 show 14 down to 1, and on tick
        // 15 quedan reaches 0 and the dialog closes with false.
        int quedan = segundos;
        void Texto() => texto.Text = $"{pregunta}\n\nSe volverá solo en {quedan} s.";
        Texto();
        var reloj = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        reloj.Tick += (_, _) =>
        {
            // Setting DialogResult on a window shown with ShowDialog closes it.
            if (--quedan <= 0) ventana.DialogResult = false;
            else Texto();
        };
        // Only this handler produces true. IsDefault just lets Enter click Mantener, and IsCancel
        // lets Esc act like Volver.
        si.Click += (_, _) => ventana.DialogResult = true;
        reloj.Start();
        // ShowDialog keeps the dispatcher running, which is why the DispatcherTimer keeps ticking
        // while the dialog is open.
        bool ok = ventana.ShowDialog() == true;
        // Stopping the timer after the dialog closes keeps later ticks from touching the closed
        // window.
        reloj.Stop();
        return ok;
    }

    private async void PrepararWindowsJuego_Click(object sender, RoutedEventArgs e)
    {
        await PrepararWindows();
        // Re-analysing after the batch refreshes the findings, so the count of unapplied settings
        // reflects what was just applied.
        await AnalizarEquipoJuego();
    }

    private async Task PrepararWindows()
    {
        var ajustes = ListaAjustes.ItemsSource as IEnumerable<FilaAjuste>;
        if (ajustes is null) return;
        // The set starts from AjustesParaJugar. The stream profile adds four more ids, and level 1
        // or lower adds "efectos". When the last analysis saw the battery in use, "energia" is
        // removed. With no analysis yet, the lifted comparisons are false and neither of these
        // last two changes applies.
        var ids = AjustesParaJugar.ToList();
        if (Config.Actual.Perfil == "stream") ids.AddRange(new[] { "ducking", "usb", "wifiahorro", "p2p" });
        if (_equipoJuego?.Nivel <= 1) ids.Add("efectos");
        if (_equipoJuego?.EnBateria == true) ids.Remove("energia");
        await AplicarLote("Preparar para jugar", ajustes.Where(f => ids.Contains(f.Ajuste.Id)).ToArray());
        // Copies the optimization panel's status into this panel once the batch has finished.
        EstadoEquipoJuego.Text = EstadoOptimizacion.Text;
    }

    private void ModoJuegoAuto_Cambio(object sender, RoutedEventArgs e)
    {
        bool activo = ModoJuegoAuto.IsChecked == true;
        // Returns early when the checkbox already matches the stored setting, so an unchanged
        // value is never saved.
        if (Config.Actual.ModoJuegoAuto == activo) return;
        Config.Actual.ModoJuegoAuto = activo;
        try { Config.Actual.Guardar(); }
        catch (Exception err) { EstadoEquipoJuego.Text = "No se pudo guardar. " + err.Message; return; }
        EstadoEquipoJuego.Text = activo
            ? "Modo juego automático activado. Se aplica la próxima vez que abras un juego."
            : "Modo juego automático desactivado.";
    }

    /// <summary>
    /// Refreshes the GPU options, the plan text and the buttons for the selected game. It runs
    /// after each analysis, each selection change, and each apply or restore.
    /// </summary>
    private void MostrarConsejoJuego()
    {
        bool juegoElegido = ListaJuegosOptimizacion.SelectedItem is Servicios.Juego;
        GpuIntegrada.Content = "Integrada · " + (_equipoJuego?.Integrada ?? "No detectada");
        GpuDedicada.Content = "Dedicada · " + (_equipoJuego?.Dedicada ?? "No detectada");
        GpuIntegrada.IsEnabled = juegoElegido && _equipoJuego?.Integrada is not null;
        GpuDedicada.IsEnabled = juegoElegido && _equipoJuego?.Dedicada is not null;
        if (!GpuIntegrada.IsEnabled) GpuIntegrada.IsChecked = false;
        if (!GpuDedicada.IsEnabled) GpuDedicada.IsChecked = false;
        // When neither option is checked, the dedicated GPU is preferred if it is enabled, and
        // otherwise the integrated one. With no game selected, both options stay disabled and
        // unchecked.
        if (GpuIntegrada.IsChecked != true && GpuDedicada.IsChecked != true && GpuDedicada.IsEnabled) GpuDedicada.IsChecked = true;
        else if (GpuIntegrada.IsChecked != true && GpuDedicada.IsChecked != true && GpuIntegrada.IsEnabled) GpuIntegrada.IsChecked = true;
        // Hidden here first, and shown again only at the very end when a backup exists, so every
        // early return leaves it hidden.
        RestaurarJuego.Visibility = Visibility.Collapsed;
        MostrarHistorialFluidez(ListaJuegosOptimizacion.SelectedItem as Servicios.Juego);

        // The GPU options and history above are still refreshed during an apply or restore. The
        // text and buttons are left as they are so that the in-progress state stays visible.
        if (_cambiandoJuego) return;
        if (ListaJuegosOptimizacion.SelectedItem is not Servicios.Juego juego)
        {
            NombreJuegoOptimizado.Text = "Selecciona un juego";
            ConsejosJuego.Text = "Aquí aparecerán los juegos reconocidos que estén instalados o abiertos.";
            MejorasJuego.IsEnabled = false;
            return;
        }
        NombreJuegoOptimizado.Text = juego.Nombre;
        // An empty Origen means the game was found running rather than installed.
        string origen = string.IsNullOrEmpty(juego.Origen) ? "En ejecución" : "Detectado en " + juego.Origen;
        if (_equipoJuego is null)
        {
            ConsejosJuego.Text = origen + "\nAnalizando el equipo…";
            MejorasJuego.IsEnabled = false;
            return;
        }
        var plan = _equipoJuego.PlanPara(juego, Config.Actual.Perfil);
        ConsejosJuego.Text = $"{plan.CalidadTexto} · Texturas {plan.TexturasTexto} · Render {plan.Resolucion} % · {plan.Fps} FPS\n" +
                              "Aplicación automática si el archivo es compatible.";
        // Improvements need at least a folder or an executable to act on.
        MejorasJuego.IsEnabled = juego.Carpeta is not null || juego.Ejecutable is not null;
        RestaurarJuego.Visibility = OptimizarJuego.TieneRespaldo(juego) ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ListaJuegosOptimizacion_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Clearing both options lets MostrarConsejoJuego choose the default GPU again for the
        // newly selected game.
        GpuIntegrada.IsChecked = GpuDedicada.IsChecked = false;
        EstadoJuegoOptimizado.Text = "";
        EstadoFluidez.Text = "";
        MostrarConsejoJuego();
    }

    private async void MejorasJuego_Click(object sender, RoutedEventArgs e)
    {
        if (_cambiandoJuego || _midiendoFluidez ||
            ListaJuegosOptimizacion.SelectedItem is not Servicios.Juego juego ||
            _equipoJuego is null) return;
        // A game that is running at the moment is refused, and the user is told to close it first.
        if (_juegosActivos.Any(j => j.Id == juego.Id))
        {
            EstadoJuegoOptimizado.Text = "Cierra el juego primero: al salir guarda sus propios gráficos y reemplazaría los nuevos.";
            return;
        }
        var plan = _equipoJuego.PlanPara(juego, Config.Actual.Perfil);
        // A preference is sent only when at least two adapters exist and one option is checked.
        // Otherwise it is null.
        PreferenciaGpu.Modo? preferencia = _equipoJuego.Adaptadores.Count < 2 ? null
            : GpuDedicada.IsChecked == true ? PreferenciaGpu.Modo.Rendimiento
            : GpuIntegrada.IsChecked == true ? PreferenciaGpu.Modo.Ahorro : null;
        string adaptador = preferencia switch
        {
            PreferenciaGpu.Modo.Rendimiento => "\nGPU de alto rendimiento.",
            PreferenciaGpu.Modo.Ahorro => "\nGPU de ahorro de energía.",
            _ => ""
        };
        if (MessageBox.Show(this,
            $"Configuración recomendada para {juego.Nombre}\n\n{plan.Resumen}\n\n" +
            $"NorvoLio guarda un respaldo para los cambios compatibles.{adaptador}",
            "Optimizar juego", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        // Both the flag and the disabled list are set before the first await, so a second click
        // cannot start another apply. In the finally block, MostrarConsejoJuego then decides again
        // whether MejorasJuego is enabled.
        _cambiandoJuego = true;
        ListaJuegosOptimizacion.IsEnabled = MejorasJuego.IsEnabled = false;
        EstadoJuegoOptimizado.Text = "Aplicando…";
        try
        {
            var resumen = await Task.Run(() => OptimizarJuego.Aplicar(juego, plan, preferencia));
            // An empty summary means nothing was changed automatically, and the user is pointed to
            // the game's own graphics menu.
            EstadoJuegoOptimizado.Text = resumen.Count == 0
                ? "No hay cambios automáticos pendientes. Puedes usar los valores recomendados en el menú de gráficos del juego."
                : string.Join("\n", resumen) + "\nMide la fluidez para comparar con el antes.";
        }
        catch (Exception err) { EstadoJuegoOptimizado.Text = "No se pudo optimizar. " + err.Message; }
        finally { _cambiandoJuego = false; ListaJuegosOptimizacion.IsEnabled = true; MostrarConsejoJuego(); }
    }

    private async void RestaurarJuego_Click(object sender, RoutedEventArgs e)
    {
        if (_cambiandoJuego || _midiendoFluidez ||
            ListaJuegosOptimizacion.SelectedItem is not Servicios.Juego juego) return;
        _cambiandoJuego = true;
        // The restore button is re-enabled in the finally block, and MostrarConsejoJuego then sets
        // its visibility from whether a backup still exists.
        ListaJuegosOptimizacion.IsEnabled = MejorasJuego.IsEnabled = RestaurarJuego.IsEnabled = false;
        try
        {
            await Task.Run(() => OptimizarJuego.Restaurar(juego));
            EstadoJuegoOptimizado.Text = juego.Nombre + " quedó como estaba.";
        }
        catch (Exception err) { EstadoJuegoOptimizado.Text = "No se pudo restaurar. " + err.Message; }
        finally { _cambiandoJuego = false; ListaJuegosOptimizacion.IsEnabled = RestaurarJuego.IsEnabled = true; MostrarConsejoJuego(); }
    }
}
