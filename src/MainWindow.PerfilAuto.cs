using KitRendimiento.Servicios;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace KitRendimiento;

public partial class MainWindow
{
    /// <summary>Quita solo la prioridad que el modo avanzado elevó.</summary>
    private async Task TerminarSesionPerfil()
    {
        // The field is cleared before the await, so a second call while this one runs finds
        // nothing to end.
        var sesion = _sesionPerfil;
        _sesionPerfil = null;
        _calmaPerfil = 0;
        if (sesion is null) return;
        var protegidos = sesion.Protegidos;
        await Task.Run(() =>
        {
            sesion.Soltar();
            foreach (var pid in protegidos)
            {
                try
                {
                    using var proc = Process.GetProcessById(pid);
                    // Only AboveNormal is lowered; any other class was set by someone else and is
                    // left alone.
                    if (proc.PriorityClass == ProcessPriorityClass.AboveNormal)
                        proc.PriorityClass = ProcessPriorityClass.Normal;
                }
                catch (Exception e) when (e is ArgumentException or InvalidOperationException
                    or System.ComponentModel.Win32Exception)
                {
                    // El juego ya está cerrado: no queda nada con la prioridad subida.
                }
            }
            // Runs after releasing the session so the stored pause can return services and
            // programs.
            RecuperarPausaJuego();
        });
        EstadoModoAutoPerfil.Text = "Terminó (" + _motivoPerfil + "): todo volvió como estaba.";
    }

#pragma warning disable CA1031
    private Perfil? PerfilActual =>
        Optimizacion.Perfiles.FirstOrDefault(p => p.Id == Config.Actual.Perfil);

    private void ActualizarHistorial()
    {
        try
        {
            var lotes = HistorialAjustes.Leer().Select(l => new FilaLote(l)).ToList();
            ListaHistorial.ItemsSource = lotes;
            EstadoHistorial.Text = lotes.Count == 0 ? "Aún no hay ajustes registrados." : string.Empty;
        }
        catch (Exception e)
        {
            ListaHistorial.ItemsSource = null;
            EstadoHistorial.Text = "No se pudo leer el historial. " + e.Message;
        }
    }

    /// <summary>Muestra si puede subir un solo punto el programa que más juega.</summary>
    private void MostrarModoAutoPerfil(string? perfil)
    {
        PanelModoAutoPerfil.Visibility = FocoPerfil.TienePerfil(perfil)
            ? Visibility.Visible : Visibility.Collapsed;
        ModoAutoPerfil.IsChecked = Config.Actual.ModoAutoPerfil;
        var notaAdmin = App.EsAdmin || perfil == "basico"
            ? string.Empty : " Como administrador también pausa Windows Update.";
        TextoModoAutoPerfil.Text = perfil switch
        {
            "stream" =>
                "Stream automático: al abrir OBS le da prioridad y frena lo de fondo." + notaAdmin,
            "teletrabajo" or "oficina" =>
                "Llamadas automáticas: cuando una app usa el micrófono (Teams, Zoom, Meet), le da " +
                "prioridad y frena lo de fondo." + notaAdmin,
            "basico" =>
                "Liviano automático: si la RAM, el procesador o el disco se saturan, frena lo de " +
                "fondo para que la ventana que usas siga fluida." + notaAdmin,
            _ => string.Empty,
        };
    }

    private void ModoAutoPerfil_Cambio(object sender, RoutedEventArgs e)
    {
        var encendido = ModoAutoPerfil.IsChecked ?? false;
        // Setting the check box from MostrarModoAutoPerfil raises this event too; equal values
        // stop a needless save.
        if (Config.Actual.ModoAutoPerfil == encendido) return;
        Config.Actual.ModoAutoPerfil = encendido;
        try { Config.Actual.Guardar(); }
        catch (Exception ex) { EstadoModoAutoPerfil.Text = "No se pudo guardar. " + ex.Message; return; }
        EstadoModoAutoPerfil.Text = encendido
            ? "Activado. Se aplica solo cuando hace falta."
            : "Desactivado.";
        // The session is ended without waiting, so the handler returns straight away.
        if (!encendido) _ = TerminarSesionPerfil();
    }

