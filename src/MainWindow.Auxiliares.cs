/*
 * Supplies the main window with fixed sets of setting keys, an owned confirmation prompt and small
 * helper types that turn service data into display text and button state. The row records compute
 * every display property from the data they wrap each time it is read, so they hold no state of
 * their own. FinCarga is a disposable guard that hides the loading indicator when disposed,
 * however the operation ended. AvisoAudio forwards only the device notifications that change which
 * devices exist or are usable to one callback.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using KitRendimiento.Servicios;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Text.Json;
using System.Windows.Input;
using System.Collections.Generic;
using System.Linq;

namespace KitRendimiento
{
    public partial class MainWindow : Window
    {
        private static readonly TimeSpan BateriaVigente = TimeSpan.FromSeconds(30);

        private static readonly HashSet<string> DebloatPorDefecto = new()
        {
            "publicidad", "inicio-recomendaciones", "consejos",
            "bloqueo-anuncios", "sugerencias"
        };

        /// <summary>
        /// This set is the default set plus "busquedaweb" and "p2p".
        /// </summary>
        private static readonly HashSet<string> DebloatBasico = new()
        {
            "publicidad", "inicio-recomendaciones", "consejos",
            "bloqueo-anuncios", "sugerencias", "busquedaweb", "p2p"
        };

        // Los ajustes que, al activarse, casi siempre requieren administrador
        // para que tengan efecto completo.
        private static readonly HashSet<string> AccionesAdmin = new()
        {
            "sysmain", "trim", "defrag", "hibernacion", "sfc"
        };

        private static readonly string[] AjustesParaJugar =
        {
            "modojuego", "gamedvr", "energia", "hags", "ventana", "prioridadjuegos"
        };

        /// <summary>
        /// Confirma una acción que cambia la configuración de Windows o el rendimiento.
        /// Se muestra con la ventana como dueña, para que no quede oculta detrás.
        /// </summary>
        private bool Confirmar(string texto)
        {
            // Only OK gives true; Cancel, or closing the box with Esc or the close button, gives
            // false.
            return MessageBox.Show(this, texto, "Diagnóstico de Windows",
                MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
        }

        /// <summary>
        /// State changes, additions and removals all run the same callback with no arguments;
        /// default-device and property changes are ignored.
        /// </summary>
        private sealed class AvisoAudio : NAudio.CoreAudioApi.Interfaces.IMMNotificationClient
        {
            private readonly Action alCambiar;

            public AvisoAudio(Action cambio) { alCambiar = cambio; }

            public void OnDeviceStateChanged(string deviceId, NAudio.CoreAudioApi.DeviceState newState) => alCambiar();
            public void OnDeviceAdded(string pwstrDeviceId) => alCambiar();
            public void OnDeviceRemoved(string deviceId) => alCambiar();
            public void OnDefaultDeviceChanged(NAudio.CoreAudioApi.DataFlow flow, NAudio.CoreAudioApi.Role role, string defaultDeviceId) { }
            public void OnPropertyValueChanged(string pwstrDeviceId, NAudio.CoreAudioApi.PropertyKey key) { }
        }

        /// <summary>
        /// Oculta la carga una sola vez al terminar una operación, venga lo que venga
        /// (éxito, falla o cancelación).
        /// </summary>
        private sealed class FinCarga : IDisposable
        {
            private readonly MainWindow ventana;
            /// <summary>
            /// After the first Dispose, later calls return early, so OcultarCarga runs at most once
            /// per guard.
            /// </summary>
            private bool _listo;

            public FinCarga(MainWindow ventana) { this.ventana = ventana; }

            public void Dispose()
            {
                if (_listo) return;
                _listo = true;
                ventana.OcultarCarga();
            }
        }

        /// <summary>
        /// Una fila del panel de ajustes: el ajuste, su estado y si se puede cambiar.
        /// </summary>
        private sealed record FilaAjuste(
            KitRendimiento.Servicios.Ajuste Ajuste,
            bool Recomendado,
            bool Aplicado,
            bool ConRespaldo,
            string? Motivo = null)
        {
            /// <summary>
            /// Settings that do not need admin are always permitted; the others only when the app
            /// runs as admin.
            /// </summary>
            private bool Permitido => !Ajuste.NecesitaAdmin || App.EsAdmin;
            /// <summary>
            /// An applied setting with no backup shows "Ya estaba así" and cannot change, since
            /// there is nothing to undo; with a backup it shows "Deshacer" even if applied.
            /// </summary>
            public bool PuedeCambiar => Permitido && (ConRespaldo || !Aplicado);
            public string Accion => ConRespaldo ? "Deshacer" : (Aplicado ? "Ya estaba así" : "Aplicar");
            public string NombreAccesible => Accion + " · " + Ajuste.Nombre;
            public string Recomendacion => "Recomendado";
            /// <summary>
            /// Null or blank parts are dropped, e.g. not applied, no motive, note or restart, not
            /// permitted gives "Sin aplicar · Necesita administrador".
            /// </summary>
            public string Detalles => string.Join(" · ", new[]
            {
                Aplicado ? "Aplicado" : "Sin aplicar",
                Motivo,
                Ajuste.Nota,
                Ajuste.Reinicio == null ? null : "Requiere " + Ajuste.Reinicio,
                Permitido ? null : "Necesita administrador"
            }.Where(s => !string.IsNullOrWhiteSpace(s)));
        }

        private sealed record FilaLote(KitRendimiento.Servicios.LoteAjustes Lote)
        {
            /// <summary>
            /// Converted to local time, then formatted as the current culture's short date and
            /// time.
            /// </summary>
            public string Fecha => Lote.Fecha.ToLocalTime().ToString("g");
            /// <summary>
            /// True if any change is in one of these three states; an empty batch gives false.
            /// </summary>
            public bool PuedeDeshacer => Lote.Cambios.Any(c => c.Estado is "Aplicado" or "Revisar respaldo" or "Restauración pendiente");
            /// <summary>
            /// One line per change, with restart and error appended only when present.
            /// </summary>
            public string Detalle => string.Join("\n", Lote.Cambios.Select(c =>
                c.Nombre + " · " + c.Estado +
                (c.Reinicio == null ? "" : " · requiere " + c.Reinicio) +
                (c.Error == null ? "" : " · " + c.Error)));
        }

        /// <summary>
        /// The "—" placeholder passes through without a unit; otherwise the unit is appended
        /// directly, e.g. "42" and "%" give "42%".
        /// </summary>
        internal static string ValorTile(Tile t) => t.Valor != "—" ? t.Valor + t.Unidad : "—";
        internal static string DescribirPing(string nombre, (double? PromedioMs, double VariacionMs, double PerdidaPorcentaje) m)
        {
            // A null average means no reply, so variation and loss are not shown in that
            // case.
            if (m.PromedioMs is not { } ms) return nombre + ": no responde";
            // Each value is rounded to a whole number, e.g. 23.6, 4.2 and 0 give "name: 24 ms ·
            // variación 4 ms · 0 % perdidos".
            return $"{nombre}: {ms:0} ms · variación {m.VariacionMs:0} ms · {m.PerdidaPorcentaje:0} % perdidos";
        }
        /// <summary>
        /// A null result reads "Pendiente"; the scene goes on its own line only when it is not
        /// blank.
        /// </summary>
        internal static string DescribirFluidez(ResultadoFluidez? r) => r == null ? "Pendiente" :
            $"{r.Fps:0.0} FPS · 1 % bajo {r.Bajo:0.0} FPS · tirones {r.Tirones:0.0} %" +
            (string.IsNullOrWhiteSpace(r.Escena) ? "" : "\n" + r.Escena);
    }
}
