/*
 * Runs two parts of the main window. The first is one-off actions started from the startup
 * notices: changing the power saving of the active WiFi adapter and undoing that change, with a
 * before/after panel. The second is the controls for a selected audio input or output device.
 * EjecutarIntervencionInicio runs one action at a time, saves the result in Config and shows it
 * through MostrarIntervencionInicio. Undo looks up the history entry by the result's batch id and
 * runs through the same runner. Audio tests go through ProbarAudio, which keeps one cancellation
 * source in _pruebaAudio, and MostrarAudio cancels it whenever the shown device changes.
 */
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using KitRendimiento.Servicios;
using Microsoft.Win32;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace KitRendimiento;

public partial class MainWindow : Window
{
    /// <summary>
    /// Set while a startup action runs; new actions and undo return without doing anything until it
    /// clears.
    /// </summary>
    bool _accionInicioEnCurso;
    Aviso? _avisoEspacio;
    /// <summary>
    /// Result now in the panel; its Lote batch id is what undo restores.
    /// </summary>
    ResultadoAccionInicio? _ultimaIntervencion;
    /// <summary>
    /// Non-null only while an audio test runs; changing the volume is refused during that time.
    /// </summary>
    CancellationTokenSource? _pruebaAudio;
    GrabacionAudio? _grabacionAudio;
    NAudio.CoreAudioApi.MMDeviceEnumerator? _vigiaAudio;
    AvisoAudio? _avisoAudio;
    DispatcherTimer? _esperaAudio;
    CancellationTokenSource? _consultaBateriaBluetooth;
    int _cargas;
    bool _debloatCargado;
    bool _debloatOcupado;
    Task? _cargaDebloat;
    CancellationTokenSource? _cancelarInstalacion;
    bool _descargasCargadas;
    bool _diagnosticando;
    bool _midiendoDns;
    DateTime _proximoSondeoJuegos;
    bool _eligioJuegoRed;
    EquipoJuego _equipoJuego;
    bool _midiendoFluidez;
    bool _cambiandoJuego;
    DateTime _proximoDiagnostico;
    bool _fallaDns;
    Actualizacion _actualizacion;
    bool _buscandoActualizacion;
    bool _limpiezaEnCurso;
    SesionJuego? _sesionJuego;
    ContadorFotogramas? _contador;
    VentanaContador? _ventanaContador;
    LecturaFps _ultimaFps;
    (uint[] Cpus, string Etiqueta)? _nucleosPreferidos;
    bool _opcionesModoJuegoListas;
    SesionJuego? _sesionPerfil;
    string? _motivoPerfil;
    int _calmaPerfil;
    bool _ocupadoOptimizacion;
    Contexto _contexto;
    Task? _cargaOptimizacion;
    bool _cargandoTareas;
    Task? _cargaTareasInicio;
    bool _leyendoPerifericos;
    Task? _lecturaBaterias;
    CancellationTokenSource? _buscandoDuplicados;
    bool _leyendo;
    bool _leyendoRed;
    bool _sensoresListos;
    bool _pawnIO;
    int _solicitudFoto;

    /// <summary>
    /// Windows Installer call that writes a property of an installed product into the buffer;
    /// caracteres passes in the buffer size and returns the length.
    /// </summary>
    [DllImport("msi.dll", EntryPoint = "MsiGetProductInfo", CharSet = CharSet.Unicode)]
    static extern uint MsiGetProductInfo(string producto, string propiedad, StringBuilder valor, ref uint caracteres);

    void MostrarIntervencionInicio(ResultadoAccionInicio? resultado)
    {
        // A null result hides the panel and returns before any text is filled in.
        _ultimaIntervencion = resultado;
        PanelIntervencionInicio.Visibility = resultado is null ? Visibility.Collapsed : Visibility.Visible;
        if (resultado is null) return;
        TituloIntervencionInicio.Text = resultado.Accion;
        ProblemaIntervencionInicio.Text = resultado.Problema;
        AntesIntervencionInicio.Text = resultado.Antes;
        DespuesIntervencionInicio.Text = resultado.Despues;
        DetalleIntervencionInicio.Text = resultado.Detalle;
        bool respaldo = false;
        // Undo is offered only when a history entry with this batch id has at least one change
        // still marked applied, backup-to-review or restore-pending. If the history can't be read,
        // undo stays hidden and the error goes to the status line.
        if (resultado.Lote is { } lote)
        {
            try
            {
                respaldo = HistorialAjustes.Leer().Any(l => l.Id == lote
                    && l.Cambios.Any(c => c.Estado is "Aplicado" or "Revisar respaldo"
                        or "Restauración pendiente"));
            }
            catch (Exception ex) { EstadoRevisionAvisos.Text = "No se pudo comprobar el respaldo. " + ex.Message; }
        }
        DeshacerIntervencionInicio.Visibility = respaldo ? Visibility.Visible : Visibility.Collapsed;
    }

