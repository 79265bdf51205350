/*
 * Lets the user apply and undo batches of tweaks, switch startup programs and scheduled tasks on
 * or off, pick a usage profile, and list peripherals. Batch work runs through EjecutarOptimizacion
 * and is skipped while _ocupadoOptimizacion is set. Task and peripheral loads use their own flags,
 * _cargandoTareas and _leyendoPerifericos, so they are not read twice at once. Tweak ids are
 * written to Config.Actual.AjustesDesdeInicio before anything changes, and
 * ActualizarListaRestauracion later drops ids that have no backup. That list is what RestaurarLote
 * walks in reverse.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using KitRendimiento.Servicios;

namespace KitRendimiento;

public partial class MainWindow : Window
{
    /// <summary>
    /// Returns how many tweaks ended up applied. It returns 0 without changing anything when an
    /// operation is running, no row qualifies, the user cancels, or the config cannot be saved.
    /// medirDespues lets a caller skip the score measurement that follows.
    /// </summary>
    async Task<int> AplicarLote(string nombre, IReadOnlyList<FilaAjuste> filas, bool medirDespues = true)
    {
        if (_ocupadoOptimizacion)
            return 0;
        // Rows already applied, already backed up, or not changeable are left out, so running the
        // same batch again only offers what is still pending.
        var candidatos = filas.Where(f => !f.Aplicado && !f.ConRespaldo && f.PuedeCambiar)
                              .Select(f => f.Ajuste).ToArray();
        if (candidatos.Length == 0)
        {
            EstadoOptimizacion.Text = "Los ajustes elegibles ya están aplicados o requieren permisos de administrador.";
            return 0;
        }

        var lista = string.Join("\n", candidatos.Select(a => "• " + a.Nombre));
        if (MessageBox.Show(this,
            "Se guardará un respaldo de cada cambio. Podrás restaurar estas mejoras desde Inicio.\n\n" + lista,
            "Aplicar mejoras", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return 0;
        // The ids are saved before any change is made, so the restore list already covers them
        // while the batch runs. Distinct keeps repeats out: a stored [a, b] plus candidates [b, c]
        // becomes [a, b, c].
        var config = Config.Actual;
        var anteriores = config.AjustesDesdeInicio;
        config.AjustesDesdeInicio = anteriores.Concat(candidatos.Select(a => a.Id)).Distinct().ToList();
        try { config.Guardar(); }
        catch (Exception ex)
        {
            // Putting the old list back keeps memory in line with what is on disk, since the save
            // failed.
            config.AjustesDesdeInicio = anteriores;
            EstadoOptimizacion.Text = "No se pudo preparar el registro de restauración. " + ex.Message;
            return 0;
        }
        var aplicados = new List<Ajuste>();
        // The closure fills aplicados, and the code after the await reads it, so the count and
        // reboot check only see what this batch really applied.
        Func<string> trabajo = () =>
        {
            var punto = Optimizacion.PuntoDeRestauracion("NorvoLio - " + nombre);
            var fallos = new List<string>();
            var lote = HistorialAjustes.Aplicar(nombre, candidatos);
            // A tweak counts as applied only if its change record has that id and the state
            // "Aplicado". Failed or skipped entries are left out here and reported through fallos.
            aplicados.AddRange(candidatos.Where(a => lote.Cambios.Any(c => c.Id == a.Id && c.Estado == "Aplicado")));
            fallos.AddRange(lote.Cambios.Where(c => c.Error != null).Select(c => c.Nombre + ": " + c.Error));
            var partes = new List<string> { $"{aplicados.Count} ajustes aplicados.", punto };
            // Tweaks that share a Reinicio value go on one line. For example, two tweaks with
            // "reiniciar" give a single "Requieren reiniciar: X, Y."
            foreach (var grupo in aplicados.Where(a => a.Reinicio != null).GroupBy(a => a.Reinicio!))
                partes.Add($"Requieren {grupo.Key}: {string.Join(", ", grupo.Select(a => a.Nombre))}.");
            // Counts pending rows that need elevation while the app is not running as
            // administrator, so the summary explains why they were not offered.
            int necesitanAdmin = filas.Count(f => !f.Aplicado && !f.ConRespaldo && f.Ajuste.NecesitaAdmin && !App.EsAdmin);
            if (necesitanAdmin > 0) partes.Add($"{necesitanAdmin} ajustes necesitan administrador.");
            partes.AddRange(fallos);
            return string.Join(Environment.NewLine, partes);
        };
        await EjecutarOptimizacion(trabajo, "Aplicando ajustes",
            $"{candidatos.Length} {(candidatos.Length == 1 ? "cambio" : "cambios")}. Primero se crea un punto de restauración y un respaldo de cada uno; en equipos lentos tarda un par de minutos.");
        // Only the value "reiniciar" stores a reboot reminder. Other Reinicio values only show up
        // in the summary text.
        if (aplicados.Any(a => a.Reinicio == "reiniciar"))
            RegistrarReinicio();
        ActualizarListaRestauracion();
        if (medirDespues && aplicados.Count > 0)
            MedirPuntaje("Después de aplicar: " + nombre);
        return aplicados.Count;
    }

    /// <summary>
    /// Keeps only the ids that Respaldo.Cargar still has backups for. Then it resets
    /// _proximosAvisos, even if loading or saving failed.
    /// </summary>
    void ActualizarListaRestauracion()
    {
        try
        {
            var disponibles = Respaldo.Cargar();
            Config.Actual.AjustesDesdeInicio = Config.Actual.AjustesDesdeInicio
                .Where(disponibles.ContainsKey).ToList();
            Config.Actual.Guardar();
        }
        catch (Exception ex) { EstadoRevisionAvisos.Text = "No se pudo actualizar la lista de restauración. " + ex.Message; }
        _proximosAvisos = DateTime.MinValue;
    }

    void RegistrarReinicio()
    {
        Config.Actual.ReinicioSolicitadoEn = DateTime.UtcNow;
        try { Config.Actual.Guardar(); }
        catch (Exception ex) { EstadoOptimizacion.Text += " No se pudo guardar el recordatorio. " + ex.Message; }
        _proximosAvisos = DateTime.MinValue;
    }

    /// <summary>
    /// The history is copied before the work starts. It is undone newest first, so a later tweak is
    /// reverted before an earlier one it may have stacked on. Ids without a backup are skipped
    /// quietly. Ids missing from the catalogue, and undo errors, are listed in the message, joined
    /// by spaces.
    /// </summary>
    async Task RestaurarLote()
    {
        if (_ocupadoOptimizacion || MessageBox.Show(this,
            "¿Restaurar los ajustes respaldados que se aplicaron en lote?",
            "Restaurar mejoras", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        var historial = Config.Actual.AjustesDesdeInicio.ToArray();
        var restaurados = new List<Ajuste>();
        await EjecutarOptimizacion(() =>
        {
            var ajustes = Optimizacion.Catalogo().ToDictionary(a => a.Id);
            var disponibles = Respaldo.Cargar();
            var fallos = new List<string>();
            foreach (var id in historial.Reverse())
            {
                if (!disponibles.ContainsKey(id)) continue;
                if (!ajustes.TryGetValue(id, out var ajuste))
                { fallos.Add(id + ": ajuste no disponible."); continue; }
                try { Optimizacion.Deshacer(ajuste); restaurados.Add(ajuste); }
                catch (Exception ex) { fallos.Add(ajuste.Nombre + ": " + ex.Message); }
            }
            return string.Join(" ", new[] { $"{restaurados.Count} ajustes restaurados." }.Concat(fallos));
        }, "Guardando cambios");
        // The result from EjecutarOptimizacion is copied to the notices panel, where the restore
        // action is offered.
        EstadoRevisionAvisos.Text = EstadoOptimizacion.Text;
        if (restaurados.Any(a => a.Reinicio == "reiniciar"))
            RegistrarReinicio();
        ActualizarListaRestauracion();
    }

    /// <summary>
    /// The requested state is read first. The box is then set back to the program's current Activo,
    /// and SetCurrentValue keeps any binding intact. The work below does not re-check the box.
    /// </summary>
    async void CambiarInicio_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox caja || caja.DataContext is not ProgramaInicio programa || !programa.PuedeCambiar)
            return;
        var activo = caja.IsChecked == true;
        caja.SetCurrentValue(CheckBox.IsCheckedProperty, programa.Activo);
        await EjecutarOptimizacion(() =>
        {
            Inicio.Cambiar(programa, activo);
            // A program with an empty Titulo is named by Nombre.
            var nombre = programa.Titulo.Length > 0 ? programa.Titulo : programa.Nombre;
            return activo ? nombre + " se abrirá con Windows." : nombre + " quedó desactivado al iniciar.";
        }, "Guardando cambios");
    }

    /// <summary>
    /// The guard drops calls that arrive while a load is running. The list stays disabled until the
    /// finally block, even on failure.
    /// </summary>
    async Task CargarTareasInicio()
    {
        if (_cargandoTareas) return;
        _cargandoTareas = true;
        ListaTareasInicio.IsEnabled = false;
        try
        {
            EstadoTareasInicio.Text = "Consultando el Programador de tareas…";
            var tareas = await Task.Run(TareasInicio.Leer);
            ListaTareasInicio.ItemsSource = tareas;
            EstadoTareasInicio.Text = tareas.Count == 0 ? "Windows no mostró tareas de arranque o inicio de sesión." : "";
        }
        catch (System.Runtime.InteropServices.COMException ex) when (ex.HResult == -2147024891)
        {
            ListaTareasInicio.ItemsSource = null;
            EstadoTareasInicio.Text = "Windows denegó el acceso al Programador de tareas. Abre NorvoLio como administrador para consultarlo.";
        }
        catch (Exception ex) { ListaTareasInicio.ItemsSource = null; EstadoTareasInicio.Text = "No se pudieron consultar las tareas. " + ex.Message; }
        finally { _cargandoTareas = false; ListaTareasInicio.IsEnabled = true; }
    }

    /// <summary>
    /// The task is stored in _cargaTareasInicio so other code can await the same load.
    /// </summary>
    async void MostrarTareasInicio(object sender, RoutedEventArgs e) => await (_cargaTareasInicio = CargarTareasInicio());

    async void CambiarTareaInicio_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button boton || boton.DataContext is not TareaInicio tarea || !tarea.PuedeCambiar || _cargandoTareas)
            return;
        if (MessageBox.Show(this,
            $"¿{tarea.Accion} «{tarea.Nombre}»? El cambio afecta todos sus desencadenadores. Puedes volver a cambiarlo desde aquí.",
            "Tarea programada", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // This takes the same flag as a load, so no reload overlaps the change.
        _cargandoTareas = true;
        ListaTareasInicio.IsEnabled = false;
        string mensaje;
        try
        {
            await Task.Run(() => TareasInicio.Cambiar(tarea, !tarea.Activa));
            mensaje = tarea.Activa ? "Tarea desactivada." : "Tarea activada.";
        }
        catch (Exception ex) { mensaje = "No se pudo cambiar la tarea. " + ex.Message; }
        finally { _cargandoTareas = false; }
        await CargarTareasInicio();
        // The result goes before whatever status the reload wrote. Trim removes the trailing space
        // when that status is empty.
        EstadoTareasInicio.Text = (mensaje + " " + EstadoTareasInicio.Text).Trim();
    }

    void CambiarPerfil_Click(object sender, RoutedEventArgs e) => ElegirPerfil();

    /// <summary>
    /// Shows a modal dialog with one button per profile, and returns true only when a profile was
    /// saved. If saving fails, the previous profile is put back and the error is shown inside the
    /// dialog, which stays open. Cancelar, as IsCancel, closes it with false.
    /// </summary>
    bool ElegirPerfil()
    {
        var opciones = new StackPanel { Margin = new Thickness(24) };
        opciones.Children.Add(new TextBlock
        {
            Text = "¿Para qué usas este equipo?",
            Style = (Style)FindResource("H1"), Margin = new Thickness(0, 0, 0, 14)
        });
        var error = new TextBlock { Style = (Style)FindResource("Suave") };
        var dialogo = new Window
        {
            Title = "Perfil de uso",
            Owner = this, Width = 490, SizeToContent = SizeToContent.Height, ResizeMode = ResizeMode.NoResize,
            WindowStartupLocation = WindowStartupLocation.CenterOwner, ShowInTaskbar = false,
            Background = (Brush)FindResource("Panel"), Foreground = Foreground, Content = opciones
        };
        foreach (var perfil in Optimizacion.Perfiles)
        {
            var textos = new StackPanel { Margin = new Thickness(2), MaxWidth = 350 };
            textos.Children.Add(new TextBlock { Text = perfil.Nombre, FontWeight = FontWeights.SemiBold });
            textos.Children.Add(new TextBlock { Text = perfil.Descripcion, TextWrapping = TextWrapping.Wrap });
            // Unlisted ids fall back to IconoEquipo. "creador" and "stream" share one icon.
            var icono = perfil.Id switch
            {
                "gamer" => "IconoOptimizar", "teletrabajo" => "IconoWifi",
                "creador" => "IconoCamara", "oficina" => "IconoHerramientas",
                "stream" => "IconoCamara", "basico" => "IconoRayo", _ => "IconoEquipo"
            };
            var contenido = new DockPanel();
            var trazo = new System.Windows.Shapes.Path
            {
                Data = (System.Windows.Media.Geometry)FindResource(icono),
                Style = (Style)FindResource("Icono"), Margin = new Thickness(0, 0, 12, 0)
            };
            contenido.Children.Add(trazo);
            contenido.Children.Add(textos);
            var boton = new Button
            {
                Content = contenido,
                Margin = new Thickness(0, 0, 0, 8),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Style = (Style)FindResource("BotonSecundario")
            };
            AutomationProperties.SetName(boton, perfil.Nombre + ". " + perfil.Descripcion);
            boton.Click += (_, _) =>
            {
                var anterior = Config.Actual.Perfil;
                Config.Actual.Perfil = perfil.Id;
                try { Config.Actual.Guardar(); }
                catch (Exception ex) { Config.Actual.Perfil = anterior; error.Text = "No se pudo guardar el perfil. " + ex.Message; return; }
                // This happens only the first time the basic profile is chosen with light mode
                // off. It also shortens the refresh timer to two seconds.
                if (perfil.Id == "basico" && !Config.Actual.ModoLigero)
                {   // estrenar el perfil básico con el modo ligero activo
                    Config.Actual.ModoLigero = true;
                    ModoLigero.IsChecked = true;
                    _reloj.Interval = TimeSpan.FromSeconds(2);
                    // Save errors are ignored here because the profile itself was already stored.
                    try { Config.Actual.Guardar(); } catch { }
                }
                dialogo.DialogResult = true;
            };
            opciones.Children.Add(boton);
        }
        var cancelar = new Button { Content = "Cancelar", IsCancel = true, Style = (Style)FindResource("BotonSecundario") };
        opciones.Children.Add(error);
        opciones.Children.Add(cancelar);
        // Focuses the first button, which is the first profile, or Cancelar if there are no
        // profiles.
        dialogo.Loaded += (_, _) => opciones.Children.OfType<Button>().First().Focus();
        SombraPerfil.Visibility = Visibility.Visible;
        bool elegido;
        // The finally hides the overlay even if ShowDialog throws.
        try { elegido = dialogo.ShowDialog() == true; }
        finally { SombraPerfil.Visibility = Visibility.Collapsed; }
        if (elegido)
        {
            // Setting the selection to the item already selected raises no change, so in that case
            // the page is reloaded directly.
            if (Nav.SelectedItem == NavOptimizar)
                CargarOptimizacion();
            else
                Nav.SelectedItem = NavOptimizar;
            if (App.Captura == null)
                AnalizarEquipoJuego();
        }
        return elegido;
    }

    /// <summary>
    /// Reruns are blocked until the current read ends. The previous selection is kept by Clave when
    /// that device is still present; otherwise the first device is selected.
    /// </summary>
    async Task CargarPerifericos()
    {
        if (_leyendoPerifericos) return;
        _leyendoPerifericos = true;
        ActualizarPerifericos.IsEnabled = false;
        EstadoPerifericos.Text = "Buscando…";
        try
        {
            string? previo = _periferico?.Clave;
            var datos = await Task.Run(Perifericos.Leer);
            var orden = new[] { "Mouse", "Teclado", "Control", "Entrada de audio", "Salida de audio", "Bluetooth", "Cámara" };
            datos = datos
                .OrderBy(d => { int i = Array.IndexOf(orden, d.Tipo); return i >= 0 ? i : 99; })
                .ThenByDescending(d => d.Software != null)
                .ThenBy(d => d.Nombre).ToArray();
            ListaPerifericos.ItemsSource = datos;
            // Iniciar la lectura de batería tras actualizar ItemsSource
            _lecturaBaterias = LeerBateriasEnFondo(datos);
            ListaPerifericos.SelectedItem = datos.FirstOrDefault(d => d.Clave == previo) ?? datos.FirstOrDefault();
            EstadoPerifericos.Text = datos.Length == 0 ? "Windows no informó periféricos." : $"{datos.Length} detectados";
        }
        catch (Exception ex) { EstadoPerifericos.Text = "No se pudo leer la lista. " + ex.Message; }
        finally { ActualizarPerifericos.IsEnabled = true; _leyendoPerifericos = false; }
    }

    async void ActualizarPerifericos_Click(object sender, RoutedEventArgs e) => await CargarPerifericos();

    void SeleccionPeriferico_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (ListaPerifericos.SelectedItem is Periferico periferico)
            MostrarPeriferico(periferico);
    }

    /// <summary>
    /// Each call parses the color string into a new brush. A string the converter cannot read
    /// throws.
    /// </summary>
    static Brush Pincel(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
}
