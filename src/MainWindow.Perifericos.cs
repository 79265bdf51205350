/*
 * Drives the peripherals page of the main window: it shows the selected accessory, lets the user
 * test mouse buttons, the wheel and XInput controllers, and opens Windows tools or the brand's
 * software. MostrarPeriferico is the entry point, and it stores the accessory in _periferico,
 * which every later click handler reads, so it must run before any of them. Pointer and keyboard
 * settings go through AjustesPerifericos, and the first change saves the prior values in
 * Config.Actual.PerifericosOriginal so RestaurarPerifericos_Click can undo them. Logitech DPI and
 * report rate are read and written on a worker thread through LogitechHidpp. MedirPuntaje runs a
 * score measurement in the background and saves it.
 */
using System.Collections.Generic;
using System.Diagnostics;
using KitRendimiento.Servicios;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Runtime.Versioning;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Threading;

namespace KitRendimiento;

public partial class MainWindow
{
    /// <summary>
    /// The accessory currently shown; handlers return early while it is null, and the controller
    /// test stops when it changes.
    /// </summary>
    private KitRendimiento.Servicios.Periferico? _periferico;
    /// <summary>
    /// Re-entry guard for MedirPuntaje, so a second click or call is ignored until the running
    /// measurement finishes.
    /// </summary>
    private bool _midiendoPuntaje;