    void GuardarIntervencionInicio(ResultadoAccionInicio resultado)
    {
        var config = Config.Actual;
        var anterior = config.UltimaAccionInicio;
        config.UltimaAccionInicio = resultado;
        // If saving fails, the previous value is put back in memory so Config matches what is
        // stored, but the new result is still shown for this session.
        try { config.Guardar(); }
        catch (Exception ex) { config.UltimaAccionInicio = anterior; EstadoRevisionAvisos.Text = "La comparación se muestra en esta sesión. No se pudo guardar. " + ex.Message; }
        MostrarIntervencionInicio(resultado);
    }

    async Task EjecutarIntervencionInicio(Func<Task<ResultadoAccionInicio>> ejecutar)
    {
        // A second call during a running action returns silently.
        if (_accionInicioEnCurso) return;
        _accionInicioEnCurso = true;
        EstadoRevisionAvisos.Text = "Midiendo y comprobando el resultado…";
        try
        {
            var resultado = await ejecutar();
            EstadoRevisionAvisos.Text = "";
            GuardarIntervencionInicio(resultado);
        }
        catch (Exception ex) { EstadoRevisionAvisos.Text = "No se pudo completar la acción. " + ex.Message; }
        finally { _accionInicioEnCurso = false; _proximoDiagnostico = _proximosAvisos = DateTime.MinValue; }
    }

