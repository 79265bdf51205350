using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace KitRendimiento.Servicios;

public static class PruebaDisco
{
    /// <summary>Tamaño del archivo de prueba. 1 GB es lo justo para saltarse las cachés. Hace falta
    /// tener 1 GB libre en la unidad.</summary>
    public static readonly long Tamano = 1024L * 1024 * 1024;

    /// <summary>
    /// This flag value is passed straight to the OS to bypass the file cache; it requires
    /// sector-aligned buffers, offsets and sizes.
    /// </summary>
    private const FileOptions SinCache = (FileOptions)0x2000_0000;
    private const int Mega = 1024 * 1024;
    private const int Bloque4K = 4096;

    /// <summary>Segundos que dura cada fase 4 KB aleatoria.</summary>
    private static readonly TimeSpan Duracion4K = TimeSpan.FromSeconds(5);

    public static string RutaPrueba(string unidad)
    {
        // Don't deposit a 1 GB temp file in the root of the system disk.
        var raizSistema = Path.GetPathRoot(Environment.SystemDirectory)!.TrimEnd('\\');
        // The drive is compared without its trailing backslash, as in "C:"; only the system drive
        // is redirected to the temp folder.
        var carpeta = string.Equals(unidad, raizSistema, StringComparison.OrdinalIgnoreCase)
            ? Path.GetTempPath()
            : unidad + '\\';
        return Path.Combine(carpeta, $"NorvoLio-medicion-{Guid.NewGuid():N}.tmp");
    }

    /// <summary>Escribe y lee un archivo con E/S sin caché y devuelve MB/s e IOps. Borra el archivo al
    /// terminar. Bloquea el hilo llamador, así que hay que ejecutarla fuera de la UI.</summary>
    public static Resultado Medir(string archivo, Action<string> avance, CancellationToken ct)
    {
        // Set only after CreateNew succeeds, so a pre-existing file with the same name is never
        // deleted here.
        var creado = false;
        try
        {
            avance("Preparando un archivo temporal de 1 GB…");
            using (var h = File.OpenHandle(archivo, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite, FileOptions.WriteThrough | SinCache, 0))
            {
                creado = true;
                // SetLength reserves 1 GB without writing data, so the unmeasured pass below fills
                // it first.
                RandomAccess.SetLength(h, Tamano);
            }

            // Pasada de escritura previa, sin medir, para que la lectura no encuentre el archivo vacío.
            Fase(archivo, 4, Mega, escribir: true, aleatorio: false, ct);

            avance("Lectura secuencial…");
            var secLec = Fase(archivo, 4, Mega, escribir: false, aleatorio: false, ct);
            avance("Escritura secuencial…");
            var secEsc = Fase(archivo, 4, Mega, escribir: true, aleatorio: false, ct);
            avance("Lectura aleatoria 4 KB (1 hilo)…");
            var r4Lec = Fase(archivo, 1, Bloque4K, escribir: false, aleatorio: true, ct);
            avance("Escritura aleatoria 4 KB (1 hilo)…");
            var r4Esc = Fase(archivo, 1, Bloque4K, escribir: true, aleatorio: true, ct);
            avance("Lectura aleatoria 4 KB (16 hilos)…");
            var r4MLec = Fase(archivo, 16, Bloque4K, escribir: false, aleatorio: true, ct);
            avance("Escritura aleatoria 4 KB (16 hilos)…");
            var r4MEsc = Fase(archivo, 16, Bloque4K, escribir: true, aleatorio: true, ct);

            // Fase also checks cancellation, but this final check keeps a cancelled run from ever
            // returning a partial result.
            ct.ThrowIfCancellationRequested();
            return new Resultado(secLec, secEsc, r4Lec, r4Esc, r4MLec, r4MEsc);
        }
        finally
        {
            if (creado)
                try { File.Delete(archivo); } catch { }
        }
    }

