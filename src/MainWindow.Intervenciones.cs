/*
 * Turns the single button on a home-screen notice into the action named by the notice's Accion
 * string. Depending on that string, it opens a system tool, runs a startup intervention, adjusts
 * Wi‑Fi, starts the cleanup analysis, restores a batch or installs the driver. Any string not
 * matched opens the view with that name.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Principal;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using KitRendimiento.Servicios;
using Microsoft.Win32;

namespace KitRendimiento;

public partial class MainWindow : Window
{
    private async void Intervencion_Click(object sender, RoutedEventArgs e)
    {
        // Avisos riesgosos: un sólo botón. Cada opción traduce a la acción real
        // (y, si toca, a la página que la pide).
        if ((sender as Button)?.DataContext is not Aviso av || av.Accion == null) return;
        switch (av.Accion)
        {
            case "windows-update":
                AbrirSistema("ms-settings:windowsupdate");
                break;
            case "dispositivos":
                AbrirSistema("devmgmt.msc");
                break;
            case "tareas":
                AbrirSistema("taskmgr.exe");
                break;
            case "liberar-memoria":
                await EjecutarIntervencionInicio(() => Task.Run(() => AccionesInicio.MemoriaAlta(av.Texto)));
                break;
            case "dns":
                // This runs only if the process is already elevated and the user answers Yes, with
                // No as the default button. Without admin rights it exits silently.
                if (!App.EsAdmin || MessageBox.Show(this,
                        "¿Comprobar DNS y renovar la caché solo si ambos dominios siguen fallando?",
                        "Comprobar DNS", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes) break;
                await EjecutarIntervencionInicio(() => AccionesInicio.Dns(av.Texto));
                break;
            case "wifi-energia":
                await AjustarWifiInicio(av);
                break;
            case "limpieza":
                // The notice is kept only when it names a drive, otherwise the field is cleared.
                // This happens before the cleanup view opens and the analysis starts.
                _avisoEspacio = av.Unidad == null ? null : av;
                VerResultadoLimpiezaInicio.Visibility = Visibility.Collapsed;
                AbrirVista("limpieza");
                await AnalizarLimpieza();
                break;
            case "actualizacion":
                AbrirNuevaVersion_Click(sender, e);
                break;
            case "pawnio":
                // El botón está en Inicio, pero instalar necesita elevar y reabrir:
                if (sender is Button instalar) { instalar.IsEnabled = false; instalar.Content = "Instalando…"; }
                if (!App.EsAdmin)
                {
                    // If the elevated relaunch with the install argument succeeds, this window
                    // closes. If it fails, the notice is posted again so the button can be pressed
                    // once more.
                    if (App.Relanzar(true, new[] { "--instalar-pawnio" })) Close();
                    else _vm.PonerAvisos(new List<Aviso> {
                        new("Atención", "Para instalar el driver hay que aceptar el permiso de administrador.", "pawnio", "Instalar driver") });
                    break;
                }
                // The install runs on the thread pool. On failure the notices are replaced by the
                // error message with a retry action.
                var r = await Task.Run(PawnIOInstalador.Instalar);
                if (!r.Ok)
                {
                    _vm.PonerAvisos(new List<Aviso> { new("Error", r.Mensaje, "pawnio", "Reintentar") });
                    break;
                }
                _vm.PonerAvisos(new List<Aviso> { new("Bien", r.Mensaje + " Reabriendo el programa…") });
                // The pause keeps the success message visible before the non-elevated relaunch
                // closes this window.
                await Task.Delay(1200);
                if (App.Relanzar(false)) Close();
                break;
            case "restaurar-lote":
                await RestaurarLote();
                break;
            // Unmatched action strings are treated as view names.
            default:
                AbrirVista(av.Accion);
                break;
        }
    }
}
