using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using KitRendimiento.Servicios;

namespace KitRendimiento;

public partial class MainWindow
{
    /// <summary>
    /// Frees memory off the UI thread and reports the result. If RAM is still at 85 % or more
    /// afterwards, it lists open application windows in a modal dialog and asks the ones the user
    /// selects to close.
    /// </summary>
    async Task LiberarMemoria()
    {
        EstadoRevisionAvisos.Text = "Liberando memoria…";
        // The work runs on the thread pool so the window stays responsive. Control returns here on
        // the UI thread, which is why the TextBlock can be updated directly afterwards.
        Liberacion r = await Task.Run(Memoria.LiberarAhora);
        // Liberados is divided by 1024 twice, so it is shown in megabytes. For example,
        // 314,572,800 gives "300 MB".
        EstadoRevisionAvisos.Text = $"Memoria liberada: {r.Liberados / 1024.0 / 1024.0:0} MB. " +
            $"RAM en uso: {r.UsoDespues:0} %." +
            (r.EnEsperaVaciada ? "" : " Con permisos de administrador también se vacía la memoria en espera.");
        // DateTime.MinValue is earlier than any real time, so any check of _proximosAvisos against
        // the clock treats it as already due after memory changes.
        _proximosAvisos = DateTime.MinValue;

        // The check uses the unrounded value. For example, 84.6 prints as "85 %" above but still
        // returns here, because 84.6 < 85.
        if (r.UsoDespues < 85) return;

        // Tras liberar, sigue alta: qué cerrar queda en sus manos.
        AplicacionAbierta[] apps = await Task.Run(Memoria.Leer);
        // An empty list ends the flow with a message instead of opening an empty dialog.
        if (apps.Length == 0)
        {
            EstadoRevisionAvisos.Text = "No se encontraron ventanas de aplicaciones que se puedan cerrar.";
            return;
        }
        ListBox lista = new()
        {
            ItemsSource = apps, DisplayMemberPath = "Etiqueta",
            SelectionMode = SelectionMode.Extended, MinHeight = 180,
        };
        AutomationProperties.SetName(lista, "Aplicaciones que puedes cerrar para liberar memoria");
        Button aceptar = new() { Content = "Solicitar cierre", IsEnabled = false, IsDefault = true, Margin = new Thickness(0, 9, 8, 0), Style = (Style)FindResource("Boton") };
        Button cancelar = new() { Content = "Cancelar", IsCancel = true, Style = (Style)FindResource("BotonSecundario"), Margin = new Thickness(0, 9, 0, 0) };
        DockPanel panel = new() { Margin = new Thickness(16) };
        TextBlock aviso = new()
        {
            Text = $"La RAM sigue al {r.UsoDespues:0} %. Cierra las aplicaciones que no estés usando. Guarda tu trabajo si alguna lo pide.",
            Style = (Style)FindResource("Suave"), Margin = new Thickness(0, 0, 0, 8),
        };
        DockPanel.SetDock(aviso, Dock.Top);
        WrapPanel botones = new();
        botones.Children.Add(aceptar);
        botones.Children.Add(cancelar);
        DockPanel.SetDock(botones, Dock.Bottom);
        panel.Children.Add(aviso);
        panel.Children.Add(botones);
        panel.Children.Add(lista);
        Window dialogo = new()
        {
            Owner = this, Title = "Liberar memoria", Width = 540, Height = 410,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, Content = panel,
            ShowInTaskbar = false,
        };
        // "Solicitar cierre" starts disabled and is enabled only while at least one item is
        // selected. A disabled default button does not react to Enter, so nothing can be confirmed
        // with an empty selection.
        lista.SelectionChanged += (_, _) => aceptar.IsEnabled = lista.SelectedItems.Count > 0;
        dialogo.Loaded += (_, _) => lista.Focus();
        aceptar.Click += (_, _) => dialogo.DialogResult = true;
        // ShowDialog returns false or null when the dialog is cancelled or closed. Only a true
        // DialogResult, set by the accept button, continues.
        if (dialogo.ShowDialog() != true) return;

        AplicacionAbierta[] seleccion = lista.SelectedItems.Cast<AplicacionAbierta>().ToArray();
        // All close requests run concurrently, and the results that are true are counted. For
        // example, with 3 selected apps and results true, false, true, the message reads "2
        // aplicaciones cerradas. 1 siguen abiertas…".
        int cerradas = (await Task.WhenAll(seleccion.Select(Memoria.SolicitarCierre))).Count(x => x);
        EstadoRevisionAvisos.Text = $"{cerradas} aplicaciones cerradas. " +
            $"{seleccion.Length - cerradas} siguen abiertas o esperan confirmación.";
        _proximosAvisos = DateTime.MinValue;
    }