    /// <summary>Veredicto en lenguaje llano: el tipo de disco sale de la lectura secuencial y el
    /// comentario sobre archivos pequeños, de la lectura aleatoria 4 KB con un hilo.</summary>
    public static string Veredicto(Resultado r)
    {
        var mb = r.SecLec.MBs; // MB/s de lectura secuencial
        var tipo = mb switch
        {
            >= 1500 => "Rinde como un SSD NVMe rápido.",
            >= 400 => "Rinde como un SSD SATA.",
            >= 200 => "Rinde como un SSD lento o un disco mecánico muy bueno.",
            _ => "Rinde como un disco mecánico (HDD)."
        };
        // Thresholds use 4 KB single-thread reads: 4 KB at 1,000 IOps is about 4.1 MB/s, which
        // falls in the slow band.
        var notaArchivosPequenos = r.R4Lec.MBs < 5
            ? " Es lento con archivos pequeños: por eso Windows y los programas tardan en abrir. Un SSD lo cambia por completo."
            : r.R4Lec.MBs < 20
                ? " Con archivos pequeños anda justo."
                : " Con archivos pequeños anda bien.";
        return tipo + notaArchivosPequenos;
    }

    private static Medicion Fase(string archivo, int hilos, int bloque, bool escribir, bool aleatorio, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        long bytes = 0, ops = 0;
        // 1 GB over 4096 gives 262,144 blocks; over 1 MB gives 1,024, so every offset stays a
        // multiple of the block size and in range.
        var bloques = Tamano / bloque;
        // The clock is shared by all threads, so random phases stop for all of them five seconds
        // after this start, including thread start-up time.
        var reloj = Stopwatch.StartNew();
        Exception? error = null;
        // Hilos dedicados en lugar del pool, porque cada uno se bloquea en E/S síncrona.
        var lista = Enumerable.Range(0, hilos).Select(t => new Thread(() =>
        {
            // Buffer alineado requerido por E/S sin caché.
            unsafe
            {
                // Alignment of 4096 suits uncached I/O on 512-byte and 4 KB sector drives alike.
                var buffer = NativeMemory.AlignedAlloc((nuint)bloque, Bloque4K);
                try
                {
                    using var h = File.OpenHandle(archivo, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, SinCache | FileOptions.RandomAccess, 0);
                    var data = new Span<byte>(buffer, bloque);
                    // Fixed seeds per thread make the written data and offsets repeatable between
                    // runs.
                    new Random(t * 7919 + 17).NextBytes(data);
                    if (aleatorio)
                    {
                        var azar = new Random(t * 104729 + 3);
                        while (reloj.Elapsed < Duracion4K && !ct.IsCancellationRequested)
                        {
                            var off = azar.NextInt64(bloques) * bloque;
                            if (escribir) RandomAccess.Write(h, data, off); else RandomAccess.Read(h, data, off);
                            Interlocked.Add(ref bytes, bloque);
                            Interlocked.Increment(ref ops);
                        }
                    }
                    else
                    {
                        // Cada hilo recorre su tramo entero.
                        var porHilo = bloques / hilos;
                        for (var i = 0; i < porHilo && !ct.IsCancellationRequested; i++)
                        {
                            var off = (t * porHilo + i) * bloque;
                            if (escribir) RandomAccess.Write(h, data, off); else RandomAccess.Read(h, data, off);
                            Interlocked.Add(ref bytes, bloque);
                            Interlocked.Increment(ref ops);
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Only the first error is kept; threads race on this field, so which one wins
                    // is not fixed.
                    error ??= ex;
                }
                finally
                {
                    NativeMemory.AlignedFree(buffer);
                }
            }
        }) { IsBackground = true }).ToList();
        lista.ForEach(x => x.Start());
        lista.ForEach(x => x.Join());
        reloj.Stop();
        // The error is rethrown only after every thread has joined, so no thread still holds the
        // file when Medir deletes it.
        if (error != null) throw error;
        ct.ThrowIfCancellationRequested();
        // The floor of 1 ms avoids division by zero when a phase ends at once.
        var s = Math.Max(reloj.Elapsed.TotalSeconds, 0.001);
        // Megabytes here are decimal, so 1 GB read in one second reports about 1,074 MB/s.
        return new Medicion(bytes / 1e6 / s, ops / s);
    }

    public record Medicion(double MBs, double Iops);

    /// <summary>Las seis pasadas de disco: secuenciales y 4 KB a 1 y 16 hilos, en lectura y escritura.</summary>
    public record Resultado(Medicion SecLec, Medicion SecEsc, Medicion R4Lec, Medicion R4Esc, Medicion R4MLec, Medicion R4MEsc);
}