    /// <summary>Muestra el accesorio elegido en la lista de Periféricos.</summary>
    private void MostrarPeriferico(KitRendimiento.Servicios.Periferico p)
    {
        // Set first, because the handlers below and the async loops elsewhere compare against this
        // reference to know the selection has not changed.
        _periferico = p;
        InsigniaPeriferico.Background = Pincel(p.ColorMarca);
        IconoPeriferico.Data = p.Geometria;
        IconoPeriferico.Visibility = p.VerTrazo;
        IlustracionPeriferico.Source = p.Ilustracion;
        IlustracionPeriferico.Visibility = p.VerIlustracion;
        NombrePeriferico.Text = p.Nombre;
        MarcaPeriferico.Visibility = Visibility.Visible;
        MarcaPeriferico.Background = Pincel(p.ColorMarca);
        MarcaPerifericoTexto.Text = p.Insignia;
        MarcaPerifericoTexto.Foreground = p.EsAirPods ? Pincel("#192944") : Brushes.White;
        DetallePeriferico.Text = p.Tipo + " · " + p.Estado + (p.EstadoBateria == null ? "" : " · " + p.EstadoBateria);
        EstadoPruebaMouse.Text = "Haz clic o gira la rueda sobre esta área.";
        MostrarBateriaBluetooth(p);

        // Panels are chosen by the exact Tipo string; a type that matches none of these three
        // leaves all of them collapsed.
        PanelMouse.Visibility = p.Tipo == "Mouse" ? Visibility.Visible : Visibility.Collapsed;
        PanelTeclado.Visibility = p.Tipo == "Teclado" ? Visibility.Visible : Visibility.Collapsed;
        PanelControl.Visibility = p.Tipo == "Control" ? Visibility.Visible : Visibility.Collapsed;
        EstadoPruebaControl.Text = "Mueve un stick o pulsa un botón para identificar la ranura XInput.";
        // Mouse and keyboard get the Windows settings panel; audio types are handled by
        // MostrarAudio; every other type falls through to PanelOtros with its tool buttons.
        var conAjustes = p.Tipo is "Mouse" or "Teclado";
        BotonesAjustesPeriferico.Visibility = conAjustes ? Visibility.Visible : Visibility.Collapsed;
        var esAudio = p.Tipo is "Entrada de audio" or "Salida de audio";
        PanelOtros.Visibility = conAjustes || esAudio ? Visibility.Collapsed : Visibility.Visible;
        MostrarAudio(p, esAudio);

        // Buttons are rebuilt on every call, so switching accessories never leaves stale tools
        // behind.
        BotonesOtros.Children.Clear();
        // Each case pairs the help text with (label, target) tuples; the target ends up in the
        // button's Tag and is interpreted by AbrirHerramientaPeriferico_Click.
        var (texto, herramientas) = p.Tipo switch
        {
            "Control" => ("Los controles que Windows expone como XInput se pueden probar aquí.",
                new[] { ("Calibración de Windows", "joy.cpl") }),
            "Bluetooth" => ("Si el dispositivo también aparece como entrada o salida de audio, selecciónalo allí para probarlo.",
                new[] { ("Emparejar en Windows", "ms-settings:bluetooth") }),
            "Cámara" => ("Revisa qué aplicaciones pueden usar la cámara y prueba la imagen.",
                new[] { ("Abrir Cámara", "microsoft.windows.camera:"), ("Permisos de la cámara", "ms-settings:privacy-webcam") }),
            "Entrada de audio" => ("Ajusta el volumen del micrófono y elige cuál usan las llamadas y los juegos.",
                new[] { ("Micrófono y grabación", "mmsys"), ("Permisos del micrófono", "ms-settings:privacy-microphone"), ("Sonido de Windows", "ms-settings:sound") }),
            _ => ("Windows lo reconoce, pero no tiene ajustes propios para este tipo de dispositivo.",
                new[] { ("Administrador de dispositivos", "devmgmt.msc") }),
        };
        TextoOtros.Text = texto;
        foreach (var (nombre, lugar) in herramientas)
        {
            var boton = new Button
            {
                Content = nombre,
                Tag = lugar,
                Style = (Style)FindResource("BotonSecundario"),
                Margin = new Thickness(0, 0, 8, 4),
            };
            boton.Click += AbrirHerramientaPeriferico_Click;
            BotonesOtros.Children.Add(boton);
        }

        // Settings are only read for mouse and keyboard, where the panel that shows them is
        // visible.
        if (conAjustes)
            CargarAjustesPerifericos();

        // Software de la marca: si ya está instalado, el botón lo abre; si no, lo instala
        // al confirmar (o abre la página). Sin software conocido, los botones se ocultan.
        var soft = p.Software;
        PestanaMarca.Header = soft?.Marca ?? "Marca";
        // El panel de DPI y frecuencia es de Logitech: se ve con un mouse Logitech.
        PanelLogitech.Visibility = soft?.Marca == "Logitech" && p.Tipo == "Mouse" ? Visibility.Visible : Visibility.Collapsed;
        // The Logitech controls stay hidden until LeerLogitech_Click reads the mouse successfully,
        // so old values from another accessory never show.
        ControlesLogitech.Visibility = Visibility.Collapsed;
        EstadoLogitech.Text = "";
        if (soft == null)
        {
            FuncionesMarca.Text = "Periférico genérico o sin software propio: sus ajustes son los de Windows (pestaña Ajustes).";
            BotonSoftwareMarca.Visibility = BotonPaginaMarca.Visibility = Visibility.Collapsed;
            LucesMarca.Text = "";
        }
        else
        {
            // A found shortcut decides the button's wording: "Abrir" when the program is already
            // installed, "Instalar" otherwise.
            var acceso = AccesoDirecto(soft.Programa);
            FuncionesMarca.Text = $"Con {soft.Programa}: {soft.Funciones}.";
            BotonSoftwareMarca.Content = acceso != null ? "Abrir " + soft.Programa : "Instalar " + soft.Programa;
            BotonSoftwareMarca.Visibility = BotonPaginaMarca.Visibility = Visibility.Visible;
            LucesMarca.Text = $"Si el {p.Tipo.ToLowerInvariant()} no aparece en Iluminación dinámica, sus luces se ajustan con {soft.Programa}.";
        }
        // Identificador hardware (VID:PID): ayuda a identificar el accesorio exacto.
        var ids = p.Clave.Contains(':') ? p.Clave.Split(':') : null;
        // Rebuilt as a new list each time so the bound view refreshes; for Clave "1234:ABCD" the
        // identifier row reads "VID 1234 · PID ABCD", and a Clave without a colon is shown as is.
        InfoPeriferico.ItemsSource = new List<Dato> {
            new("Tipo", p.Tipo),
            new("Marca", p.Software?.Marca ?? "No identificada"),
            new("Estado del driver", p.Estado),
            new("Conexión", p.Detalle.Length == 0 ? "Sin datos" : p.Detalle),
            new("Batería", p.Bateria is { } bat ? $"{bat} % informado por Windows" : "Windows no informa un porcentaje"),
            new("Identificador", ids != null ? "VID " + ids[0] + " · PID " + ids[1] : p.Clave),
        };
    }