    void AbrirAlmacenamientoWindows_Click(object sender, RoutedEventArgs e) => AbrirSistema("ms-settings:storagesense");

    // ---- Modo juego ----

    void PrepararOpcionesModoJuego()
    {
        Config c = Config.Actual;
        OpcionFrenarFondo.IsChecked = c.FrenarFondo;
        OpcionPausarWindows.IsChecked = c.PausarWindowsAlJugar;
        OpcionContadorFps.IsChecked = c.ContadorFps;
        _nucleosPreferidos = SesionJuego.NucleosPreferidos();
        // If no preferred cores were found, the option is unchecked and disabled even when the
        // saved config asks for it.
        OpcionNucleos.IsChecked = c.NucleosRendimiento && _nucleosPreferidos is not null;
        OpcionNucleos.IsEnabled = _nucleosPreferidos is not null;
        TextoOpcionNucleos.Text = _nucleosPreferidos is { } n ? $"Juego en los núcleos más rápidos ({n.Etiqueta})" : "Núcleos más rápidos: tu procesador no lo necesita";
        TextoOpcionPausar.Text = App.EsAdmin ? "Pausar Windows Update y frenar la indexación" :
            "Pausar Windows Update e indexación (abre como administrador)";
        OpcionPausarWindows.IsEnabled = App.EsAdmin;
        MostrarCerrarAlJugar();
        // Each call adds another Tick handler to _relojContador.
        _relojContador.Tick += (_, _) => PintarContador();
        // The flag is set only after the checkboxes are filled. Setting IsChecked above can raise
        // the click handler, and OpcionModoJuego_Click ignores those events until this point.
        _opcionesModoJuegoListas = true;
        // A PausaJuego still in the config is state saved by ModoJuegoAutomatico and never
        // cleared. It is restored in the background, and the returned task is discarded.
        if (c.PausaJuego != null) _ = Task.Run(RecuperarPausaJuego);
    }

    void MostrarCerrarAlJugar()
    {
        List<string> rutas = Config.Actual.CerrarAlJugar;
        ResumenCerrarAlJugar.Text = rutas.Count == 0 ? "Cerrar programas al jugar: ninguno elegido" :
            "Cerrar al jugar: " + string.Join(", ", rutas.Select(System.IO.Path.GetFileNameWithoutExtension));
    }

