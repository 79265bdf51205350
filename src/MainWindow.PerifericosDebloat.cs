/*
 * Runs the peripherals and debloat pages of the main window: it records, plays back and exports a
 * microphone test, reloads the peripheral list after audio device changes, reads Bluetooth battery
 * levels, shows a counted loading overlay, and lists debloat adjustments with apply and undo.
 * Battery reads share one slot, `_consultaBateriaBluetooth`; a query only starts when it is null,
 * and a new selection cancels the one in progress. `_cargas` counts open loads so the overlay
 * hides only when the last one ends. `_debloatOcupado` keeps apply and undo from overlapping, and
 * `_cargaDebloat` with `_debloatCargado` makes callers share one debloat read.
 */
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Text.Json;
using KitRendimiento.Servicios;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace KitRendimiento;

public partial class MainWindow : Window
{
    private async void GrabarAudio_Click(object sender, RoutedEventArgs e)
    {
        // Acts only when the selected peripheral is an audio input; `p` keeps it for the lambda.
        if (_periferico is not { Tipo: "Entrada de audio" } p) return;
        await ProbarAudio(async cancelar =>
        {
            // Clearing the old sample and disabling listen and save first means a cancelled or
            // failed recording leaves both buttons off instead of pointing at stale audio.
            _grabacionAudio = null;
            EscucharAudio.IsEnabled = GuardarAudio.IsEnabled = false;
            NivelMicrofono.Value = 0;
            EstadoAudio.Text = "Grabando 5 s. Habla a tu distancia habitual.";
            // Level reports move the meter live; the token check stops late reports from changing
            // it after cancellation.
            var grabacion = await AudioPerifericos.Grabar(p.Clave,
                new Progress<float>(nivel => { if (!cancelar.IsCancellationRequested) NivelMicrofono.Value = nivel; }), cancelar);
            // Checked again after the await so a cancelled recording is never stored in
            // `_grabacionAudio`.
            cancelar.ThrowIfCancellationRequested();
            _grabacionAudio = grabacion;
            EscucharAudio.IsEnabled = GuardarAudio.IsEnabled = grabacion.Datos.Length > 0;
            // Arms are tested in order, so a peak of 0.01 gets the no-signal advice, 0.05 the
            // low-voice advice, 0.95 the clipping advice, and 0.5 falls through to adequate.
            string consejo = grabacion.Pico switch
            {
                < 0.015f => "Casi sin señal. Revisa el silencio, los permisos y la conexión.",
                < 0.12f => "Voz baja. Acerca el micrófono o sube un poco el nivel y repite.",
                >= 0.92f => "Picos altos. Baja el nivel o aléjate un poco para evitar saturación.",
                _ => "Nivel adecuado. Escucha la muestra para revisar ruido y claridad.",
            };
            // P0 shows the peak as a whole percentage, so 0.05 appears as 5 percent.
            EstadoAudio.Text = $"Pico: {grabacion.Pico:P0}. {consejo}";
        });
    }

    private async void EscucharAudio_Click(object sender, RoutedEventArgs e)
    {
        if (_grabacionAudio is not { } grabacion) return;
        await ProbarAudio(async cancelar =>
        {
            await AudioPerifericos.Escuchar(grabacion, cancelar);
            EstadoAudio.Text = "Muestra reproducida por la salida predeterminada.";
        });
    }

