using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace KitRendimiento.Servicios
{
    /// <summary>
    /// Estadística de uso de NexCore. La app junta los eventos en una fila y la vacía cada
    /// 2 min con un POST a la ruta de registro. Cada envío lleva el id del equipo guardado en
    /// la config y la versión de la app. Quien tenga el diagnóstico apagado no manda nada.
    /// </summary>
    public static class Registro
    {
        private const string Destino = "https://telemetria.example/api/registro";
        private const int Maximo = 300;
        private static readonly object Bloqueo = new();
        private static readonly List<object> Pendientes = new();
        private static readonly HttpClient Cliente = new() { Timeout = TimeSpan.FromSeconds(10) };
        private static Timer? _reloj;
        private static int _enviando;
        private static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version is { } v
            ? $"{v.Major}.{v.Minor}.{v.Build}" : "0.0.0";

        /// <summary>
        /// Encendido solo si el usuario envía diagnóstico, fuera de las pruebas de captura y sin
        /// la variable de entorno que mueve la carpeta de datos (Config.VariableCarpeta).
        /// </summary>
        public static bool Activo => Config.Actual.EnviarDiagnostico
            && string.IsNullOrEmpty(Environment.GetEnvironmentVariable(Config.VariableCarpeta)) && SinCaptura();

        /// <summary>
        /// Aparte de Activo: así, con la carpeta de datos movida, decidir no toca la interfaz (App),
        /// que no existe donde el programa corre sin ventana, como en las pruebas.
        /// </summary>
        static bool SinCaptura() => App.Captura is null;

        public static void Iniciar()
        {
            if (!Activo)
            {
                return;
            }
            // Anything other than a 32-character id is replaced; "N" format yields exactly 32
            // hexadecimal digits with no dashes.
            if (Config.Actual.RegistroId is not { Length: 32 })
            {
                Config.Actual.RegistroId = Guid.NewGuid().ToString("N");
                // A failed save only means the id may be regenerated on the next start; startup is
                // not interrupted.
                try { Config.Actual.Guardar(); } catch { }
            }
            // The ??= keeps repeated calls from creating a second timer. First send after 15 s,
            // then every 2 min.
            _reloj ??= new Timer(_ => _ = Enviar(), null, TimeSpan.FromSeconds(15), TimeSpan.FromMinutes(2));
        }

        public static void Evento(string tipo, object? datos)
        {
            if (!Activo)
            {
                return;
            }
            lock (Bloqueo)
            {
                Pendientes.Add(new { t = DateTimeOffset.Now.ToString("o"), tipo, datos });
                // Cap of 300 events: when it is exceeded the oldest are discarded, so a long
                // offline stretch costs memory only up to that limit.
                if (Pendientes.Count > Maximo)
                {
                    Pendientes.RemoveRange(0, Pendientes.Count - Maximo);
                }
            }
        }

        /// <summary>
        /// Registra un error con su lugar, tipo, mensaje y traza, recortando lo que puede ser
        /// dato personal; la traza se corta a 4000 caracteres.
        /// </summary>
        public static void Error(string donde, Exception ex)
        {
            var resumen = ex.ToString();
            Evento("error", new
            {
                donde,
                tipo = ex.GetType().Name,
                mensaje = Limpiar(ex.Message),
                resumen = Limpiar(resumen).Length > 4000 ? Limpiar(resumen)[..4000] : Limpiar(resumen),
            });
        }

        /// <summary>Carpeta personal, nombre de usuario y equipo no salen nunca.</summary>
        public static string Limpiar(string? texto)
        {
            if (string.IsNullOrEmpty(texto))
            {
                return "";
            }
            var casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Paths of 3 characters or fewer, such as a drive root, are skipped because replacing
            // them would corrupt any path in the text.
            if (casa.Length > 3)
            {
                texto = texto.Replace(casa, "%USERPROFILE%", StringComparison.OrdinalIgnoreCase);
            }
            var usuario = Environment.UserName;
            // Names shorter than 3 letters are skipped because they would match inside ordinary
            // words.
            if (usuario.Length >= 3)
            {
                texto = texto.Replace(usuario, "<usuario>", StringComparison.OrdinalIgnoreCase);
            }
            var equipo = Environment.MachineName;
            if (equipo.Length >= 3)
            {
                texto = texto.Replace(equipo, "<equipo>", StringComparison.OrdinalIgnoreCase);
            }
            return texto;
        }

        public static async Task Enviar()
        {
            // The exchange lets only one send run at a time; a timer tick that lands while a post
            // is still pending returns at once instead of sending the same events twice.
            if (!Activo || Interlocked.Exchange(ref _enviando, 1) == 1)
            {
                return;
            }
            object[] lote;
            // The queue is swapped out under the lock so that new events can keep arriving while
            // the post is in flight, and they are never lost by the Clear.
            lock (Bloqueo)
            {
                lote = Pendientes.ToArray();
                Pendientes.Clear();
            }
            try
            {
                if (lote.Length == 0)
                {
                    return;
                }
                var cuerpo = JsonSerializer.Serialize(new { id = Config.Actual.RegistroId, version = Version, eventos = lote });
                using var respuesta = await Cliente.PostAsync(Destino, new StringContent(cuerpo, Encoding.UTF8, "application/json"));
                // 400 y 413: el servidor rechazó el lote; reintentarlo no cambiaría nada, así que se suelta.
                if (!respuesta.IsSuccessStatusCode
                    && (int)respuesta.StatusCode != 413
                    && (int)respuesta.StatusCode != 400)
                {
                    throw new HttpRequestException(respuesta.StatusCode.ToString());
                }
            }
            catch
            {
                // El lote vuelve a la fila y se reintenta en la próxima vuelta. Si se llena la
                // fila, se recorta por delante.
                lock (Bloqueo)
                {
                    // The failed batch is put back in front so that the oldest events keep their
                    // order ahead of any that arrived during the post.
                    Pendientes.InsertRange(0, lote);
                    // Trimming from the front drops the oldest events first; the queue never holds
                    // more than 300 after this step.
                    if (Pendientes.Count > Maximo)
                    {
                        Pendientes.RemoveRange(0, Pendientes.Count - Maximo);
                    }
                }
            }
            finally
            {
                Interlocked.Exchange(ref _enviando, 0);
            }
        }

        /// <summary>Última ronda antes de cerrar — máximo 3 s de espera.</summary>
        public static void Cerrar()
        {
            // Enviar runs on the thread pool so that Wait does not block on a captured UI context;
            // after 3 s the app closes anyway and the batch is lost.
            try { Task.Run(Enviar).Wait(3000); } catch { }
        }

        /// <summary>Resumen del equipo: modelo, CPU, memoria, disco, gráfica y versión de Windows.</summary>
        public static object DatosEquipo(string perfil, bool driver)
        {
            // If CurrentBuild cannot be read, build stays 0 and the version is reported as "10".
            var build = int.TryParse(Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CurrentBuild"), out var b) ? b : 0;
            var contexto = Contexto.Leer();
            return new
            {
                modelo = EquipoInfo.Modelo,
                cpu = Reg(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0", "ProcessorNameString"),
                nucleos = Environment.ProcessorCount,
                ramGb = Math.Round(contexto.RamGb, 1),
                sistema = contexto.SsdSistema is { } ssdSis ? (ssdSis ? "SSD" : "HDD") : "?",
                gpu = contexto.Gpu,
                notebook = contexto.Notebook,
                windows = $"{(build >= 22000 ? "11" : "10")} "
                          + $"{Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion")} "
                          + $"({build}.{Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "UBR")}) "
                          + $"{Reg(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "EditionID")}",
                admin = App.EsAdmin,
                perfil,
                driver,
            };
        }

        internal static string? Reg(string ruta, string valor)
        {
            try
            {
                using var clave = Registry.LocalMachine.OpenSubKey(ruta);
                // Returns null if the key or value does not exist, and also on any read error.
                return clave?.GetValue(valor)?.ToString()?.Trim();
            }
            catch
            {
                return null;
            }
        }
    }
}