    async void OpcionModoJuego_Click(object sender, RoutedEventArgs e)
    {
        // This skips events raised while PrepararOpcionesModoJuego sets the initial IsChecked
        // values, so loading the options does not save them straight back.
        if (!_opcionesModoJuegoListas) return;
        Config c = Config.Actual;
        c.FrenarFondo = OpcionFrenarFondo.IsChecked == true;
        c.NucleosRendimiento = OpcionNucleos.IsChecked == true;
        c.PausarWindowsAlJugar = OpcionPausarWindows.IsChecked == true;
        // The download prompt appears only when this very checkbox has just been checked, the app
        // is elevated and the FPS engine is missing.
        if (sender == OpcionContadorFps && OpcionContadorFps.IsChecked == true && App.EsAdmin && !PruebaJuego.TieneMotor)
        {
            if (MessageBox.Show(this, "El contador usa PresentMon de Intel. NexCore lo descarga de GitHub y verifica su SHA-256. ¿Continuar?",
                "Contador de FPS", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            {
                OpcionContadorFps.IsChecked = false;
            }
            else
            {
                try { EstadoEquipoJuego.Text = "Descargando PresentMon…"; await PruebaJuego.Preparar(); EstadoEquipoJuego.Text = "PresentMon listo."; }
                catch (Exception ex) { EstadoEquipoJuego.Text = "No se pudo descargar PresentMon. " + ex.Message; OpcionContadorFps.IsChecked = false; }
            }
        }
        c.ContadorFps = OpcionContadorFps.IsChecked == true;
        if (sender == OpcionContadorFps && c.ContadorFps && !App.EsAdmin)
            EstadoEquipoJuego.Text = "Sin administrador el contador muestra uso y temperatura, pero no los FPS.";
        // A save failure is only reported. The in-memory Config keeps the new values for the rest
        // of the run.
        try { c.Guardar(); } catch (Exception ex) { EstadoEquipoJuego.Text = "No se pudo guardar. " + ex.Message; }
        // Si ya hay juego, se aplica sin esperar al próximo Tick.
        if (_juegosActivos.Any())
        {
            // A game may already be running. In that case the counter is started or stopped right
            // away, and starting is guarded so a second window is never opened.
            if (c.ContadorFps && _ventanaContador == null) IniciarContador();
            else if (!c.ContadorFps) DetenerContador();
        }
    }

    /// <summary>Elige qué programas se cierran al abrir un juego y se vuelven a abrir al cerrarlo.</summary>
    void ElegirCerrarAlJugar_Click(object sender, RoutedEventArgs e)
    {
        List<string> elegidos = Config.Actual.CerrarAlJugar;
        // Los que están abiertos ahora primero; luego añadidos antes y ya no abiertos.
        IEnumerable<(string Nombre, string Ruta)> abiertas = SesionJuego.AplicacionesAbiertas()
            .Where(a => !_juegosActivos.Any(j => j.Procesos.Contains(System.IO.Path.GetFileNameWithoutExtension(a.Ruta),
                StringComparer.OrdinalIgnoreCase)));
        // Saved paths that are not currently open are appended after the open ones, named from
        // their file name. This keeps earlier choices visible so they can be unticked.
        List<(string Nombre, string Ruta)> lista = abiertas.Concat(elegidos
            .Where(g => !abiertas.Any(a => a.Ruta.Equals(g, StringComparison.OrdinalIgnoreCase)))
            .Select(g => (System.IO.Path.GetFileNameWithoutExtension(g), g))).ToList();

        StackPanel cajas = new();
        // Tag carries the full path that is saved. Content shows only the name.
        foreach ((string nombre, string ruta) in lista)
            cajas.Children.Add(new CheckBox { Content = nombre, Tag = ruta, ToolTip = ruta, Margin = new Thickness(0, 0, 0, 6),
                IsChecked = elegidos.Contains(ruta, StringComparer.OrdinalIgnoreCase) });
        // With nothing to list, only a hint is shown. Pressing Guardar then saves an empty list.
        if (lista.Count == 0)
            cajas.Children.Add(new TextBlock { Text = "Abre los programas que quieras cerrar al jugar y vuelve a esta ventana.", TextWrapping = TextWrapping.Wrap });

        Button aceptar = new() { Content = "Guardar", IsDefault = true, Style = (Style)FindResource("Boton"), Margin = new Thickness(0, 0, 8, 0) };
        Button cancelar = new() { Content = "Cancelar", IsCancel = true, Style = (Style)FindResource("BotonSecundario") };
        WrapPanel botones = new() { Margin = new Thickness(0, 12, 0, 0) };
        botones.Children.Add(aceptar);
        botones.Children.Add(cancelar);
        StackPanel panel = new() { Margin = new Thickness(18) };
        panel.Children.Add(new TextBlock { Text = "Se cierran al abrir un juego y se vuelven a abrir al cerrarlo. Guarda tu trabajo antes de jugar: si un programa no se cierra en 5 s, se termina.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        panel.Children.Add(new ScrollViewer { Content = cajas, MaxHeight = 320, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        panel.Children.Add(botones);
        Window dialogo = new()
        {
            Owner = this, Title = "Cerrar programas al jugar", Width = 440, SizeToContent = SizeToContent.Height,
            ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = panel, ShowInTaskbar = false, Background = Background, Foreground = Foreground,
        };
        aceptar.Click += (_, _) => dialogo.DialogResult = true;
        if (dialogo.ShowDialog() != true) return;
        // elegidos is the same List instance as Config.Actual.CerrarAlJugar, so it is changed in
        // place. This copy lets it be rolled back.
        List<string> antes = elegidos.ToList();
        elegidos.Clear();
        elegidos.AddRange(cajas.Children.OfType<CheckBox>().Where(x => x.IsChecked == true).Select(x => (string)x.Tag));
        try { Config.Actual.Guardar(); }
        catch (Exception ex) { elegidos.Clear(); elegidos.AddRange(antes); EstadoEquipoJuego.Text = "No se pudo guardar. " + ex.Message; }
        MostrarCerrarAlJugar();
    }

    /// <summary>
    /// Each process name is queried once, even if several games share it, and one name can match
    /// several PIDs. Every Process object is disposed once its Id is read.
    /// </summary>
    static int[] PidsDe(IEnumerable<Juego> juegos) => juegos.SelectMany(j => j.Procesos)
        .Distinct(StringComparer.OrdinalIgnoreCase)
        .SelectMany(n => System.Diagnostics.Process.GetProcessesByName(n).Select(p => { int id = p.Id; p.Dispose(); return id; })).ToArray();

    async Task ModoJuegoAutomatico()
    {
        // Se trabaja sobre una copia de la lista de juegos.
        Dictionary<string, Juego> juegos = _juegosActivos.ToDictionary(j => j.Id);
        if (juegos.Count == 0)
        {
            _juegosConModo.Clear();
            await TerminarSesionJuego();
            return;
        }
        if (!Config.Actual.ModoJuegoAuto) return;
        // Only games not yet in _juegosConModo are tuned. They are marked before the await, so a
        // concurrent pass does not pick them up again.
        Juego[] nuevos = juegos.Values.Where(j => !_juegosConModo.Contains(j.Id)).ToArray();
        if (nuevos.Length == 0) return; // los que siguen abiertos conservan sus ajustes
        foreach (Juego j in nuevos) _juegosConModo.Add(j.Id);
        // A saved PausaJuego means a previous session's pause was never restored, so no second
        // pause is taken.
        bool primero = _sesionJuego is null && Config.Actual.PausaJuego is null;
        Config c = Config.Actual;
        // The "stream" profile gets AboveNormal, and every other profile gets High.
        ProcessPriorityClass clase = c.Perfil == "stream" ? ProcessPriorityClass.AboveNormal : ProcessPriorityClass.High;
        (uint[] Cpus, string Etiqueta)? nucleos = c.NucleosRendimiento ? _nucleosPreferidos : null;

        (List<string> hechos, int[] pidsJuegos) = await Task.Run(() =>
        {
            List<string> hecho = [];
            int[] pids = PidsDe(nuevos);
            int prioridades = 0, fijados = 0;
            foreach (int pid in pids)
            {
                // A process can exit or deny access between listing and opening it. Those expected
                // errors are skipped, and only successes are counted.
                try { using var p = System.Diagnostics.Process.GetProcessById(pid); p.PriorityClass = clase; prioridades++; }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException) { }
            }
            if (prioridades > 0) hecho.Add(clase == ProcessPriorityClass.High ? "prioridad alta" : "prioridad sobre lo normal");
            if (nucleos is (var cpus, var etiqueta))
            {
                foreach (int pid in pids) if (SesionJuego.AsignarNucleos(pid, cpus)) fijados++;
                if (fijados > 0) hecho.Add("en los núcleos más rápidos (" + etiqueta + ")");
            }
            // Si la RAM ya marca apuro, descarga lo que se puede.
            if (Memoria.Estado().Porcentaje >= 70)
            {
                Liberacion ram = Memoria.LiberarAhora();
                // Integer division truncates. For example, 157,810,688 bytes gives 150 MB.
                hecho.Add($"{ram.Liberados / 1024 / 1024} MB de RAM liberados");
            }
            // The previous plan is stored only if none is stored yet. Later games in the same
            // session then cannot overwrite the plan that must be restored.
            if (c.PlanAntesDeJugar is null)
            {
                string? antes = Optimizacion.ActivarPlanTemporal();
                if (antes != null) { c.PlanAntesDeJugar = antes; hecho.Add("energía al máximo"); }
            }
            if (primero)
            {
                // Solo con el primer juego de la sesión.
                PausaJuego pausa = new();
                // The pause is put into the config and saved before anything is paused or closed.
                // If the app stops midway, PrepararOpcionesModoJuego finds it at the next start
                // and runs RecuperarPausaJuego.
                c.PausaJuego = pausa;
                try { c.Guardar(); } catch { }
                if (c.PausarWindowsAlJugar && App.EsAdmin)
                {
                    try { hecho.AddRange(SesionJuego.PausarWindows(pausa)); }
                    catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException) { }
                }
                if (c.CerrarAlJugar.Count > 0)
                {
                    List<string> cerrados = SesionJuego.CerrarProgramas(c.CerrarAlJugar, pausa);
                    if (cerrados is { Count: > 0 })
                        hecho.Add(string.Join(", ", cerrados) + " " + (cerrados.Count == 1 ? "cerrado" : "cerrados"));
                }
            }
            // This saves again so PlanAntesDeJugar and whatever PausarWindows and CerrarProgramas
            // recorded in the pause are persisted.
            try { c.Guardar(); } catch { }
            return (hecho, pids);
        });

        // The session is created on the UI thread after the background work ends. Games added
        // later only contribute their PIDs, and the session keeps the settings it was created
        // with.
        if (_sesionJuego is null)
            _sesionJuego = new SesionJuego(pidsJuegos) { FrenarProgramas = c.FrenarFondo, FrenarWindows = c.PausarWindowsAlJugar && App.EsAdmin, PrioridadJuego = clase };
        else
            _sesionJuego.AgregarJuego(pidsJuegos);
        if (c.FrenarFondo) hechos.Add("programas de fondo vigilados");
        if (_sesionJuego.FrenarWindows) hechos.Add("indexación frenada");
        // El contador arranca una sola vez aunque se añadan juegos.
        if (c.ContadorFps && _ventanaContador == null) IniciarContador();
        EstadoEquipoJuego.Text = "Modo juego activo en " + string.Join(", ", nuevos.Select(j => j.Nombre)) +
            (hechos.Count > 0 ? ": " + string.Join(", ", hechos) + "." : ".");
    }

    async Task VigilarSesionJuego()
    {
        // The session is read into a local. TerminarSesionJuego can set the field to null during
        // the await, and the local keeps this pass on one object.
        SesionJuego? sesion = _sesionJuego;
        if (sesion is null || !_juegosActivos.Any()) return;
        string[] nombres = _juegosActivos.SelectMany(j => j.Procesos).ToArray();
        int antes = sesion.Frenados;
        await Task.Run(() => sesion.Vigilar(nombres));
        // The config is written only when the number of throttled programs changed, not on every
        // watch cycle.
        if (sesion.Frenados != antes) // se guarda solo si cambió
        {
            if (Config.Actual.PausaJuego is { } pausa)
            {
                pausa.Frenados = sesion.Lista;
                try { Config.Actual.Guardar(); } catch { }
            }
        }
        // A message is shown only when the count grew, not when it shrank.
        if (sesion.Frenados > antes)
            EstadoEquipoJuego.Text = "Modo juego: frenados en segundo plano " + string.Join(", ", sesion.NombresFrenados) + ".";
        // Si el .exe con el que se abrió el contador se cerró, se reengancha.
        if (_contador is { } cf && _ventanaContador != null)
        {
            bool cerrado;
            // GetProcessById throws ArgumentException when no process has that PID, and that case
            // is treated as closed.
            try { using var pr = System.Diagnostics.Process.GetProcessById(cf.Pid); cerrado = pr.HasExited; }
            catch (ArgumentException) { cerrado = true; }
            // The counter is restarted so it attaches to whatever process the game is running now.
            if (cerrado) { DetenerContador(); IniciarContador(); }
        }
    }

    async Task TerminarSesionJuego()
    {
        DetenerContador();
        SesionJuego? sesion = _sesionJuego;
        // The field is cleared before the await, so VigilarSesionJuego and ModoJuegoAutomatico see
        // no session while the restore runs.
        _sesionJuego = null;
        // Whether anything was active is captured before the restore runs, so the message is shown
        // only if a session, a pending pause or a saved plan existed.
        bool habia = sesion != null || Config.Actual.PausaJuego != null || Config.Actual.PlanAntesDeJugar != null;
        // Soltar runs before RecuperarPausaJuego, both on the thread pool. The power plan is
        // restored afterwards on the UI thread.
        await Task.Run(() => { sesion?.Soltar(); RecuperarPausaJuego(); });
        RestaurarPlanJuego();
        if (habia) EstadoEquipoJuego.Text = "Juego cerrado: todo volvió como estaba.";
    }
}