    private void GuardarAudio_Click(object sender, RoutedEventArgs e)
    {
        if (_grabacionAudio is not { } grabacion) return;
        var dialogo = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Audio WAV|*.wav",
            FileName = "Prueba de micrófono.wav",
        };
        // `ShowDialog` returns a nullable bool; a cancelled or closed dialog returns without
        // saving.
        if (dialogo.ShowDialog(this) != true) return;
        try
        {
            // Export errors are caught and shown in the status text, so a failed save does not
            // throw out of the handler.
            AudioPerifericos.Exportar(grabacion, dialogo.FileName);
            EstadoAudio.Text = "Grabación guardada.";
        }
        catch (Exception ex)
        {
            EstadoAudio.Text = "No se pudo guardar. " + ex.Message;
        }
    }

    /// <summary>
    /// Each endpoint notification restarts a one-second timer, so a burst of device changes causes
    /// a single reload once the changes stop.
    /// </summary>
    private void VigilarAudio()
    {
        try
        {
            _esperaAudio = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            _esperaAudio.Tick += async (_, _) =>
            {
                // Stopping inside the tick makes it fire once per burst rather than every second.
                _esperaAudio.Stop();
                // Changes while another view is open do not trigger a reload.
                if (VistaPerifericos.Visibility == Visibility.Visible)
                    await CargarPerifericos();
            };
            // The callback hops onto the window dispatcher because the `DispatcherTimer` belongs
            // to the UI thread.
            _avisoAudio = new AvisoAudio(() => Dispatcher.BeginInvoke(() =>
            {
                // Stop then Start resets the interval, so every new notification pushes the reload
                // back another second.
                _esperaAudio.Stop();
                _esperaAudio.Start();
            }));
            _vigiaAudio = new MMDeviceEnumerator();
            _vigiaAudio.RegisterEndpointNotificationCallback(_avisoAudio);
            // On close, an unregister failure is ignored so the enumerator is still disposed.
            Closed += (_, _) =>
            {
                try { _vigiaAudio.UnregisterEndpointNotificationCallback(_avisoAudio); }
                catch (COMException) { }
                _vigiaAudio.Dispose();
            };
        }
        catch (COMException)
        {
            // If COM setup fails, the page works without automatic reloads and `_vigiaAudio` stays
            // null.
            _vigiaAudio = null;
        }
    }

    private void MostrarBateriaBluetooth(Periferico p)
    {
        // Cancels any query in progress so the newly selected device can take the slot.
        _consultaBateriaBluetooth?.Cancel();
        PanelBateriaBluetooth.Visibility = p.PuedeConsultarBateria
            ? Visibility.Visible : Visibility.Collapsed;
        if (!p.PuedeConsultarBateria) return;

        // Prefers the cached reading with its age, then the level Windows reports, then a
        // placeholder.
        var guardado = BateriaBluetooth.UltimoTexto(p);
        InfoBateriaBluetooth.Text = guardado is { } lectura
            ? lectura.Texto + " · " + Hace(lectura.Cuando)
            : p.Bateria is { } nivelWindows
                ? $"Batería {nivelWindows} % · Windows"
                : "Leyendo batería…";
        // A cached reading younger than `BateriaVigente` is shown as is, without a new query.
        if (guardado is { } reciente && DateTime.Now - reciente.Cuando <= BateriaVigente) return;

        // Runs separately because the cancelled query frees the slot only in its finally block,
        // after its own awaits finish.
        ConsultarCuandoTermine(p);
    }

    private async void ConsultarCuandoTermine(Periferico p)
    {
        // Waits at most 40 × 50 ms = 2 s; if the slot is still taken, `ConsultarBateria` returns
        // at once through its guard.
        for (int i = 0; i < 40 && _consultaBateriaBluetooth != null; i++)
            await Task.Delay(50);
        // The selection may have changed during the wait, so only the still-selected device is
        // queried.
        if (_periferico == p)
            await ConsultarBateria(p, mostrar: true);
    }

    private static string Hace(DateTime hora)
    {
        double s = (DateTime.Now - hora).TotalSeconds;
        // Example: 5 s gives "recién leída", 45 s gives "hace 45 s", and 200 s gives 3.33 minutes,
        // shown as "hace 3 min".
        return s < 10 ? "recién leída" : s < 60 ? $"hace {s:0} s" : $"hace {s / 60.0:0} min";
    }

    /// <summary>Lee en segundo plano la batería de los periféricos cuya última
    /// lectura ya no está vigente.</summary>
    private async Task LeerBateriasEnFondo(IEnumerable<Periferico> lista)
    {
        // `EsAirPods` entries sort first, and `DistinctBy` keeps the first item per device key, so
        // a device listed more than once is read once, through its `EsAirPods` entry when one
        // exists.
        var pendientes = lista.Where(x => x.PuedeConsultarBateria)
            .OrderByDescending(x => x.EsAirPods)
            .DistinctBy(BateriaBluetooth.ClaveDispositivo)
            .ToArray();
        foreach (var p in pendientes)
        {
            // Readings still valid are skipped.
            if (BateriaBluetooth.UltimoTexto(p) is { } texto && DateTime.Now - texto.Cuando < BateriaVigente)
                continue;
            // Waits up to 100 × 100 ms = 10 s for the slot; if it is still busy, the whole
            // background pass stops instead of queueing.
            for (int i = 0; i < 100 && _consultaBateriaBluetooth != null; i++)
                await Task.Delay(100);
            if (_consultaBateriaBluetooth != null) return;
            // The detail panel is only touched when this device is the current selection.
            await ConsultarBateria(p, mostrar: _periferico == p);
        }
    }

    private async void ActualizarBateriaBluetooth_Click(object sender, RoutedEventArgs e)
    {
        if (_periferico is { PuedeConsultarBateria: true } p)
            await ConsultarBateria(p);
    }

    /// <summary>Lee los AirPods por advertisement BLE pasiva; en los demás
    /// dispositivos prueba el control de juego, Logitech y el campo GATT de
    /// batería. El timeout evita esperas indefinidas con auriculares apagados
    /// o dispositivos incompatibles.</summary>
    private async Task ConsultarBateria(Periferico p, bool mostrar = true)
    {
        // A local function, so the selection is checked again after every await rather than once
        // at the start.
        bool Mostrado() => mostrar && _periferico == p;

        void Mostrar(string texto, string origen)
        {
            // Caches the text and refreshes the list row even when hidden; `origen` is only added
            // to the detail text.
            BateriaBluetooth.GuardarTexto(p, texto);
            ListaPerifericos.Items.Refresh();
            if (Mostrado())
                InfoBateriaBluetooth.Text = texto + origen;
        }

        // Single-slot guard: a second query while one runs returns immediately.
        if (_consultaBateriaBluetooth != null || !p.PuedeConsultarBateria) return;
        using var cancelar = new CancellationTokenSource();
        // Stored in the field so `MostrarBateriaBluetooth` can cancel it; the finally block clears
        // the field before the `using` disposes the source.
        _consultaBateriaBluetooth = cancelar;
        ActualizarBateriaBluetooth.IsEnabled = false;
        try
        {
            if (p.EsAirPods)
            {
                // Passive scan bounded to 12 seconds.
                var lectura = await BateriaBluetooth.EscanearAirPods(
                    p.DireccionBluetooth, p.ModeloBluetoothApple, TimeSpan.FromSeconds(12), cancelar.Token);
                cancelar.Token.ThrowIfCancellationRequested();
                if (lectura is null)
                {
                    // The placeholder is written only when nothing is cached, so an older real
                    // reading survives a failed scan.
                    if (BateriaBluetooth.UltimoTexto(p) is null)
                    {
                        BateriaBluetooth.GuardarTexto(p, "Batería sin lectura");
                        ListaPerifericos.Items.Refresh();
                    }
                    if (Mostrado())
                    {
                        if (BateriaBluetooth.UltimoTexto(p) is null)
                            InfoBateriaBluetooth.Text =
                                "Sin lectura todavía. Saca un auricular o abre la tapa del estuche cerca del equipo." +
                                (p.Bateria is { } nivelWindows ? $" Windows informa {nivelWindows} %." : "");
                    }
                    return;
                }
                // Both the reading and its short list text are cached.
                BateriaBluetooth.Guardar(p, lectura);
                BateriaBluetooth.GuardarTexto(p, BateriaBluetooth.Texto(lectura, true));
                ListaPerifericos.Items.Refresh();
                if (Mostrado())
                {
                    // When `Identificada` is false, the reading came from a nearby device of the
                    // same model, and the note says so.
                    InfoBateriaBluetooth.Text = BateriaBluetooth.Texto(lectura, false) + " · recién leída"
                        + (lectura.Identificada ? "" : " · AirPods cercanos del mismo modelo");
                    DetallePeriferico.Text = $"{p.Tipo} · {p.Estado} · {BateriaBluetooth.Texto(lectura, true)}";
                }
                return;
            }
            if (p.Tipo == "Control" && ControlEntrada.PorcentajeBateria(p) is { } bateriaControl)
            {
                Mostrar($"Batería {bateriaControl} %", " · control de juego");
                return;
            }
            if (p.EsLogitechHid)
            {
                string? nivelLogitech = null;
                try
                {
                    // The token only stops the task from starting; the listed exceptions are
                    // swallowed so the code falls through to the GATT read.
                    nivelLogitech = await Task.Run(() => RuedaLogitech.Bateria(p), cancelar.Token);
                }
                catch (Exception ex) when (ex is InvalidOperationException or IOException or OperationCanceledException)
                {
                }
                cancelar.Token.ThrowIfCancellationRequested();
                if (nivelLogitech != null)
                {
                    Mostrar("Batería " + nivelLogitech, " · Logitech");
                    return;
                }
            }

            // The linked source adds a 10 s limit for this device and still cancels when the whole
            // query is replaced.
            using var espera = CancellationTokenSource.CreateLinkedTokenSource(cancelar.Token);
            espera.CancelAfter(TimeSpan.FromSeconds(10));
            int? nivel;
            try
            {
                // The filter below tells the two cancellations apart: only the 10 s timeout is
                // turned into a missing level.
                nivel = await BateriaBluetooth.LeerGatt(p, espera.Token);
            }
            catch (OperationCanceledException) when (!cancelar.IsCancellationRequested)
            {
                nivel = null; // Solo venció la espera de este auricular.
            }
            // A replaced query stops here before writing any result.
            cancelar.Token.ThrowIfCancellationRequested();
            // Fallback order: GATT level, then the Windows-reported level, then a "no data" text
            // cached so the row is not left empty.
            if (nivel is { } bateriaGatt)
                Mostrar($"Batería {bateriaGatt} %", " · Bluetooth");
            else if (p.Bateria is { } nivelWindows)
                Mostrar($"Batería {nivelWindows} %", " · Windows");
            else
            {
                BateriaBluetooth.GuardarTexto(p, "Sin datos de batería");
                ListaPerifericos.Items.Refresh();
                if (Mostrado())
                    InfoBateriaBluetooth.Text = "Este dispositivo no informa su batería.";
            }
        }
        catch (OperationCanceledException) when (cancelar.IsCancellationRequested)
        {
            // Se sustituyó por otra consulta.
        }
        catch (Exception ex)
        {
            // Other errors reach the user only if the query was not replaced and the device is
            // still shown.
            if (!cancelar.IsCancellationRequested && Mostrado())
                InfoBateriaBluetooth.Text = "No se pudo leer la batería. " + ex.Message;
        }
        finally
        {
            // The slot and button are released on every exit path, including the early returns.
            _consultaBateriaBluetooth = null;
            ActualizarBateriaBluetooth.IsEnabled = true;
        }
    }

    /// <summary>Muestra el aviso de carga y lo retira cuando no queda ningún
    /// trabajo abierto.</summary>
    private IDisposable Carga(string titulo, string? detalle = null)
    {
        // Texts are overwritten on every call, so the latest open load's title is the one shown.
        TituloCarga.Text = titulo;
        DetalleCarga.Text = detalle ?? "";
        DetalleCarga.Visibility = string.IsNullOrEmpty(detalle)
            ? Visibility.Collapsed
            : Visibility.Visible;
        // Only the first open load shows the overlay and starts the fade and spin; nested loads
        // just increment the counter.
        if (_cargas++ == 0)
        {
            PantallaCarga.Visibility = Visibility.Visible;
            PantallaCarga.BeginAnimation(OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180)));
            GiroCarga.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(0.9))
                { RepeatBehavior = RepeatBehavior.Forever });
        }
        // Callers hold the returned object in a `using`, as `DesactivarDebloat_Click` does.
        return new FinCarga(this);
    }

    /// <summary>Cambia el texto de la carga mientras sigue abierta.</summary>
    private void DetalleDeCarga(string detalle)
    {
        DetalleCarga.Text = detalle;
        DetalleCarga.Visibility = Visibility.Visible;
    }

    private void OcultarCarga()
    {
        // Only the last open load hides the overlay; resetting to zero keeps an extra call from
        // leaving a negative count.
        if (--_cargas > 0) return;
        _cargas = 0;
        // Passing null removes the running animations, including the endless spin.
        GiroCarga.BeginAnimation(RotateTransform.AngleProperty, null);
        PantallaCarga.BeginAnimation(OpacityProperty, null);
        PantallaCarga.Visibility = Visibility.Collapsed;
    }

    // Debloat lista su grupo y los de su lista básica (p2p también es de Optimización); los que
    // tocan servicios se quedan fuera.
    private static bool IncluirEnDebloat(Ajuste ajuste) => ajuste.Servicios.Length == 0
        && (ajuste.Grupo == "debloat" || DebloatBasico.Contains(ajuste.Id));

    /// <summary>Abrir la página dispara una sola lectura: salir y volver no
    /// la repite salvo que se fuerce.</summary>
    private Task CargarDebloat(bool forzar = false)
    {
        var pendiente = _cargaDebloat;
        // A read still in progress is shared, even when `forzar` is set.
        if (pendiente is { IsCompleted: false }) return pendiente;
        if (!forzar && _debloatCargado) return Task.CompletedTask;
        return _cargaDebloat = LeerDebloat();
    }

    private async Task LeerDebloat()
    {
        // Set before the first await so entering the page again during the read does not start
        // another one.
        _debloatCargado = true;
        EstadoDebloat.Text = "Revisando Windows…";
        try
        {
            // Choices are kept by `Id`, so a reload after apply or undo keeps what the user had
            // marked.
            var previos = _debloat.ToDictionary(f => f.Ajuste.Id, f => f.Elegido);
            _debloat = await Task.Run(() => Optimizacion.Catalogo()
                .Where(IncluirEnDebloat).Select(a => new FilaDebloat
                {
                    Ajuste = a,
                    Avanzado = !DebloatBasico.Contains(a.Id),
                    Aplicado = Optimizacion.Aplicado(a),
                    ConRespaldo = Optimizacion.TieneRespaldo(a),
                }).ToList());
            // Qué viene marcado: lo que el usuario ya tenía decidido o, si no,
            // la lista por defecto.
            foreach (var f in _debloat)
                f.Elegido = f.Marcable && (previos.TryGetValue(f.Ajuste.Id, out var antes)
                    ? antes : DebloatPorDefecto.Contains(f.Ajuste.Id));
            // Markable rows come first, then rows not yet applied (false sorts before true), then
            // rows already chosen.
            var ordenadas = _debloat.OrderByDescending(f => f.Marcable).ThenBy(f => f.Aplicado)
                .ThenByDescending(f => f.Elegido).ToList();
            ListaDebloat.ItemsSource = ordenadas.Where(f => !f.Avanzado).ToList();
            ListaDebloatAvanzado.ItemsSource = ordenadas.Where(f => f.Avanzado).ToList();
            // Installed apps are read off the UI thread after the adjustments list is already
            // shown.
            _apps = await Task.Run(AppsPreinstaladas.Leer);
            ListaApps.ItemsSource = _apps;
            ListaAppsQuitadas.ItemsSource = Config.Actual.AppsQuitadas.ToList();
            TituloQuitadas.Visibility = Config.Actual.AppsQuitadas.Count > 0
                ? Visibility.Visible : Visibility.Collapsed;
            var marcables = _debloat.Count(f => f.Marcable);
            EstadoDebloat.Text = $"{marcables} ajustes disponibles para aplicar · " +
                $"{_apps.Count} apps preinstaladas que se pueden quitar.";
        }
        catch (Exception ex)
        {
            // Resetting the flag lets the next visit to the page retry the read.
            _debloatCargado = false; // La próxima entrada vuelve a intentarlo.
            EstadoDebloat.Text = "No se pudo revisar. " + ex.Message;
        }
    }

    private async void DesactivarDebloat_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while another apply or undo is running.
        if (_debloatOcupado) return;
        // The button's `Tag` decides whether the basic or the advanced list is applied.
        bool avanzado = sender is Button { Tag: "avanzado" };
        var elegidos = _debloat.Where(f => f.Avanzado == avanzado && f.Elegido && f.Marcable).ToList();
        var ajustes = elegidos.Select(f => f.Ajuste).ToList();
        if (ajustes.Count == 0) { EstadoDebloat.Text = "Marca al menos una función."; return; }
        if (!ConfirmarDebloat("Ajustes que se aplicarán",
            elegidos.Select(f => $"{f.Ajuste.Nombre} — {f.Impacto} {f.Recuperacion}"),
            "Puedes deshacer estos cambios desde Debloat o como lote desde Optimización → Historial."))
            return;
        _debloatOcupado = true;
        try
        {
            EstadoDebloat.Text = "Creando respaldo…";
            // The overlay stays up for the whole batch and is released when the try block ends.
            using var carga = Carga("Aplicando Debloat", "Creando un punto de restauración y un respaldo de cada cambio…");
            string resultado = await Task.Run(() =>
            {
                // The restore point is created before any change, and its message is appended to
                // the summary.
                string punto = Optimizacion.PuntoDeRestauracion("NorvoLio - Debloat");
                var lote = HistorialAjustes.Aplicar(
                    avanzado ? "Debloat avanzado" : "Debloat", ajustes);
                // Only changes whose state is "Aplicado" count, so with 5 chosen and 4 applied the
                // summary reads "4 de 5".
                int hechos = lote.Cambios.Count(c => c.Estado == "Aplicado");
                var errores = lote.Cambios.Where(c => c.Error is not null)
                    .Select(c => c.Nombre + ": " + c.Error).ToList();
                return $"{hechos} de {ajustes.Count} ajustes aplicados. {punto}" +
                    (errores.Count > 0 ? "\n" + string.Join("\n", errores) : "");
            });
            if (ajustes.Any(a => a.Reinicio is not null))
                resultado += " Revisa los requisitos de reinicio o cierre de sesión en Historial.";
            // The forced reload updates the `Aplicado` state of each row; the summary is written
            // after it because `LeerDebloat` sets its own text in `EstadoDebloat`.
            await CargarDebloat(forzar: true);
            EstadoDebloat.Text = resultado;
        }
        catch (Exception ex) { EstadoDebloat.Text = "No se pudo completar el lote. " + ex.Message; }
        finally { _debloatOcupado = false; }
    }

    private async void DeshacerDebloat_Click(object sender, RoutedEventArgs e)
    {
        // The row comes from the button's `DataContext`.
        if (sender is not Button { DataContext: FilaDebloat fila } || _debloatOcupado) return;
        _debloatOcupado = true;
        try
        {
            await Task.Run(() => Optimizacion.Deshacer(fila.Ajuste));
            // Reloads so the undone row shows its current state before the message is set.
            await CargarDebloat(forzar: true);
            EstadoDebloat.Text = "«" + fila.Ajuste.Nombre + "» volvió a como estaba.";
        }
        catch (Exception ex) { EstadoDebloat.Text = "No se pudo deshacer. " + ex.Message; }
        finally { _debloatOcupado = false; }
    }
}
