/*
 * Loads and refreshes the optimization view, and applies or undoes its settings.
 * CargarOptimizacion starts a refresh through EjecutarOptimizacion, which first runs an optional
 * change on a worker thread. It then rebuilds the shared _contexto, the list of setting rows, the
 * tips, the profile programs, the history and the startup programs. The click handlers apply or
 * restore one setting, or the profile's recommended batch, through that same method. The
 * _ocupadoOptimizacion flag and the disabled sections keep two runs from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using KitRendimiento.Servicios;

namespace KitRendimiento;

public partial class MainWindow
{
    /// <summary>
    /// While a refresh is still running, callers get that same task and await it instead of
    /// starting a second one. Once it has completed, the next call starts a new refresh.
    /// </summary>
    private Task CargarOptimizacion()
    {
        if (_cargaOptimizacion is { IsCompleted: false })
            return _cargaOptimizacion;
        _cargaOptimizacion = EjecutarOptimizacion(null);
        return _cargaOptimizacion;
    }

    /// <summary>Aplica un ajuste o restablece su valor anterior y refresca toda la lista.</summary>
    private async Task EjecutarOptimizacion(Func<string>? accion, string titulo = "Guardando cambios", string? detalle = null)
    {
        // When a run is already underway, this returns at once and the given accion is not
        // executed.
        if (_ocupadoOptimizacion) return;
        _ocupadoOptimizacion = true;
        SeccionesOptimizacion.IsEnabled = CambiarPerfil.IsEnabled = false;
        var perfil = PerfilActual;
        NombrePerfil.Text = perfil?.Nombre ?? "Elige tu perfil de uso";
        DetallePerfil.Text = perfil?.Descripcion ?? "El perfil ordena los ajustes recomendados para ti.";
        MostrarModoAutoPerfil(perfil?.Id);
        try
        {
            if (accion is not null)
            {
                EstadoOptimizacion.Text = titulo + "…";
                // The loading indicator stays up only while accion runs, and is disposed at the
                // end of this block before the list is rebuilt.
                using var _ = Carga(titulo, detalle);
                try
                {
                    // The string that accion returns becomes the status. If accion throws, its
                    // message is shown instead and the refresh still goes on.
                    EstadoOptimizacion.Text = await Task.Run(accion);
                }
                catch (Exception e)
                {
                    EstadoOptimizacion.Text = "No se pudo completar el cambio. " + e.Message;
                }
            }
            // The full context is read only on the first run. Later runs keep it and replace only
            // upload speed, battery, communication apps and OBS.
            _contexto ??= await Task.Run(Contexto.Leer);
            var (comunicacion, obs) = await Task.Run(ProgramasPerfil.AplicacionesSensibles);
            _contexto = _contexto with
            {
                SubidaMbps = Config.Actual.UltimaSubidaMbps,
                EnBateria = EquipoJuego.EnBateriaAhora(),
                ComunicacionActiva = comunicacion,
                ObsActivo = obs
            };
            var ctx = _contexto;
            // Only rows in the "optimizacion" group are built. Sorting descending on the boolean
            // puts recommended rows first, and LINQ's stable sort keeps catalog order inside each
            // half.
            var filas = await Task.Run(() => Optimizacion.Catalogo()
                .Where(a => a.Grupo == "optimizacion")
                .Select(a => new FilaAjuste(a, Optimizacion.EsRecomendado(a, perfil?.Id, ctx),
                    Optimizacion.Aplicado(a), Optimizacion.TieneRespaldo(a), Optimizacion.Motivo(a, perfil?.Id, ctx)))
                .OrderByDescending(a => a.Recomendado)
                .ToList());
            var consejos = Optimizacion.Consejos(perfil?.Id, ctx);
            ConsejosPerfil.Text = string.Join("\n", consejos.Select(c => "• " + c));
            ConsejosPerfil.Visibility = consejos.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            ListaAjustes.ItemsSource = filas;
            await CargarProgramasPerfil();
            ActualizarHistorial();
            // The button is enabled only if at least one recommended row is not applied, has no
            // backup and can be changed.
            AplicarRecomendados.IsEnabled = filas.Any(a => a is { Recomendado: true, Aplicado: false, ConRespaldo: false, PuedeCambiar: true });

            // Startup-program errors are caught here, so they set EstadoInicio and do not replace
            // the settings status.
            try
            {
                var programas = await Task.Run(Inicio.Leer);
                ListaInicio.ItemsSource = programas;
                CargarAnalisisArranque(programas);
                EstadoInicio.Text = programas.Count == 0
                    ? "No se encontraron programas configurados para abrir con Windows."
                    : string.Empty;
            }
            catch (Exception e)
            {
                ListaInicio.ItemsSource = null;
                EstadoInicio.Text = "No se pudo leer el inicio de Windows. " + e.Message;
            }
            // Scheduled startup tasks are read only when their panel is expanded.
            if (PanelTareasInicio.IsExpanded)
                await CargarTareasInicio();
        }
        catch (Exception e)
        {
            EstadoOptimizacion.Text = "No se pudo actualizar la lista. " + e.Message;
        }
        finally
        {
            // The flag and the sections are reset even after a failure, so later refreshes can
            // still run.
            _ocupadoOptimizacion = false;
            SeccionesOptimizacion.IsEnabled = CambiarPerfil.IsEnabled = true;
        }
    }

    private async Task CargarProgramasPerfil()
    {
        try
        {
            // An empty result shows the hint to choose a profile.
            var programas = await Task.Run(() => ProgramasPerfil.Leer(PerfilActual?.Id));
            ListaProgramasPerfil.ItemsSource = programas;
            EstadoProgramasPerfil.Text = programas.Length == 0
                ? "Elige un perfil para revisar sus aplicaciones."
                : string.Empty;
        }
        catch (Exception e)
        {
            ListaProgramasPerfil.ItemsSource = null;
            EstadoProgramasPerfil.Text = "No se pudo consultar el uso. " + e.Message;
        }
    }

#pragma warning disable CA1031 // Mostrar un diálogo no debe cerrar la aplicación.
    private async void ActualizarProgramasPerfil_Click(object sender, RoutedEventArgs e)
    {
        ActualizarProgramasPerfil.IsEnabled = false;
        try { await CargarOptimizacion(); }
        finally { ActualizarProgramasPerfil.IsEnabled = true; }
    }

    private async void AbrirHerramientaPerfil_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { DataContext: ProgramaPerfil programa }) return;
        AbrirVista(programa.Destino);
        if (programa.Destino == "herramientas")
            ElegirHerramienta("memoria");
        if (programa.Destino == "perifericos")
        {
            // Polls every 75 ms while peripherals are still being read. Leaving the view ends the
            // wait without selecting anything.
            while (_leyendoPerifericos && VistaPerifericos.IsVisible)
                await Task.Delay(75);
            if (VistaPerifericos.IsVisible)
            {
                var microfono = ListaPerifericos.Items.OfType<Periferico>()
                    .FirstOrDefault(p => p.Tipo == "Entrada de audio");
                if (microfono is not null) ListaPerifericos.SelectedItem = microfono;
            }
        }
    }

    private async void CambiarAjuste_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.Button { DataContext: FilaAjuste fila } || !fila.PuedeCambiar)
            return;
        // Only applying asks for confirmation. A row with a backup is restored without a dialog.
        if (!fila.ConRespaldo &&
            MessageBox.Show(this, "Se guardará el valor anterior de «" + fila.Ajuste.Nombre + "» antes del cambio.",
                "Aplicar ajuste", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;
        // This is set inside the worker lambda and read after the await, so it is true only when a
        // real change happened.
        var cambiado = false;
        await EjecutarOptimizacion(() =>
        {
            if (fila.ConRespaldo)
                Optimizacion.Deshacer(fila.Ajuste);
            else
            {
                // The setting is applied as a one-item batch named after it. A reported error is
                // thrown, and the outer catch shows it as "No se pudo completar el cambio. …". Any
                // state other than "Aplicado" means nothing changed.
                var lote = HistorialAjustes.Aplicar(fila.Ajuste.Nombre, [fila.Ajuste]);
                var cambio = lote.Cambios[0];
                if (cambio.Error is not null) throw new InvalidOperationException(cambio.Error);
                if (cambio.Estado != "Aplicado")
                    return "El ajuste ya estaba aplicado.";
            }
            cambiado = true;
            var mensaje = fila.ConRespaldo ? "Se restauró el valor anterior." : "Ajuste aplicado.";
            // For example, Reinicio "reiniciar" produces "Ajuste aplicado. Para que surta efecto
            // debes reiniciar."
            return fila.Ajuste.Reinicio is null
                ? mensaje
                : mensaje + " Para que surta efecto debes " + fila.Ajuste.Reinicio + ".";
        });
        // fila is the row captured before the refresh, so ConRespaldo still describes the state
        // before this change.
        if (cambiado && fila.Ajuste.Reinicio == "reiniciar") RegistrarReinicio();
        if (cambiado && fila.ConRespaldo && Config.Actual.AjustesDesdeInicio.Contains(fila.Ajuste.Id))
            ActualizarListaRestauracion();
    }

    private async void AplicarRecomendados_Click(object sender, RoutedEventArgs e)
        => await AplicarPerfilActual();
#pragma warning restore CA1031

    private async Task<int> AplicarPerfilActual(bool medirDespues = true)
    {
        // The refresh runs first, so the rows reflect the current state. The method returns 0
        // without a profile or without loaded rows.
        await CargarOptimizacion();
        var perfil = PerfilActual;
        if (perfil is null || ListaAjustes.ItemsSource is not IEnumerable<FilaAjuste> filas)
            return 0;
        // Every recommended row is passed on, including rows that are already applied.
        return await AplicarLote(perfil.Nombre,
            filas.Where(f => f.Recomendado).ToArray(), medirDespues);
    }

    private async void AplicarMejorasInicio_Click(object sender, RoutedEventArgs e)
    {
        AbrirVista("optimizar");
        // Without a profile, the profile chooser opens instead of applying anything.
        if (PerfilActual is null)
        {
            ElegirPerfil();
            return;
        }
        await AplicarPerfilActual();
    }
}