    async Task AjustarWifiInicio(Aviso aviso)
    {
        // Needs administrator rights; without them it returns with no message.
        if (_accionInicioEnCurso || !App.EsAdmin) return;
        var ajuste = await Task.Run(Optimizacion.AjusteWifiInicio);
        // A null adjustment means no active WiFi adapter could be confirmed, so nothing is asked
        // or changed.
        if (ajuste is null) { EstadoRevisionAvisos.Text = "No se pudo verificar el adaptador WiFi activo."; return; }
        // The dialog defaults to No, so anything other than an explicit Yes cancels.
        if (MessageBox.Show(this, "¿Cambiar el ahorro de energía del adaptador WiFi activo? NexCore guardará el valor original. El cambio requiere reiniciar y solo ayuda si el ahorro de energía participa en los cortes.", "Ajuste de WiFi", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await EjecutarIntervencionInicio(() => Task.Run(() =>
        {
            var original = Optimizacion.LeerEnergiaWifi(ajuste.Instancia);
            // Notices whose key ends in ":WifiAsync" get target 0, which the text calls
            // prioritising; every other key gets 2, shown as restoring power saving.
            var destino = aviso.Clave.EndsWith(":" + nameof(AudioVuelo.WifiAsync)) ? 0 : 2;
            // The original value is passed so the history entry can restore it; the returned batch
            // id becomes the result's Lote.
            var lote = Optimizacion.AplicarEnergiaWifi(ajuste.Instancia, original, destino, reiniciar: true);
            var sentido = destino == 0 ? "priorizar" : "restaurar el ahorro de";
            return new ResultadoAccionInicio(aviso.Texto, "Ajuste de WiFi", "La instrucción de energía se envió al adaptador activo.", "Cambio pendiente hasta reiniciar.", $"Se guardó el valor original y se marcó {sentido} la energía del adaptador «{ajuste.Adaptador}».", lote);
        }));
    }

    async void DeshacerIntervencionInicio_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing while an action runs or when the shown result has no batch id.
        if (_accionInicioEnCurso || _ultimaIntervencion?.Lote is not { } id) return;
        if (!App.EsAdmin) { EstadoRevisionAvisos.Text = "Abre NexCore como administrador para restaurar este ajuste."; return; }
        if (MessageBox.Show(this, "¿Recuperar el valor anterior guardado por NexCore?", "Deshacer ajuste", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) return;
        await EjecutarIntervencionInicio(() => Task.Run(() =>
        {
            // Last throws when no entry matches; EjecutarIntervencionInicio catches that and shows
            // it as a failure.
            var registro = HistorialAjustes.Leer().Last(l => l.Id == id);
            // Only the first change of the restored entry is checked.
            var cambio = HistorialAjustes.Deshacer(registro.Id).Cambios[0];
            if (cambio.Estado != "Restaurado") throw new InvalidOperationException(cambio.Error ?? "No hay un valor anterior guardado para «" + cambio.Nombre + "».");
            // This result has no batch id, so once it is shown the undo button hides.
            return new ResultadoAccionInicio("Se deshizo un ajuste de WiFi", "Restauración", "El adaptador completa su actualización de energía.", "Valor original listo; aplica al reiniciar.", $"Se usó el registro del {registro.Fecha:dd/MM/yyyy HH:mm}.");
        }));
    }

    void VerCortesAviso_Click(object sender, RoutedEventArgs e) => AbrirVista("red-cortes");

    void VerResultadoLimpiezaInicio_Click(object sender, RoutedEventArgs e)
    {
        // Opens the summary view, expands the notices and scrolls to the comparison panel.
        AbrirVista("resumen");
        PanelAvisos.IsExpanded = true;
        PanelIntervencionInicio.BringIntoView();
    }

    // ---------- Audio de dispositivos ----------
    void MostrarAudio(Periferico p, bool audio)
    {
        // Cancels any running test and drops the recorded sample before switching devices;
        // ProbarAudio's finally clears _pruebaAudio itself.
        _pruebaAudio?.Cancel();
        _grabacionAudio = null;
        PanelAudio.Visibility = audio ? Visibility.Visible : Visibility.Collapsed;
        if (!audio) return;
        bool entrada = p.Tipo == "Entrada de audio";
        AudioEntrada.Visibility = entrada ? Visibility.Visible : Visibility.Collapsed;
        AudioSalida.Visibility = entrada ? Visibility.Collapsed : Visibility.Visible;
        // Listen and save stay off until a new recording exists.
        EscucharAudio.IsEnabled = GuardarAudio.IsEnabled = false;
        NivelMicrofono.Value = 0;
        EstadoAudio.Text = "";
        try
        {
            // If the read fails, the volume controls are disabled and the error is shown instead
            // of channel info.
            var (volumen, canales, frecuencia) = AudioPerifericos.Leer(p.Clave);
            VolumenAudio.Value = volumen;
            InfoAudio.Text = $"{canales} canal(es) · {frecuencia:N0} Hz";
            // Per-channel buttons only work when the device has more than one channel.
            CanalesAudio.IsEnabled = canales > 1;
            ConsejoAudio.Text = entrada ? "La muestra queda en memoria hasta que cambies de dispositivo o la guardes." : canales == 1 ? "Esta salida es mono. Usa Ambos para probarla." : "Compara ambos lados al mismo nivel. Si uno se oye bajo, revisa la conexión y el ajuste físico de los audífonos.";
            AudioVolumen.IsEnabled = true;
        }
        catch (Exception ex) { AudioVolumen.IsEnabled = false; EstadoAudio.Text = "No se pudo consultar el dispositivo. " + ex.Message; }
    }

    void AplicarVolumenAudio_Click(object sender, RoutedEventArgs e)
    {
        // Works only for audio input or output devices and not while a test is running.
        if (_periferico is not { Tipo: "Entrada de audio" or "Salida de audio" } p || _pruebaAudio is not null) return;
        try { AudioPerifericos.Volumen(p.Clave, (int)VolumenAudio.Value); EstadoAudio.Text = $"Nivel del dispositivo: {VolumenAudio.Value:0} %."; }
        catch (Exception ex) { EstadoAudio.Text = "No se pudo cambiar el nivel. " + ex.Message; }
    }

    async Task ProbarAudio(Func<CancellationToken, Task> accion)
    {
        // Only one test at a time; the token source is disposed when this method ends.
        if (_pruebaAudio is not null) return;
        using var cancelar = new CancellationTokenSource();
        _pruebaAudio = cancelar;
        AccionesAudio.IsEnabled = AudioVolumen.IsEnabled = false;
        try { await accion(cancelar.Token); }
        catch (OperationCanceledException) when (cancelar.IsCancellationRequested) { }
        catch (Exception ex) { if (!cancelar.IsCancellationRequested) EstadoAudio.Text = "No se pudo completar la prueba. " + ex.Message; }
        finally { _pruebaAudio = null; AccionesAudio.IsEnabled = AudioVolumen.IsEnabled = true; }
    }

    async void CanalAudio_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag gives the channel count, so Tag "2" plays on 2 channels; a non-numeric
        // tag does nothing.
        if (_periferico is not { Tipo: "Salida de audio" } p || sender is not Button { Tag: string tag }
            || !int.TryParse(tag, out int canales)) return;
        await ProbarAudio(async cancelar =>
        {
            EstadoAudio.Text = "Reproduciendo tono…";
            // Passes the bass, mid and treble slider values to the tone.
            await AudioPerifericos.Tono(p.Clave, canales, (float)GravesAudio.Value, (float)MediosAudio.Value, (float)AgudosAudio.Value, cancelar);
            // A tone that was cancelled (for example by a device change) throws here instead of
            // reporting that the test finished.
            cancelar.ThrowIfCancellationRequested();
            EstadoAudio.Text = "Prueba terminada.";
        });
    }
}
