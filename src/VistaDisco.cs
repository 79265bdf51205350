using System.IO;
using KitRendimiento.Servicios;

namespace KitRendimiento;

/// <summary>Vista Disco: la salud de cada disco y la prueba de velocidad de la unidad
/// elegida. Ningún método lanza: los errores quedan en <see cref="Avance"/>.</summary>
public class VistaDisco : Notif
{
    private CancellationTokenSource? _cancelar;

    private List<Seccion> _salud = [];
    public List<Seccion> Salud { get => _salud; private set => Set(ref _salud, value); }

    private List<string> _unidades = [];
    /// <summary>Unidades fijas con más de 2 GB libres, como "C:".</summary>
    public List<string> Unidades { get => _unidades; private set => Set(ref _unidades, value); }

    private string? _unidad;
    public string? Unidad { get => _unidad; set => Set(ref _unidad, value); }

    private string _avance = "La prueba escribe un archivo temporal de 1 GB y lo borra al terminar.";
    /// <summary>La fase en curso, o cómo terminó la última medición.</summary>
    public string Avance { get => _avance; private set => Set(ref _avance, value); }

    private bool _midiendo;
    public bool Midiendo
    {
        get => _midiendo;
        private set { if (Set(ref _midiendo, value)) OnCambio(nameof(NoMidiendo)); }
    }
    public bool NoMidiendo => !_midiendo;

    private List<Dato> _resultados = [];
    /// <summary>Las seis pasadas, en MB/s y operaciones por segundo.</summary>
    public List<Dato> Resultados { get => _resultados; private set => Set(ref _resultados, value); }

    private string _veredicto = "";
    public string Veredicto { get => _veredicto; private set => Set(ref _veredicto, value); }

    private string? _medicionLenta;
    /// <summary>Texto del aviso cuando la última medición salió lenta; null si no. Solo vive en
    /// memoria.</summary>
    public string? MedicionLenta { get => _medicionLenta; private set => Set(ref _medicionLenta, value); }

    /// <summary>Lee la salud y las unidades fuera de la interfaz y deja elegida la unidad de
    /// Windows, así Medir tiene unidad aunque nadie la haya elegido.</summary>
    public async Task Cargar()
    {
        try
        {
            var (salud, unidades) = await Task.Run(() => (DiscoSalud.Leer(), DiscoSalud.Unidades()));
            Salud = salud;
            Unidades = unidades;
            if (Unidad is null || !unidades.Contains(Unidad))
            {
                var sistema = Path.GetPathRoot(Environment.SystemDirectory)?.TrimEnd('\\');
                Unidad = unidades.FirstOrDefault(u => string.Equals(u, sistema, StringComparison.OrdinalIgnoreCase))
                    ?? unidades.FirstOrDefault();
            }
        }
        catch (Exception ex) { Avance = "No se pudieron leer los discos: " + ex.Message; }
    }

    /// <summary>Mide la unidad elegida. Una segunda llamada mientras mide no hace nada.</summary>
    public async Task Medir()
    {
        if (Midiendo) return;
        if (Unidad is not { } unidad)
        {
            Avance = "No hay una unidad con más de 2 GB libres para medir.";
            return;
        }
        using var cancelar = new CancellationTokenSource();
        _cancelar = cancelar;
        Midiendo = true;
        Resultados = [];
        Veredicto = "";
        try
        {
            var r = await EnHiloPropio(() => PruebaDisco.Medir(PruebaDisco.RutaPrueba(unidad), texto => Avance = texto, cancelar.Token));
            Resultados =
            [
                Fila("Secuencial · lectura", r.SecLec),
                Fila("Secuencial · escritura", r.SecEsc),
                Fila("4 KB al azar · lectura (1 hilo)", r.R4Lec),
                Fila("4 KB al azar · escritura (1 hilo)", r.R4Esc),
                Fila("4 KB al azar · lectura (16 hilos)", r.R4MLec),
                Fila("4 KB al azar · escritura (16 hilos)", r.R4MEsc),
            ];
            Veredicto = PruebaDisco.Veredicto(r);
            MedicionLenta = Lentitud(unidad, r);
            Avance = $"Medición de {unidad} terminada a las {DateTime.Now:t}.";
        }
        catch (OperationCanceledException) { Avance = "Medición detenida."; }
        catch (Exception ex) { Avance = "No se pudo medir " + unidad + ": " + ex.Message; }
        finally
        {
            _cancelar = null;
            Midiendo = false;
        }
    }

    /// <summary>Detiene la medición en curso; sin medición no hace nada. No espera: el hilo de la
    /// prueba borra el archivo al salir.</summary>
    public void Detener() => _cancelar?.Cancel();

    /// <summary>El aviso de disco lento, con los umbrales del veredicto: menos de 200 MB/s en
    /// lectura secuencial o menos de 5 MB/s en lectura 4 KB con un hilo. null si no es lento.</summary>
    public static string? Lentitud(string unidad, PruebaDisco.Resultado r) =>
        r.SecLec.MBs < 200 || r.R4Lec.MBs < 5
            ? $"La unidad {unidad} es lenta: lee {r.SecLec.MBs:0} MB/s seguidos y {r.R4Lec.MBs:0.#} MB/s con archivos pequeños."
            : null;

    private static Dato Fila(string nombre, PruebaDisco.Medicion m) => new(nombre, $"{m.MBs:0.#} MB/s · {m.Iops:N0} IOPS");

    /// <summary>La prueba bloquea su hilo. Es un hilo de primer plano: si la ventana se cierra a
    /// mitad, el proceso espera a que la prueba, ya cancelada, borre su archivo de 1 GB.</summary>
    private static Task<T> EnHiloPropio<T>(Func<T> trabajo)
    {
        var fin = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        new Thread(() =>
        {
            try { fin.SetResult(trabajo()); }
            catch (Exception ex) { fin.SetException(ex); }
        }) { IsBackground = false, Name = "Medición de disco" }.Start();
        return fin.Task;
    }
}