    /// <summary>Resume qué boton se pulso (e.ChangedButton dice la fisica que cambió).</summary>
    private void ProbarBotonMouse(object sender, MouseButtonEventArgs e)
    {
        // Anything other than Left, Right, Middle or XButton1 is reported as "Lateral 2".
        string boton = e.ChangedButton switch
        {
            MouseButton.Left => "Izquierdo",
            MouseButton.Right => "Derecho",
            MouseButton.Middle => "Central",
            MouseButton.XButton1 => "Lateral 1",
            _ => "Lateral 2",
        };
        // Only a ClickCount of exactly 2 counts as a double click; a third quick click is reported
        // as a plain click.
        EstadoPruebaMouse.Text = boton + " · " + (e.ClickCount == 2 ? "Doble clic" : "Clic detectado");
        // Marked handled so the click does not bubble to parent elements of the test area.
        e.Handled = true;
    }

    private void ProbarRuedaMouse(object sender, MouseWheelEventArgs e)
    {
        // Only the sign of Delta is used; a zero delta would be reported as downward.
        EstadoPruebaMouse.Text = e.Delta > 0 ? "Rueda hacia arriba" : "Rueda hacia abajo";
        e.Handled = true;
    }

    private async void ProbarControl_Click(object sender, RoutedEventArgs e)
    {
        // Ignores clicks while a test is already running (the button is disabled) and when the
        // selection is not a controller.
        if (!ProbarControl.IsEnabled || _periferico is not { Tipo: "Control" } seleccionado)
            return;
        ProbarControl.IsEnabled = false;
        try
        {
            int? ranura = null;
            // Snapshot of the packet number for each active XInput slot; the slot whose packet
            // changes later is the one the user is touching.
            var previo = KitRendimiento.Servicios.ControlEntrada.Leer().ToDictionary(x => x.Ranura, x => x.Paquete);
            EstadoPruebaControl.Text = previo.Count == 0 ? "Windows no informa un control XInput activo." : "Pulsa un botón o mueve un stick.";
            // Polls at most 100 times with 100 ms pauses (about ten seconds), and stops early if
            // the selection changes or the page is hidden; with an empty snapshot it never starts.
            for (var i = 0; previo.Count > 0 && i < 100 && _periferico == seleccionado && VistaPerifericos.IsVisible; i++)
            {
                var lecturas = KitRendimiento.Servicios.ControlEntrada.Leer();
                // The slot is fixed on the first change and never reassigned; a slot missing from
                // the snapshot compares against the dictionary's default value, so a newly
                // connected controller counts as changed.
                ranura ??= lecturas.FirstOrDefault(x => previo.GetValueOrDefault(x.Ranura) != x.Paquete)?.Ranura;
                var lectura = lecturas.FirstOrDefault(x => x.Ranura == ranura);
                if (lectura != null)
                    EstadoPruebaControl.Text = lectura.Estado;
                await Task.Delay(100);
            }
        }
        catch (Exception ex)
        {
            EstadoPruebaControl.Text = "No se pudo probar el control. " + ex.Message;
        }
        finally
        {
            // Re-enabled in every outcome, so a failure in Leer does not lock the button.
            ProbarControl.IsEnabled = true;
        }
    }

    /// <summary>Busca el acceso directo del programa en los Menús de inicio (el primero en las carpetas del sistema, luego en las del usuario).</summary>
    private static string? AccesoDirecto(string programa)
    {
        var carpetas = new[] { Environment.SpecialFolder.CommonStartMenu, Environment.SpecialFolder.StartMenu };
        // Words of one character are dropped; for "Logitech G HUB" the words are "Logitech" and
        // "HUB".
        var palabras = programa.Split(' ').Where(x => x.Length > 1).ToArray();
        // The all-users Start menu is searched before the current user's, and the first match
        // wins.
        foreach (var carpeta in carpetas.Select(Environment.GetFolderPath))
        {
            try
            {
                // First an exact, case-insensitive name match; failing that, any shortcut whose
                // name contains every word but the first, which for "Logitech G HUB" means any
                // name containing "HUB". With fewer than two words the fallback matches nothing.
                var acceso = Directory.EnumerateFiles(carpeta, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                    .FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).Equals(programa, StringComparison.OrdinalIgnoreCase))
                    ?? Directory.EnumerateFiles(carpeta, "*.lnk", new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true })
                        .FirstOrDefault(f => palabras.Skip(1).All(w => Path.GetFileNameWithoutExtension(f).Contains(w, StringComparison.OrdinalIgnoreCase)) && palabras.Length > 1);
                if (acceso != null)
                    return acceso;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        return null;
    }

