/*
 * Handles the diagnosis, recommendation, batch-undo and startup buttons, each reading a key or a
 * row from the clicked button's Tag or DataContext. A diagnosis key runs a confirmed system
 * command, opens a system tool or settings page, or routes to a view. Commands that finish end
 * with a status line inviting a new analysis. Undo and startup changes go through
 * EjecutarOptimizacion, and the undo batch result is read back afterwards to decide whether a
 * restart must be recorded. FilaDebloat is the bindable row for one adjustment; it derives whether
 * the row can be checked and which status text it shows from its applied, backup and admin flags.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.IO.Compression;
using System.Management;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using KitRendimiento.Servicios;
using Microsoft.Win32;

namespace KitRendimiento;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reads the key from the button's Tag; a button without a string Tag does nothing.
    /// </summary>
    async void Diagnosticar(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not string clave)
            return;

        // Keys listed in AccionesAdmin are refused up front when the process is not elevated,
        // before any confirmation is shown.
        if (AccionesAdmin.Contains(clave) && !App.EsAdmin)
        {
            EstadoDiagnostico.Text = "Este arreglo necesita abrir el programa como administrador.";
            return;
        }

        try
        {
            // Switches on the Tag read above, so every case sees a non-null
            // string.
            switch (clave)
            {
                // Command cases that break rather than return get the re-analysis hint appended at
                // the end; declining a confirmation returns and leaves the status untouched.
                case "sysmain":
                    if (!Confirmar("¿Activar SysMain? Precarga tus programas en un SSD para que abran más rápido."))
                        return;
                    await Comando("sc.exe", "config SysMain start= auto");
                    await Comando("sc.exe", "start SysMain");
                    EstadoDiagnostico.Text = "SysMain activado.";
                    break;

                case "trim":
                    if (!Confirmar("¿Activar TRIM para los SSD? Es el valor de fábrica de Windows."))
                        return;
                    await Comando("fsutil", "behavior set DisableDeleteNotify 0");
                    EstadoDiagnostico.Text = "TRIM activado.";
                    break;

                case "defrag":
                    if (!Confirmar("¿Activar la optimización semanal de unidades? Windows hace TRIM en los SSD y desfragmenta los discos mecánicos."))
                        return;
                    await Comando("schtasks", "/change /tn \"\\Microsoft\\Windows\\Defrag\\ScheduledDefrag\" /enable");
                    EstadoDiagnostico.Text = "Optimización semanal activada.";
                    break;

                case "hibernacion":
                    if (!Confirmar("¿Apagar la hibernación? Libera el espacio de hiberfil.sys y también apaga el inicio rápido. Se vuelve a activar con «powercfg /h on»."))
                        return;
                    await Comando("powercfg", "/h off");
                    EstadoDiagnostico.Text = "Hibernación apagada.";
                    break;

                // Without admin rights the date and time settings page opens instead of syncing.
                // With them, an InvalidOperationException from starting the time service is
                // swallowed so the forced resync still runs, and any error from the resync reaches
                // the catch below.
                case "hora":
                    if (!App.EsAdmin)
                    {
                        AbrirSistema("ms-settings:dateandtime");
                        return;
                    }
                    try { await Comando("net", "start w32time"); } catch (InvalidOperationException) { }
                    await Comando("w32tm", "/resync /force");
                    EstadoDiagnostico.Text = "Hora sincronizada con el servidor de Windows.";
                    break;

                case "sfc":
                    if (!Confirmar("Se abrirá una ventana que revisa y repara los archivos de Windows (DISM y SFC). Tarda entre 10 y 30 minutos; puedes seguir usando el equipo. No la cierres hasta que termine."))
                        return;
                    // /k keeps the console open after DISM and sfc finish, and the runas verb with
                    // shell execute asks Windows to elevate that window; the app does not wait for
                    // it.
                    Process.Start(new ProcessStartInfo("cmd.exe", "/k title Reparar archivos de Windows & DISM /Online /Cleanup-Image /RestoreHealth & sfc /scannow & echo. & echo Listo. Reinicia el equipo.")
                    { UseShellExecute = true, Verb = "runas" });
                    EstadoDiagnostico.Text = "Reparación en curso en la otra ventana.";
                    return;

                case "tareas":
                    AbrirSistema("taskmgr.exe");
                    return;

                case "net35":
                    AbrirSistema("optionalfeatures.exe");
                    return;

                case "paginacion":
                    AbrirSistema("SystemPropertiesPerformance.exe");
                    return;

                // LiberarMemoria reports its result in EstadoRevisionAvisos, so that text is
                // copied into this view's status.
                case "liberar-memoria":
                    await LiberarMemoria();
                    EstadoDiagnostico.Text = EstadoRevisionAvisos.Text;
                    return;

                case "seguridad":
                    AbrirSistema("windowsdefender:");
                    return;

                case "programas":
                    AbrirSistema("ms-settings:appsfeatures");
                    return;

                case "windows-update":
                    AbrirSistema("ms-settings:windowsupdate");
                    return;

                case "dispositivos":
                    AbrirSistema("devmgmt.msc");
                    return;

                case "limpieza":
                    AbrirVista("limpieza");
                    await AnalizarLimpieza();
                    return;

                // Strips the four-character prefix, so the key url:X opens X, but only after the
                // user confirms.
                case string c when c.StartsWith("url:"):
                    string direccion = c[4..];
                    if (Confirmar($"Se abrirá la página oficial en tu navegador:\n{direccion}"))
                        AbrirSistema(direccion);
                    return;

                // Only the segment after the first colon is passed as the id, so deshacer:p2p
                // calls CambiarAjusteDiagnostico("p2p", true) and ajuste:p2p calls it with false.
                case string c when c.StartsWith("ajuste:") || c.StartsWith("deshacer:"):
                    string[] partes = c.Split(':');
                    await CambiarAjusteDiagnostico(partes[1], c.StartsWith("deshacer:"));
                    return;

                // Any other key is taken as the name of a view to open.
                default:
                    AbrirVista(clave);
                    return;
            }
        }
        catch (Exception ex)
        {
            // Returning here skips the re-analysis hint so the error message stands alone.
            EstadoDiagnostico.Text = $"No se pudo aplicar. {ex.Message}";
            return;
        }
        EstadoDiagnostico.Text += " Vuelve a analizar para confirmar.";
    }

    /// <summary>
    /// Runs the chosen recommendation, then re-runs AnalizarEquipoJuego in every case; an unknown
    /// or missing Tag skips straight to the re-analysis.
    /// </summary>
    async void Recomendar(object sender, RoutedEventArgs e)
    {
        switch ((sender as Button)?.Tag as string)
        {
            case "liberar-memoria": await LiberarMemoria(); EstadoEquipoJuego.Text = EstadoRevisionAvisos.Text; break;
            case "preparar":        await PrepararWindows(); break;
            case "hz":              await SubirHz(); break;
        }
        await AnalizarEquipoJuego();
    }

    async void RestaurarLoteDebloat(object sender, RoutedEventArgs e)
    {
        // Ignores clicks on rows with nothing left to undo, or while another optimization is
        // running.
        if ((sender as Button)?.DataContext is not FilaLote fila || !fila.PuedeDeshacer || _ocupadoOptimizacion)
            return;

        if (MessageBox.Show(this, $"¿Deshacer los cambios que aún tienen respaldo del lote «{fila.Lote.Nombre}»?",
            "Deshacer lote", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // Assigned inside the delegate and read after the await; it stays null if Deshacer throws
        // before returning.
        LoteAjustes? resultado = null;
        await EjecutarOptimizacion(() =>
        {
            resultado = HistorialAjustes.Deshacer(fila.Lote.Id);
            var restaurados = resultado.Cambios.Count(c => c.Estado == "Restaurado");
            // Joins the restored count with one name-and-error entry per failed change, so two
            // restored changes plus one failure give "2 ajustes restaurados. Name: error".
            return string.Join(" ", new[] { $"{restaurados} ajustes restaurados." }
                .Concat(resultado.Cambios.Where(c => c.Error != null).Select(c => c.Nombre + ": " + c.Error)));
        }, "Guardando cambios");

        // A restart is recorded only if at least one change that was actually restored asks for
        // reiniciar; the == true comparison also covers a null result.
        if (resultado?.Cambios.Any(c => c.Estado == "Restaurado" && c.Reinicio == "reiniciar") == true)
            RegistrarReinicio();
        ActualizarListaRestauracion();
        // Clears the loaded flag so the debloat data is treated as stale after the undo.
        _debloatCargado = false;
    }

    /// <summary>Saca la app del inicio de Windows, que es lo que la hace abrir sola al encender el equipo.</summary>
    async void DesactivarInicio(object sender, RoutedEventArgs e)
    {
        // The property pattern also skips rows whose Programa is null.
        if ((sender as Button)?.DataContext is not FilaRetraso { Programa: { } programa })
            return;

        await EjecutarOptimizacion(() =>
        {
            Inicio.Cambiar(programa, activo: false);
            // Falls back to Nombre when Titulo is empty.
            return $"{(programa.Titulo.Length > 0 ? programa.Titulo : programa.Nombre)} ya no abre con Windows. El próximo inicio debería ser más rápido.";
        }, "Guardando cambios");
    }
}

/// <summary>
/// Bindable row for one adjustment in the debloat list; only Elegido raises change notifications,
/// and the other flags are fixed at creation.
/// </summary>
public class FilaDebloat : INotifyPropertyChanged
{
    public required Ajuste Ajuste { get; init; }
    public bool Avanzado { get; init; }
    public bool Aplicado { get; init; }
    public bool ConRespaldo { get; init; }

    public bool Permitido => !Ajuste.NecesitaAdmin || App.EsAdmin;
    /// <summary>
    /// A row can be checked only when it is allowed and neither applied nor backed up, so an
    /// adjustment that is already applied cannot be queued again.
    /// </summary>
    public bool Marcable => Permitido && !Aplicado && !ConRespaldo;
    /// <summary>
    /// Known ids get a fixed consequence text; any other id falls back to the adjustment's own
    /// description.
    /// </summary>
    public string Impacto => Ajuste.Id switch
    {
        "widgets" => "Perderás el acceso a los widgets de clima y noticias desde la barra de tareas.",
        "recall" => "Dejarás de tener nuevas capturas para buscar actividades anteriores con Recall.",
        "segundoplano" => "Algunas apps de Microsoft Store podrían dejar de sincronizar o avisar con la ventana cerrada.",
        "edge-fondo" => "Edge puede tardar más en abrir y dejar de ejecutar extensiones de fondo cuando lo cierras.",
        "telemetria" => "Reduce los datos de diagnóstico compartidos. El alcance depende de la edición de Windows.",
        "p2p" => "Windows dejará de compartir actualizaciones con otros equipos. Seguirá descargándolas de Microsoft.",
        _ => Ajuste.Descripcion
    };
    public string Recuperacion => Ajuste.Reinicio is null
        ? "Se puede deshacer desde Debloat."
        : $"Requiere {Ajuste.Reinicio} para aplicar o restaurar el cambio.";
    public bool Elegido { get => _elegido; set { _elegido = value; PropertyChanged?.Invoke(this, new(nameof(Elegido))); } }
    private bool _elegido;
    /// <summary>
    /// Applied rows report whether a backup exists; unapplied rows report the admin requirement
    /// before falling back to the plain not-applied state.
    /// </summary>
    public string Estado => Aplicado ? ConRespaldo ? "Aplicado por NexCore" : "Ya estaba aplicado" : !Permitido ? "Necesita administrador" : "Sin aplicar";
    /// <summary>
    /// Undo is shown only for rows with a backup, the same rows Marcable excludes for that reason.
    /// </summary>
    public Visibility VerDeshacer => ConRespaldo ? Visibility.Visible : Visibility.Collapsed;
    public event PropertyChangedEventHandler? PropertyChanged;
}
