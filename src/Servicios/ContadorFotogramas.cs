using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace KitRendimiento.Servicios;

/// <summary>Una lectura del ritmo de imagen: la que da la cifra principal y el «1%» que delata los tirones.</summary>
public record LecturaFps(double Fps, double UnoPorCiento);

/// <summary>
/// Mide los fotogramas por segundo del juego que está al frente. No pone ningún código dentro del
/// juego, sino que escucha a PresentMon, la herramienta de Intel que lee el mismo
/// hecho desde Windows: cada vez que el juego entrega una imagen al sistema. Eso vale para DirectX,
/// Vulkan y OpenGL con un solo método, y no puede afectar a un juego protegido.
/// </summary>
public sealed class ContadorFotogramas : IDisposable {
    internal const string Huella = "B2A706BC6AD475749E3B7E3409263AA1E6906D45BDCF993F6DBC0F660188F1AF";
    readonly Process _motor;
    readonly Queue<(DateTime cuando, double milisegundos)> _ventana = new();
    readonly object _candado = new();

    public event Action<LecturaFps>? Lectura;

    /// <summary>Proceso a observar.</summary>
    public int Pid { get; }

    ContadorFotogramas(Process motor, int pid) { _motor = motor; Pid = pid; }

    /// <summary>Cómo se lanza PresentMon para seguir al proceso <paramref name="pid"/>, con su
    /// salida CSV por la consola. La prueba de fluidez lo lanza igual, con otra sesión.</summary>
    internal static ProcessStartInfo Arranque(string exe, int pid, string sesion) {
        var inicio = new ProcessStartInfo(exe) {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            WorkingDirectory = Environment.SystemDirectory,
        };
        // Each argument is passed separately. Reusing a fixed session name with
        // --stop_existing_session ends one left open by an earlier run.
        foreach (var argumento in new[] { "--process_id", pid.ToString(CultureInfo.InvariantCulture), "--output_stdout",
            "--no_console_stats", "--terminate_on_proc_exit", "--stop_existing_session",
            "--session_name", sesion, "--v1_metrics" }) inicio.ArgumentList.Add(argumento);
        return inicio;
    }

    /// <summary>Arranca el motor de medida. Null si no hay permisos de administrador, el ejecutable no está en disco o su huella no coincide.</summary>
    public static ContadorFotogramas? Iniciar(int pid) {
        var exe = Path.Combine(Config.Carpeta, "PresentMon-2.6.0-x64.exe");
        if (!App.EsAdmin) return null;
        if (!File.Exists(exe)) return null;
        // The file is hashed as it sits on disk right before launching, and any mismatch returns
        // null. It stays open, shared for reading only, until the method returns, so nobody can
        // replace it between the hash and the launch.
        using var stream = File.OpenRead(exe);
        if (!Convert.ToHexString(SHA256.HashData(stream)).Equals(Huella, StringComparison.Ordinal)) return null;
        var motor = Process.Start(Arranque(exe, pid, "NorvoLio-contador"));
        if (motor is null) return null;
        var contador = new ContadorFotogramas(motor, pid);
        // La consola debe vaciarse aunque no nos importe — si no, se llena y el motor se queda mudo.
        motor.ErrorDataReceived += (_, _) => { };
        motor.BeginErrorReadLine();
        // Iniciar returns at once. Lectura is raised on a pool thread, so UI handlers must switch
        // to the dispatcher.
        _ = Task.Run(contador.Leer);
        return contador;
    }

    async Task Leer() {
        // The first line is the CSV header. If the tool exits before writing it, nothing is
        // measured.
        var columnas = await _motor.StandardOutput.ReadLineAsync();
        if (columnas is null) return;
        var campos = columnas.Split(',');
        // Por el nombre, no por la posición.
        var posMs = Array.FindIndex(campos, c => c.Trim().Equals("MsBetweenPresents", StringComparison.OrdinalIgnoreCase));
        var posPid = Array.FindIndex(campos, c => c.Trim().Equals("ProcessID", StringComparison.OrdinalIgnoreCase));
        // When the header lacks the column, use column 10 if there are at least 11 columns,
        // otherwise column 1.
        if (posMs < 0) posMs = campos.Length > 10 ? 10 : 1; // salvavidas si la versión nombra distinto
        string? linea;
        while ((linea = await _motor.StandardOutput.ReadLineAsync()) is not null) {
            var c = linea.Split(',');
            if (c.Length <= posMs) continue;
            // --terminate_on_proc_exit no basta: la sesión de ETW se queda abierta y siguen llegando
            // imágenes mucho rato después de cerrar el juego. Solo cuenta lo que hizo el juego medido.
            if (posPid < 0 || c.Length <= posPid || !int.TryParse(c[posPid], out var pidPintado) || pidPintado != Pid) continue;
            // Non-numeric, zero or negative intervals are skipped, so every kept value can divide
            // 1000.
            if (!double.TryParse(c[posMs], NumberStyles.Float, CultureInfo.InvariantCulture, out var ms) || ms <= 0) continue;
            var ahora = DateTime.Now;
            lock (_candado) {
                _ventana.Enqueue((ahora, ms));
                while (_ventana.Peek().cuando < ahora.AddSeconds(-1)) _ventana.Dequeue();
            }
            Lectura?.Invoke(Calcular(ahora));
        }
    }

    LecturaFps Calcular(DateTime ahora) {
        lock (_candado) {
            // Por tiempo en pantalla: los fotogramas lentos pesan lo que duran, y no lo mismo que los rápidos.
            var medidas = _ventana.Where(x => ahora - x.cuando <= TimeSpan.FromSeconds(1)).Select(x => x.milisegundos).ToArray();
            // Averaging intervals rather than per-frame rates: 10, 10 and 20 ms average 13.33 ms,
            // which is 75 fps, not the 83.3 a mean of rates would give.
            var fps = medidas.Length == 0 ? 0 : 1000.0 / medidas.Average();
            // El 1%: la media del 1% más lento (al menos una medida); este sí delata los tirones deprisa.
            var ordenadas = _ventana.Select(x => x.milisegundos).OrderByDescending(x => x).ToArray();
            // For example, 250 frames in the window gives the 2 slowest averaged. Under 200
            // frames, only the single slowest counts.
            var cuantas = Math.Max(1, ordenadas.Length / 100);
            var peores = ordenadas.Take(cuantas).ToArray();
            return new LecturaFps(fps, peores.Length == 0 ? 0d : 1000.0 / peores.Average());
        }
    }

    public void Dispose() {
        // The process can exit between the check and Kill, and that exception is ignored.
        try { if (!_motor.HasExited) _motor.Kill(); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        _motor.Dispose();
    }
}