    /// <summary>Da prioridad al programa que usas y frena lo de fondo; en cuanto
    /// ese programa cierra deja todo como estaba. Es el modo avanzado: solo se
    /// activa si el usuario lo enciende.</summary>
    private async Task ModoAutomaticoPerfil()
    {
        var perfil = Config.Actual.Perfil;
        // A running game takes precedence over the profile mode, and any open profile session is
        // ended.
        if (!Config.Actual.ModoAutoPerfil || !FocoPerfil.TienePerfil(perfil) ||
            _juegosActivos.Any())
        {
            // Apagado, sin perfil o con un juego abierto: lo normal manda.
            if (_sesionPerfil is not null)
                await TerminarSesionPerfil();
            return;
        }

        // If the CPU text does not parse, cpu stays 0.
        _ = double.TryParse(_vm.CpuCarga.Valor, out var cpu);
        var ramOcupada = Memoria.Estado().Porcentaje;

        // La lectura de procesos y discos puede tardar segundos: va fuera.
        var foco = await Task.Run(() => FocoPerfil.Leer(perfil, cpu, ramOcupada));
        if (foco is null)
        {
            // Sin foco ahora: el perfil liviano espera un margen antes de soltar;
            // los demás sueltan enseguida.
            if (_sesionPerfil is not null)
            {
                // The light profile releases only after six calls in a row without focus; any
                // focus found resets the count.
                if (perfil == "basico" && ++_calmaPerfil < 6) return;
                await TerminarSesionPerfil();
            }
            return;
        }
        _calmaPerfil = 0;

        if (_sesionPerfil is null)
        {
            // Nunca bajo una pausa de juego que siga sin deshacer.
            if (Config.Actual.PausaJuego is not null) return;
            // Se guarda antes en disco: si hay un corte, servicios o procesos
            // pausados no se pierden y quedan recuperables.
            var pausa = new PausaJuego();
            Config.Actual.PausaJuego = pausa;
            // Sin ese registro en disco no se pausa nada.
            try { Config.Actual.Guardar(); } catch { Config.Actual.PausaJuego = null; return; }
            var resumen = new List<string>();
            if (foco.PausarUpdate && App.EsAdmin)
            {
                try
                {
                    resumen.AddRange(await Task.Run(() => SesionJuego.PausarWindows(pausa)));
                }
                catch (Exception e) when (e is UnauthorizedAccessException or System.Security.SecurityException)
                {
                    // Sin permiso: se omite; el resto del foco sigue activo.
                }
            }
            // Saved again so the Windows Update values and services recorded while pausing survive
            // a crash.
            try { Config.Actual.Guardar(); } catch { }
            _sesionPerfil = new SesionJuego(foco.Pids)
            {
                FrenarWindows = App.EsAdmin,
                PrioridadJuego = perfil == "basico" ? null : ProcessPriorityClass.AboveNormal
            };
            resumen.Insert(0, perfil == "basico"
                ? "programas de fondo frenados"
                : "prioridad sobre lo normal, programas de fondo frenados");
            _motivoPerfil = foco.Motivo;
            EstadoModoAutoPerfil.Text = $"Activo por {foco.Motivo}: {string.Join(", ", resumen)}.";
        }
        else
            _sesionPerfil.AgregarJuego(foco.Pids);

        var sesion = _sesionPerfil;
        var antes = sesion.Frenados;
        await Task.Run(() => sesion.Vigilar(null));
        // The throttled list is written back only when it changed, so the next start can release
        // those programs.
        if (sesion.Frenados != antes && Config.Actual.PausaJuego is { } pausaActual)
        {
            pausaActual.Frenados = sesion.Lista;
            try { Config.Actual.Guardar(); } catch { }
            EstadoModoAutoPerfil.Text = $"Activo por {_motivoPerfil}: frenados {string.Join(", ", sesion.NombresFrenados)}.";
        }
    }
#pragma warning restore CA1031
}
