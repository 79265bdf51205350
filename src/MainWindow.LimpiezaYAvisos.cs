/*
 * Backs the window's measurement, preference, notice and cleanup buttons. Preference handlers
 * write to Config.Actual, call Guardar and put the old value back if saving throws, so memory and
 * disk stay in step. Diagnosticar builds the ordered notice list from cheap checks on each call
 * and from costlier device and DNS checks cached for two minutes. Quick cleanup and full cleanup
 * share the _limpiezaEnCurso flag, so only one runs at a time. Cleanup and update searches set
 * _proximosAvisos to DateTime.MinValue so the next refresh rebuilds the notices right away.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using KitRendimiento.Servicios;

namespace KitRendimiento
{
    public partial class MainWindow : Window
    {
        private async void MedirFluidez_Click(object sender, RoutedEventArgs e)
        {
            // Returns early while a capture is running or the game is changing, and when no game
            // is selected.
            if (_midiendoFluidez || _cambiandoJuego ||
                ListaJuegosOptimizacion.SelectedItem is not Juego juego) return;
            if (!App.EsAdmin)
            {
                EstadoFluidez.Text = "Abre NorvoLio como administrador para medir.";
                return;
            }

            // The flag is set before the first await, so a second click during the 30-second
            // capture returns at the guard above.
            _midiendoFluidez = true;
            ListaJuegosOptimizacion.IsEnabled = MedirFluidez.IsEnabled = 
                MejorasJuego.IsEnabled = RestaurarJuego.IsEnabled = false;
            try
            {
                // Finding the game's process may block, so it runs on a worker thread.
                var pid = await Task.Run(() => PruebaJuego.Proceso(juego));
                if (!PruebaJuego.TieneMotor)
                {
                    // Cancelling returns from inside the try, so the finally block still
                    // re-enables the controls.
                    if (MessageBox.Show(this,
                        "NorvoLio necesita descargar PresentMon y verificar su SHA-256. ¿Continuar?",
                        "Medir FPS", MessageBoxButton.OKCancel, MessageBoxImage.Question)
                        != MessageBoxResult.OK) return;
                    EstadoFluidez.Text = "Preparando PresentMon…";
                    await PruebaJuego.Preparar();
                }
                // Whether a backup exists at this moment tags the result as optimized or not;
                // MostrarHistorialFluidez splits results into before and after by this tag.
                var optimizado = OptimizarJuego.TieneRespaldo(juego);
                EstadoFluidez.Text = "Vuelve al juego. La captura dura 30 s.";
                var fluidez = await PruebaJuego.Medir(pid);
                PruebaJuego.Guardar(juego, fluidez, optimizado);
                EstadoFluidez.Text = "Medición guardada.";
            }
            catch (Exception ex) { EstadoFluidez.Text = ex.Message; }
            finally
            {
                _midiendoFluidez = false;
                ListaJuegosOptimizacion.IsEnabled = MedirFluidez.IsEnabled = RestaurarJuego.IsEnabled = true;
                MostrarConsejoJuego();
            }
        }

        /// <summary>Compara el último valor medido antes y después de NorvoLio.</summary>
        private void MostrarHistorialFluidez(Juego juego)
        {
            // With no game selected, the comparison panel is hidden and nothing else is read.
            PanelComparacionJuego.Visibility = juego == null ? Visibility.Collapsed : Visibility.Visible;
            if (juego == null) return;

            // A game that has never been measured gets an empty list, so both sides show
            // DescribirFluidez(null).
            var historial = Config.Actual.Fluidez.GetValueOrDefault(juego.Id) ?? new List<ResultadoFluidez>();
            var antes = historial.LastOrDefault(x => !x.Optimizado);
            // "After" must be newer than "before". With history [A not optimized t1, B optimized
            // t2, C not optimized t3], antes is C and despues is null, even though B exists. With
            // no "before" at all, the latest optimized run is shown.
            var despues = antes == null ? historial.LastOrDefault(x => x.Optimizado) :
                historial.LastOrDefault(x => x.Optimizado && x.Fecha > antes.Fecha);
            AntesFluidez.Text = DescribirFluidez(antes);
            DespuesFluidez.Text = DescribirFluidez(despues);
            // The note appears only when both runs exist and their scenes differ by an exact,
            // case-sensitive comparison.
            NotaComparacionJuego.Visibility = antes != null && despues != null &&
                !string.Equals(antes.Escena, despues.Escena, StringComparison.Ordinal)
                ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Moves the single Limpieza element between the Health host and the Tools host.
        /// </summary>
        private void MostrarLimpiezaEn(bool salud)
        {
            if (Limpieza == null) return;
            var hacia = salud ? LimpiezaEnSalud : LimpiezaEnHerramientas;
            var desde = salud ? LimpiezaEnHerramientas : LimpiezaEnSalud;
            // If the element is already in the target host, nothing changes.
            if (ReferenceEquals(hacia.Content, Limpieza)) return;
            // The old host must release the element before the new one takes it, because a WPF
            // element can have only one parent.
            desde.Content = null;
            hacia.Content = Limpieza;
        }

        private void GuardarSaludo_Click(object sender, RoutedEventArgs e)
        {
            var nuevoNombre = NombreSaludo.Text.Trim();
            // Trim has already removed whitespace at both ends, so this only rejects control
            // characters such as tabs or line breaks inside the name.
            if (nuevoNombre.Any(char.IsControl))
            {
                EstadoSaludo.Text = "Usa un nombre sin saltos de línea ni tabulaciones.";
                return;
            }
            var anterior = Config.Actual.NombreSaludo;
            // An empty name is stored as null, which makes the greeting fall back to the computer
            // name.
            Config.Actual.NombreSaludo = nuevoNombre.Length == 0 ? null : nuevoNombre;
            try { Config.Actual.Guardar(); }
            catch (Exception ex)
            {
                // Restores the previous value so the in-memory config matches what is still on
                // disk.
                Config.Actual.NombreSaludo = anterior;
                EstadoSaludo.Text = "No se pudo guardar el saludo. " + ex.Message;
                return;
            }
            NombreSaludo.Text = nuevoNombre;
            _vm.ActualizarSaludo();
            EstadoSaludo.Text = nuevoNombre.Length == 0 ? "Se usará el nombre de este equipo." : "Saludo actualizado.";
        }

        private void RevisarAviso_Click(object sender, RoutedEventArgs e)
        {
            // Only buttons whose DataContext is an Aviso qualify, and "Bien" notices can't be
            // marked as reviewed.
            if (!(sender is Button { DataContext: Aviso aviso }) || aviso.Nivel == "Bien") return;
            var revisados = Config.Actual.AvisosRevisados;
            // If the key is missing, anterior stays default(DateTime), and the rollback uses that
            // to know the key didn't exist.
            revisados.TryGetValue(aviso.Clave, out var anterior);
            // Toggles the state: a reviewed notice loses its timestamp, a pending one gets the
            // current UTC time.
            if (aviso.Revisado) revisados.Remove(aviso.Clave);
            else revisados[aviso.Clave] = DateTime.UtcNow;
            try { Config.Actual.Guardar(); }
            catch (Exception ex)
            {
                if (anterior == default) revisados.Remove(aviso.Clave);
                else revisados[aviso.Clave] = anterior;
                EstadoRevisionAvisos.Text = "No se pudo guardar el estado. " + ex.Message;
                return;
            }
            // The visible flag flips only after the save succeeds, so on failure the UI keeps
            // showing the stored state.
            aviso.Revisado = !aviso.Revisado;
            EstadoRevisionAvisos.Text = aviso.Revisado ? "Aviso revisado." : "Aviso pendiente.";
            _vm.ActualizarEstadoAvisos();
        }

        private void CambiarDiagnostico_Click(object sender, RoutedEventArgs e)
        {
            var anterior = Config.Actual.EnviarDiagnostico;
            Config.Actual.EnviarDiagnostico = EnviarDiagnostico.IsChecked == true;
            try { Config.Actual.Guardar(); }
            catch (Exception ex)
            {
                Config.Actual.EnviarDiagnostico = anterior;
                // The checkbox is also reset so it doesn't show a value that wasn't saved.
                EnviarDiagnostico.IsChecked = anterior;
                EstadoActualizacion.Text = "No se pudo guardar la preferencia. " + ex.Message;
                return;
            }
            // Logging is only started here when the option is turned on.
            if (Config.Actual.EnviarDiagnostico) Registro.Iniciar();
        }

        private void CambiarModoLigero_Click(object sender, RoutedEventArgs e)
        {
            var anterior = Config.Actual.ModoLigero;
            Config.Actual.ModoLigero = ModoLigero.IsChecked == true;
            try
            {
                Config.Actual.Guardar();
                // The refresh interval changes only after a successful save: 2 s in light mode, 1
                // s otherwise.
                _reloj.Interval = TimeSpan.FromSeconds(Config.Actual.ModoLigero ? 2 : 1);
            }
            catch (Exception ex)
            {
                Config.Actual.ModoLigero = anterior;
                ModoLigero.IsChecked = anterior;
                EstadoActualizacion.Text = "No se pudo guardar la preferencia. " + ex.Message;
            }
        }

        private async Task<List<Aviso>> Diagnosticar(List<Lectura> lecturas)
        {
            // The base checks run on a worker thread with the lecturas list and the admin state.
            var avisos = await Task.Run(() => Estado.Revisar(lecturas, App.EsAdmin));
            // Device and DNS checks run at most once every two minutes. Between runs, the cached
            // _avisosDispositivos and _fallaDns are added again on every call.
            if (DateTime.UtcNow >= _proximoDiagnostico)
            {
                _proximoDiagnostico = DateTime.UtcNow.AddMinutes(2);
                _avisosDispositivos = await Task.Run(Estado.DispositivosConProblemas);
                var falla = _vm.Red.Destinos.Any(
                    d => d.Host == "1.1.1.1" && int.TryParse(d.Ultimo, out _));
                if (falla) falla = await Red.FallaResolucionDns();
                _fallaDns = falla;
            }
            avisos.AddRange(_avisosDispositivos);
            // Admins are offered the DNS action and everyone else the network view, because the
            // two actions differ in what they need.
            if (_fallaDns)
                avisos.Add(new Aviso("Atención",
                 "La IP de prueba respondió, pero Windows no pudo resolver dos dominios de prueba.",
                    App.EsAdmin ? "dns" : "red",
                    App.EsAdmin ? "Limpiar caché DNS" : "Ver conexión",
                    "dns-falla"));
            // Shown while BuscarActualizacion has left a found version in _actualizacion.
            if (_actualizacion != null)
                avisos.Add(new Aviso("Info", $"NorvoLio {_actualizacion.Version} está disponible.",
                    "actualizacion", "Abrir actualización", "version:" + _actualizacion.Version));
            var medicionDisco = _vm.Disco.MedicionLenta;
            if (medicionDisco != null)
                avisos.Add(new Aviso("Atención", medicionDisco, "disco-velocidad", "Ver medición", "medicion-disco-lenta"));
            if (Config.Actual.AjustesDesdeInicio.Count > 0)
                avisos.Add(new Aviso("Info", "Puedes restaurar los ajustes de rendimiento que aplicaste desde un lote.",
                   "restaurar-lote", "Restaurar mejoras", "respaldos-lote"));

            // Si hay advertencias o errores, sobran los avisos de que todo va bien.
            if (avisos.Any(x => x.Nivel is "Atención" or "Error"))
                avisos.RemoveAll(x => x.Nivel == "Bien");

            // Lo más serio primero para que un aviso nuevo no pase desapercibido.
            return avisos.OrderBy(a => a.Nivel == "Error" ? 0 : a.Nivel == "Atención" ? 1 : 2).ToList();
        }

        private void AbrirSistema(string destino)
        {
            // UseShellExecute lets a URL or path open in its default handler. Any failure is shown
            // in the notices status line.
            try { Process.Start(new ProcessStartInfo(destino) { UseShellExecute = true }); }
            catch (Exception ex) { EstadoRevisionAvisos.Text = "No se pudo abrir. " + ex.Message; }
        }

        private async Task BuscarActualizacion()
        {
            // Skips the call while a previous search is still awaiting.
            if (_buscandoActualizacion) return;
            if (!Actualizaciones.HayCanal)
            {
                EstadoActualizacion.Text = "Canal de actualizaciones sin configurar.";
                return;
            }
            _buscandoActualizacion = true;
            EstadoActualizacion.Text = "Buscando una versión nueva…";
            try
            {
                // A null result clears any earlier found version, which also removes the update
                // notice on the next diagnosis. If the search throws, the previous value is kept.
                _actualizacion = await Actualizaciones.Buscar();
                EstadoActualizacion.Text = _actualizacion == null
                    ? "Tienes la versión más reciente del canal."
                    : $"Versión {_actualizacion.Version} disponible.";
                AbrirNuevaVersion.Visibility = _actualizacion == null ? Visibility.Collapsed : Visibility.Visible;
                // Forces the notices to refresh on the next tick so the update notice appears or
                // disappears.
                _proximosAvisos = DateTime.MinValue;
            }
            catch (Exception ex) { EstadoActualizacion.Text = "No se pudo consultar el canal. " + ex.Message; }
            finally { _buscandoActualizacion = false; }
        }

        private async void BuscarActualizacion_Click(object sender, RoutedEventArgs e) =>
            await BuscarActualizacion();

        private void AbrirNuevaVersion_Click(object sender, RoutedEventArgs e)
        {
            if (_actualizacion != null) AbrirSistema(_actualizacion.Pagina.AbsoluteUri);
        }

        private async void PrevisualizarLimpieza_Click(object sender, RoutedEventArgs e) => await AnalizarLimpieza();

        private async Task AnalizarLimpieza()
        {
            // The button's enabled state doubles as the in-progress guard, because it is disabled
            // until the analysis ends.
            if (!PrevisualizarLimpieza.IsEnabled) return;
            PrevisualizarLimpieza.IsEnabled = EjecutarLimpieza.IsEnabled = false;
            EstadoLimpieza.Text = "Analizando…";
            try
            {
                // Saves the user's choices by Id before rebuilding the categories, so a refresh
                // keeps the boxes that were already ticked.
                var elegidas = _limpieza.ToDictionary(c => c.Id, c => c.Elegida);
                _limpieza = Mantenimiento.Categorias();
                foreach (var c in _limpieza)
                {
                    if (elegidas.TryGetValue(c.Id, out var v)) c.Elegida = v;
                    if (!c.Disponible) c.Elegida = false; // una opción no disponible no se marca
                }
                // The list is bound before measuring, so rows can fill in as each category is
                // measured.
                ListaLimpieza.ItemsSource = _limpieza;
                foreach (var c in _limpieza)
                    await Task.Run(() => Mantenimiento.Medir(c));
                // Categories that aren't available are left out of the total even if they report
                // bytes.
                var total = _limpieza.Where(c => c.Disponible).Sum(c => c.Bytes);
                EstadoLimpieza.Text = "Se pueden liberar hasta " + Formato.Bytes(total) + "." +
                    (App.EsAdmin ? "" : " Abre el programa como administrador para incluir los archivos de Windows.");
            }
            catch (Exception ex) { EstadoLimpieza.Text = "No se pudo analizar. " + ex.Message; }
            finally { PrevisualizarLimpieza.IsEnabled = EjecutarLimpieza.IsEnabled = true; }
        }

        /// <summary>Limpia los temporales y vacía la memoria con un solo gesto.</summary>
        private async void CoheteInicio_Click(object sender, RoutedEventArgs e)
        {
            // The dialog defaults to No. Clicks during any cleanup return here because the flag is
            // shared with EjecutarLimpieza.
            if (_limpiezaEnCurso || MessageBox.Show(this,
                "¿Borrar los temporales de tu cuenta con más de 24 horas y liberar memoria? Los temporales se eliminan de forma permanente.",
                "Limpieza rápida", MessageBoxButton.YesNo, MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes) return;
            _limpiezaEnCurso = true;
            CoheteInicio.IsEnabled = false;
            EstadoCoheteInicio.Visibility = Visibility.Visible;
            // El cohete oscila mientras dura la limpieza, si Windows permite animaciones.
            var vuelo = new System.Windows.Media.Animation.DoubleAnimation(
                0, -9, TimeSpan.FromMilliseconds(470))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
            };
            // Without this system setting, the rocket stays still but the cleanup still runs.
            if (SystemParameters.ClientAreaAnimation)
                VueloCoheteInicio.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, vuelo);

            string disco = null;
            try
            {
                EstadoCoheteInicio.Text = "Limpiando temporales…";
                // Solo los temporales del usuario.
                var resultado = await Task.Run(() => Mantenimiento.Limpiar(
                    Mantenimiento.Categorias().Single(c => c.Id == "temp-usuario")));
                disco = "Disco: " + Formato.Bytes(resultado.Bytes) + " liberados" +
                    (resultado.EnUso > 0 ? $" · {resultado.EnUso:N0} omitidos" : "");
                EstadoCoheteInicio.Text = disco + ". Liberando memoria…";
                var memoria = await Task.Run(Memoria.LiberarAhora);
                EstadoCoheteInicio.Text = disco + ". RAM liberada: " +
                    Formato.Bytes(memoria.Liberados) + ".";
            }
            catch (Exception ex)
            {
                // disco is still null only if the temp-file step failed; otherwise the disk result
                // is kept and only the memory failure is reported.
                EstadoCoheteInicio.Text = disco == null
                    ? "No se pudo completar la limpieza. " + ex.Message
                    : disco + ". No se pudo liberar memoria. " + ex.Message;
            }
            finally
            {
                // Passing null removes the animation and returns the rocket to its base position,
                // even if the animation never started.
                VueloCoheteInicio.BeginAnimation(System.Windows.Media.TranslateTransform.YProperty, null);
                _limpiezaEnCurso = false;
                CoheteInicio.IsEnabled = true;
                _proximosAvisos = DateTime.MinValue;
            }
        }

        private async void EjecutarLimpieza_Click(object sender, RoutedEventArgs e)
        {
            if (_limpiezaEnCurso) return;
            // Only ticked, available groups that have files are cleaned.
            var elegidas = _limpieza.Where(c => c.Elegida && c.Disponible && c.Archivos > 0).ToArray();
            if (elegidas.Length == 0) { EstadoLimpieza.Text = "Marca al menos un grupo con archivos."; return; }
            var total = elegidas.Sum(c => c.Bytes);
            var avisoPapelera = elegidas.Any(c => c.EsPapelera) ? " Incluye vaciar la Papelera." : "";
            if (MessageBox.Show(this, $"¿Eliminar {Formato.Bytes(total)} de {elegidas.Length} grupos? Se borran de forma permanente.{avisoPapelera}",
                "Confirmar limpieza", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            _limpiezaEnCurso = true;
            PrevisualizarLimpieza.IsEnabled = EjecutarLimpieza.IsEnabled = false;
            int borrados = 0, enUso = 0; long liberados = 0;
            // The pending space notice is taken and cleared, so it is used by one cleanup only.
            var aviso = _avisoEspacio;
            _avisoEspacio = null;
            long? antes = null;
            try
            {
                var unidad = aviso?.Unidad;
                if (unidad != null)
                    antes = await Task.Run(() => AccionesInicio.EspacioLibre(unidad));
                foreach (var c in elegidas)
                {
                    EstadoLimpieza.Text = "Limpiando " + c.Nombre.ToLowerInvariant() + "…";
                    var r = await Task.Run(() => Mantenimiento.Limpiar(c));
                    borrados += r.Borrados; enUso += r.EnUso; liberados += r.Bytes;
                    // Each group is measured again after cleaning, so its row shows what is left,
                    // such as files that were in use.
                    await Task.Run(() => Mantenimiento.Medir(c));
                }
                EstadoLimpieza.Text = $"Listo: {Formato.Bytes(liberados)} liberados ({borrados:N0} archivos)." +
                    (enUso > 0 ? $" {enUso:N0} estaban en uso y quedaron para la próxima." : "");
            }
            catch (Exception ex) { EstadoLimpieza.Text = "La limpieza se detuvo. " + ex.Message; }
            finally
            {
                _limpiezaEnCurso = false;
                PrevisualizarLimpieza.IsEnabled = EjecutarLimpieza.IsEnabled = true;
            }

            // This runs even if the loop threw, so the record uses the bytes freed up to that
            // point.
            var medida = aviso?.Unidad;
            if (medida != null)
            {
                var despues = await Task.Run(() => AccionesInicio.EspacioLibre(medida));
                // Saves the result and opens the notices panel so the user sees the
                // before-and-after result.
                GuardarIntervencionInicio(AccionesInicio.Espacio(aviso.Texto, medida, antes, despues, liberados));
                PanelAvisos.IsExpanded = true;
                VerResultadoLimpiezaInicio.Visibility = Visibility.Visible;
            }
            _proximosAvisos = DateTime.MinValue;
        }

        private async void LiberarMemoria_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button pulsado) pulsado.IsEnabled = false;
            try
            {
                await LiberarMemoria();
                // Copies the status that LiberarMemoria leaves in EstadoRevisionAvisos to the
                // Tools panel.
                EstadoMemoriaHerramientas.Text = EstadoRevisionAvisos.Text;
            }
            finally
            {
                // The finally block re-enables the button even when LiberarMemoria throws.
                if (sender is Button boton) boton.IsEnabled = true;
            }
        }
    }
}