    /// <summary>Botón grande: abre el software si ya está; si no, lo descarga e instala al confirmar (con winget).</summary>
    private async void SoftwareMarca_Click(object sender, RoutedEventArgs e)
    {
        // The software is taken from the current selection at click time, not from when the button
        // was drawn.
        if (_periferico?.Software is not { } soft)
            return;
        var acceso = AccesoDirecto(soft.Programa);
        if (acceso != null)
        {
            // Shell execution is needed to launch a .lnk file.
            try { Process.Start(new ProcessStartInfo(acceso) { UseShellExecute = true }); }
            catch (Exception ex) { FuncionesMarca.Text = "No se pudo abrir " + soft.Programa + ". " + ex.Message; }
            return;
        }
        // Three paths in order: open an existing shortcut, install with winget after confirmation,
        // or fall back to the brand page.
        if (soft.Winget != null && KitRendimiento.Servicios.Descargas.HayWinget())
        {
            if (MessageBox.Show(this, "¿Instalar " + soft.Programa + "? Al instalar aceptas su licencia.", "Software de la marca", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
                return;
            // Disabled for the whole install so the same package is not requested twice.
            BotonSoftwareMarca.IsEnabled = false;
            try
            {
                var pedido = new KitRendimiento.Servicios.ProgramaCatalogo(soft.Programa, soft.Programa, "Periféricos", "", soft.Winget, soft.Programa, null, null, soft.Pagina);
                // The Progress object is created on the UI thread, so its callback updates
                // FuncionesMarca there while the install runs.
                var resultado = await KitRendimiento.Servicios.Descargas.Instalar(pedido, new Progress<string>(t => FuncionesMarca.Text = soft.Programa + ": " + t), CancellationToken.None);
                // Redraws the accessory so the brand button switches to "Abrir" once a shortcut
                // exists, then shows the installer's result over the description.
                if (_periferico != null)
                    MostrarPeriferico(_periferico);
                FuncionesMarca.Text = resultado;
            }
            catch (Exception ex) { FuncionesMarca.Text = "No se pudo instalar " + soft.Programa + ". " + ex.Message; }
            finally { BotonSoftwareMarca.IsEnabled = true; }
            return;
        }
        // Sin winget o sin catálogo para esta marca: la página oficial.
        await AbrirInterno(soft.Programa, soft.Pagina);
    }

    private async void PaginaMarca_Click(object sender, RoutedEventArgs e)
    {
        if (_periferico?.Software is { } soft)
            await AbrirInterno(soft.Programa, soft.Pagina);
    }

    /// <summary>Lee del mouse los DPI y la frecuencia que declara y los muestra en las listas.</summary>
    private async void LeerLogitech_Click(object sender, RoutedEventArgs e)
    {
        if (_periferico == null)
            return;
        LeerLogitech.IsEnabled = false;
        EstadoLogitech.Text = "Leyendo el mouse…";
        try
        {
            // The PID is the part after the colon in Clave; the device is opened by that PID
            // first, then with no PID as a fallback.
            var pid = _periferico.Clave.Contains(':') ? _periferico.Clave.Split(':')[1] : null;
            // Opening and reading the HID device run on a worker thread so the window stays
            // responsive; the handle is disposed inside that work.
            var est = await Task.Run(async () =>
            {
                using var hid = LogitechHidpp.Abrir(pid) ?? LogitechHidpp.Abrir(null)
                    ?? throw new InvalidOperationException("Este mouse no responde a los ajustes directos. Usa G HUB.");
                return await hid.Leer();
            });
            DpiLogitech.ItemsSource = est.DpisPermitidos;
            // When the current DPI is not among the allowed values, no entry is selected instead
            // of an unlisted one.
            DpiLogitech.SelectedItem = est.DpisPermitidos.Contains(est.Dpi) ? est.Dpi : null;
            // Rates are listed as text like "1000 Hz"; AplicarLogitech_Click parses the number
            // back from the part before the space.
            FrecuenciaLogitech.ItemsSource = est.FrecuenciasHz.Select(f => f + " Hz").ToArray();
            FrecuenciaLogitech.SelectedItem = est.FrecuenciaHz is { } hz ? hz + " Hz" : null;
            DpiLogitech.IsEnabled = est.DpisPermitidos.Length > 0;
            FrecuenciaLogitech.IsEnabled = est.FrecuenciasHz.Length > 0;
            ControlesLogitech.Visibility = Visibility.Visible;
            EstadoLogitech.Text = est.Nombre + ": " + est.Dpi + " DPI" + (est.FrecuenciaHz is { } freq ? " · " + freq + " Hz" : "");
        }
        catch (Exception ex)
        {
            // A cancellation is treated as the mouse not answering; any other error shows its own
            // message.
            EstadoLogitech.Text = ex is OperationCanceledException ? "El mouse no respondió." : ex.Message;
        }
        finally
        {
            LeerLogitech.IsEnabled = true;
        }
    }

    /// <summary>Escribe el DPI y la frecuencia elegidos: quedan guardados en el mouse.</summary>
    private async void AplicarLogitech_Click(object sender, RoutedEventArgs e)
    {
        if (_periferico == null)
            return;
        // The DPI list holds boxed ints, so no selection gives null and the DPI is left unchanged.
        var dpi = DpiLogitech.SelectedItem as int?;
        var fr = FrecuenciaLogitech.SelectedItem as string;
        // "1000 Hz" splits to "1000" and parses to 1000; no selection or unparsable text leaves
        // the rate unchanged.
        int? hz = fr != null && int.TryParse(fr.Split(' ')[0], out var v) ? v : null;
        try
        {
            var pid = _periferico.Clave.Contains(':') ? _periferico.Clave.Split(':')[1] : null;
            // The device is reopened for each write instead of reusing the handle from the read,
            // with the same PID-then-any fallback.
            await Task.Run(async () =>
            {
                using var hid = LogitechHidpp.Abrir(pid) ?? LogitechHidpp.Abrir(null) ?? throw new InvalidOperationException("El mouse ya no está conectado.");
                if (dpi is { } d) await hid.CambiarDpi(d);
                if (hz is { } h) await hid.CambiarFrecuencia(h);
            });
            EstadoLogitech.Text = $"Aplicado: {dpi} DPI" + (hz != null ? $" · {hz} Hz" : "") + ".";
        }
        catch (Exception ex)
        {
            EstadoLogitech.Text = "No se pudo aplicar. " + ex.Message;
        }
    }

    /// <summary>Llena los controles con los ajustes leídos (sin avisar de los cambios).</summary>
    private void MostrarAjustesPerifericos(KitRendimiento.Servicios.ValoresPerifericos v)
    {
        VelocidadPuntero.Value = v.Velocidad;
        LineasRueda.Value = v.Rueda;
        DobleClic.Value = v.DobleClic;
        RetrasoTeclado.Value = v.RetrasoTeclado;
        RepeticionTeclado.Value = v.RepeticionTeclado;
        PrecisionPuntero.IsChecked = v.Precision;
        MouseZurdo.IsChecked = v.Zurdo;
        // Restore is only offered while original values are saved in the configuration.
        RestaurarPerifericos.IsEnabled = KitRendimiento.Servicios.Config.Actual.PerifericosOriginal != null;
    }

    private void CargarAjustesPerifericos()
    {
        try { MostrarAjustesPerifericos(KitRendimiento.Servicios.AjustesPerifericos.Leer()); }
        catch (Exception ex) { EstadoAjustesPerifericos.Text = "No se pudieron leer los ajustes. " + ex.Message; }
    }

    /// <summary>
    /// Slider values are truncated to int; unchecked and indeterminate check boxes both count as
    /// false.
    /// </summary>
    private KitRendimiento.Servicios.ValoresPerifericos LeidosDePantalla() => new(
        (int)VelocidadPuntero.Value, PrecisionPuntero.IsChecked == true, (int)LineasRueda.Value,
        (int)DobleClic.Value, MouseZurdo.IsChecked == true, (int)RetrasoTeclado.Value,
        (int)RepeticionTeclado.Value);

    /// <summary>Aplica unos ajustes; la primera vez guarda los de entonces para poder restaurar.</summary>
    private void AplicarPerifericos(KitRendimiento.Servicios.ValoresPerifericos nuevos, string mensaje)
    {
        try
        {
            // Only the first apply stores the pre-change values and saves them to disk, so later
            // applies never overwrite the point that restore goes back to.
            if (KitRendimiento.Servicios.Config.Actual.PerifericosOriginal == null)
            {
                KitRendimiento.Servicios.Config.Actual.PerifericosOriginal = KitRendimiento.Servicios.AjustesPerifericos.Leer();
                KitRendimiento.Servicios.Config.Actual.Guardar();
            }
            KitRendimiento.Servicios.AjustesPerifericos.Aplicar(nuevos);
            // Reads the values back after applying, so the controls show what Windows actually
            // kept rather than what was requested.
            MostrarAjustesPerifericos(KitRendimiento.Servicios.AjustesPerifericos.Leer());
            EstadoAjustesPerifericos.Text = mensaje;
        }
        catch (Exception ex) { EstadoAjustesPerifericos.Text = "No se pudo aplicar. " + ex.Message; }
    }

    private void AplicarPerifericos_Click(object sender, RoutedEventArgs e)
        => AplicarPerifericos(LeidosDePantalla(), "Ajustes aplicados.");

    /// <summary>Prepara mouse y teclado para jugar, sin tocar la sensibilidad del mouse.</summary>
    private void PerifericosParaJugar_Click(object sender, RoutedEventArgs e)
        => AplicarPerifericos(KitRendimiento.Servicios.AjustesPerifericos.ParaJugar(LeidosDePantalla()),
            "Listo para jugar: sin aceleración, velocidad 1:1 y teclado con respuesta rápida. La sensibilidad se ajusta con el DPI del mouse o dentro del juego.");

    private void RestaurarPerifericos_Click(object sender, RoutedEventArgs e)
    {
        var original = KitRendimiento.Servicios.Config.Actual.PerifericosOriginal;
        if (original == null)
            return;
        try
        {
            // The saved originals are cleared only after they apply without error; if applying
            // throws, they stay available for another try.
            KitRendimiento.Servicios.AjustesPerifericos.Aplicar(original);
            KitRendimiento.Servicios.Config.Actual.PerifericosOriginal = null;
            KitRendimiento.Servicios.Config.Actual.Guardar();
            MostrarAjustesPerifericos(KitRendimiento.Servicios.AjustesPerifericos.Leer());
            EstadoAjustesPerifericos.Text = "Volvió a como estaba.";
        }
        catch (Exception ex) { EstadoAjustesPerifericos.Text = "No se pudo restaurar. " + ex.Message; }
    }

    private void AbrirHerramientaPeriferico_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: string lugar })
            return;
        try
        {
            // The sound and game-controller panels are launched through control.exe;
            // "mmsys.cpl,,1" opens the sound panel at tab index 1. Any other target goes to
            // AbrirSistema.
            if (lugar == "mmsys")
                Process.Start(new ProcessStartInfo("control.exe", "mmsys.cpl,,1") { UseShellExecute = true });
            else if (lugar == "joy.cpl")
                Process.Start(new ProcessStartInfo("control.exe", "joy.cpl") { UseShellExecute = true });
            else
                AbrirSistema(lugar);
        }
        catch (Exception ex) { EstadoPerifericos.Text = "No se pudo abrir. " + ex.Message; }
    }

    private async Task<Medicion?> MedirPuntaje(string momento)
    {
        // Returns null without measuring while another measurement is running or while App.Captura
        // is set.
        if (_midiendoPuntaje || App.Captura != null)
            return null;
        _midiendoPuntaje = true;
        MedirPuntajeBoton.IsEnabled = false;
        try
        {
            // The profile is read on the UI thread before the work starts, and the Progress
            // callback brings status text back to the UI thread.
            var perfil = Config.Actual.Perfil;
            var progreso = new Progress<string>(t => EstadoPuntaje.Text = t);
            var medicion = await Task.Run(() => Puntaje.Medir(momento, perfil, progreso));
            // A failed save only reports the error; the measurement is still shown and returned.
            try { Puntaje.Guardar(medicion); }
            catch (Exception ex) { EstadoPuntaje.Text = "No se pudo guardar la medición. " + ex.Message; }
            MostrarPuntaje();
            return medicion;
        }
        catch (Exception ex)
        {
            EstadoPuntaje.Text = "No se pudo medir. " + ex.Message;
            return null;
        }
        finally
        {
            // Reset in every outcome so the next measurement can start even after an exception.
            _midiendoPuntaje = false;
            MedirPuntajeBoton.IsEnabled = true;
        }
    }

    private async void MedirPuntaje_Click(object sender, RoutedEventArgs e)
        => await MedirPuntaje("Medición manual");
}
