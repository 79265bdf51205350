using KitRendimiento.Servicios;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shell;
using System.Windows.Threading;

namespace KitRendimiento;

/// <summary>
/// Interfaz de KitRendimiento: solo presenta y conecta los servicios.
/// </summary>
public partial class MainWindow
{
    private void IniciarContador()
    {
        // With no running game there is nothing to measure, so neither the overlay nor the timer
        // starts.
        if (!_juegosActivos.Any()) return;
        // Se mide el proceso principal de los juegos que se están ejecutando:
        // el que tiene ventana y más memoria ocupa.
        (int Id, nint Handle)? principal = null;
        // Starts at -1 so the first windowed process always wins, even when its working set reads
        // as zero.
        var tamano = -1L;
        // Distinct avoids querying the same process name twice when two active games share an
        // executable.
        foreach (var nombre in _juegosActivos.SelectMany(j => j.Procesos).Distinct(StringComparer.OrdinalIgnoreCase))
            foreach (var proceso in Process.GetProcessesByName(nombre))
                using (proceso)
                {
                    try
                    {
                        // Processes without a main window are skipped; a strict greater-than keeps
                        // the first of two equal working sets.
                        if (proceso.MainWindowHandle == 0 || proceso.WorkingSet64 <= tamano) continue;
                        tamano = proceso.WorkingSet64;
                        principal = (proceso.Id, proceso.MainWindowHandle);
                    }
                    catch (InvalidOperationException)
                    {
                        // El juego cerró justo entre el listado y la consulta: se ignora.
                    }
                }
        // Only a process with a window gives both the id to measure and the handle to place the
        // overlay over.
        if (principal is not { Handle: var handle, Id: var idPrincipal }) return;
        try { _contador = ContadorFotogramas.Iniciar(idPrincipal); }
        catch (Exception e) when (e is System.ComponentModel.Win32Exception or IOException or UnauthorizedAccessException)
        {
            // Sin permisos el contador no arranca: el FPS se pide como administrador
            // y el overlay muestra GPU y CPU, que siguen siendo útiles.
            _contador = null;
        }
        // The handler is attached only when the counter started; without it the FPS line shows the
        // permission text.
        if (_contador is not null)
            _contador.Lectura += l => _ultimaFps = l;
        // Cleared so a reading from an earlier counter is not painted before the new one reports.
        _ultimaFps = null;
        _ventanaContador = new VentanaContador();
        _ventanaContador.Show();
        // Placed after Show, so the window exists when it is positioned over the game's handle.
        _ventanaContador.Ubicar(handle);
        PintarContador();
        _relojContador.Start();
    }

    private void DetenerContador()
    {
        // The timer stops first so no tick paints into a window that is closing.
        _relojContador.Stop();
        _contador?.Dispose();
        _contador = null;
        _ventanaContador?.Close();
        _ventanaContador = null;
    }

    private void PintarContador()
    {
        if (_ventanaContador is null) return;
        // Without a counter, an administrator session has nothing more to offer, so only a normal
        // session is told to reopen as administrator.
        var fps = _contador is null ? (App.EsAdmin ? "FPS no disponibles" : "FPS: abre como administrador")
            : _ultimaFps is not null ? $"{_ultimaFps.Fps:0} FPS" : "Midiendo FPS…";
        // The 1 % low is shown only when a reading has a positive value; otherwise the line starts
        // at GPU.
        var uno = _ultimaFps is { UnoPorCiento: > 0 } f ? $"1 % bajo {f.UnoPorCiento:0} · " : "";
        _ventanaContador.Mostrar(fps,
            $"{uno}GPU {ValorTile(_vm.GpuCarga)} {ValorTile(_vm.GpuTemp)} · CPU {ValorTile(_vm.CpuCarga)} {ValorTile(_vm.CpuTemp)}");
    }
#pragma warning disable CA1031 // Mostrar un mensaje no debe cerrar la aplicación.

    // Por último, recupera lo que no llegó a restablecerse: solo pausas hechas por
    // esta aplicación y restaurando los valores y servicios guardados al pausar.
    private static void RecuperarPausaJuego()
    {
        // A pause left in the configuration means an earlier session ended without restoring it.
        var pausa = Config.Actual.PausaJuego;
        if (pausa is null) return;
        // Los programas que el perfil tenía frenados no necesitan administrador.
        SesionJuego.Soltar(pausa.Frenados);
        if (pausa.ValoresUpdate.Count > 0 || pausa.Servicios.Count > 0)
        {
            // Reactiva lo pausado. Para ello hay que ser administrador; si esta
            // sesión es ordinaria no puede devolver esos servicios, así que no
            // borra la pausa: la conserva y se reanudará al abrir como
            // administrador, en vez de perderse en falso y dejar Windows
            // pausado para siempre.
            if (!App.EsAdmin) return;
            SesionJuego.ReanudarWindows(pausa);
        }
        // Programs are reopened only after Windows has been resumed, or when nothing needed
        // administrator.
        SesionJuego.ReabrirProgramas(pausa);
        // The pause is cleared only once everything has been returned, so a failed save brings it
        // back on the next start.
        Config.Actual.PausaJuego = null;
        try { Config.Actual.Guardar(); } catch { }
    }

    private void RestaurarPlanJuego()
    {
        var guid = Config.Actual.PlanAntesDeJugar;
        if (guid is null) return;
        // Errors are ignored so the saved plan is still cleared instead of blocking every later
        // start.
        try { Optimizacion.VolverAlPlan(guid); } catch { }
        Config.Actual.PlanAntesDeJugar = null;
        try { Config.Actual.Guardar(); } catch { } // Si falla, el plan se repondrá en el próximo inicio.
    }
}
#pragma warning restore CA1031
