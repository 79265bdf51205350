global using System;
global using System.Collections;
global using System.Collections.Generic;
global using System.Collections.ObjectModel;
global using System.ComponentModel;
global using System.Diagnostics;
global using System.IO;
global using System.Linq;
global using System.Runtime.InteropServices;
global using System.Text;
global using System.Text.Json.Serialization;
global using System.Threading;
global using System.Threading.Tasks;
global using Microsoft.Win32;

namespace KitRendimiento.Servicios;

/// <summary>Puntaje de 0 a 100 que resume qué tan ágil está el PC.</summary>
public static class Puntaje
{
    [DllImport("kernel32.dll")]
    private static extern bool GetSystemTimes(out long reposo, out long nucleo, out long usuario);

    /// <summary>Porcentaje del procesador ocupado durante el intervalo, calculado con los tiempos
    /// totales del sistema (reposo, núcleo y usuario) antes y después de esperar.</summary>
    private static double CpuEnReposo(TimeSpan intervalo)
    {
        GetSystemTimes(out var r0, out var n0, out var u0);
        // This blocks the calling thread for the whole interval, three seconds from Medir, so
        // Medir should not run on the UI thread.
        Thread.Sleep(intervalo);
        GetSystemTimes(out var r1, out var n1, out var u1);
        // GetSystemTimes counts idle time inside kernel time, so busy time is kernel plus user
        // minus idle. For example, kernel 400, user 200 and idle 450 give (600 − 450) / 600 = 25
        // %.
        double total = (n1 - n0) + (u1 - u0), reposo = r1 - r0;
        // A zero or negative total, such as a very short interval, yields 0 instead of dividing by
        // zero.
        return total <= 0 ? 0 : Math.Clamp((total - reposo) / total * 100, 0, 100);
    }

    /// <summary>Puntos de una parte según en qué tramo cae el valor.</summary>
    private static double Escala(double valor, params (double hasta, double puntos)[] tramos)
    {
        // The ranges must be in ascending order because the first upper bound that holds wins.
        // With memory at 50 % the ranges give 16 points, and anything above the last bound scores
        // 0.
        foreach (var (hasta, puntos) in tramos)
            if (valor <= hasta) return puntos;
        return 0;
    }

    /// <summary>Cuenta el puntaje. Puede lanzarse en un hilo aparte: no toca la pantalla.</summary>
    public static Medicion Medir(string momento, string perfil, IProgress<string>? progreso = null)
    {
        var partes = new List<ParteDePuntaje>();

        // 1) ¿Qué tan rápido arranca Windows?
        progreso?.Report("Revisando el inicio de Windows…");
        var arranque = App.EsAdmin ? ArranqueWindows.Leer() : null;
        if (arranque is not null)
        {
            var seg = arranque.Ultimo.Total;
            partes.Add(new ParteDePuntaje("Inicio de Windows",
                Escala(seg, (40, 25), (60, 21), (90, 17), (150, 12), (300, 7), (600, 3)), 25,
                Formato.Duracion(seg) + " el último inicio"));
        }
        else
            partes.Add(new ParteDePuntaje("Inicio de Windows", 0, 0,
                App.EsAdmin ? "Windows aún no registra un inicio" : "Se mide abriendo NexCore como administrador"));

        // 2) Memoria y procesador en reposo.
        progreso?.Report("Midiendo memoria y procesador en reposo…");
        var memUso = Memoria.Estado().Porcentaje;
        partes.Add(new ParteDePuntaje("Memoria en uso",
            Escala(memUso, (40, 20), (55, 16), (70, 11), (85, 5)), 20, $"{memUso:0} % de la RAM ocupada"));

        var cpu = CpuEnReposo(TimeSpan.FromSeconds(3));
        partes.Add(new ParteDePuntaje("Procesador en reposo",
            Escala(cpu, (5, 10), (10, 8), (20, 5), (35, 2)), 10, $"{cpu:0} % de uso"));

        // 3) Cuántos programas le caen encima al arrancar.
        progreso?.Report("Contando programas que abren con Windows…");
        var programas = Inicio.Leer().Count(p => p.Activo);
        partes.Add(new ParteDePuntaje("Programas al iniciar",
            Escala(programas, (4, 10), (7, 8), (10, 6), (15, 3)), 10,
            programas == 1 ? "1 programa abre con Windows" : $"{programas} programas abren con Windows"));

        // 4) Espacio libre de Windows — con poco espacio el disco se vuelve mucho más lento.
        progreso?.Report("Revisando el disco…");
        var sistema = new DriveInfo(Path.GetPathRoot(Environment.SystemDirectory)!);
        // This guards against a drive that reports zero size. For example, 50 GB free of 200 GB
        // gives 25 %, which earns the full 10 points.
        var libre = sistema.TotalSize == 0 ? 0.0 : sistema.AvailableFreeSpace * 100.0 / sistema.TotalSize;
        partes.Add(new ParteDePuntaje("Espacio libre",
            libre >= 25 ? 10 : libre >= 15 ? 7 : libre >= 10 ? 4 : libre >= 5 ? 2 : 0, 10,
            $"{libre:0} % libre en {sistema.Name.TrimEnd('\\')}"));

        // 5) El disco: un SSD arranca y abre programas muy por arriba de un disco mecánico.
        var contexto = Contexto.Leer();
        partes.Add(new ParteDePuntaje("Tipo de disco",
            contexto.SsdSistema is true ? 10 : contexto.SsdSistema is false ? 3 : 6, 10,
            contexto.SsdSistema is true ? "SSD" :
            contexto.SsdSistema is false ? "Mecánico (HDD): mejora solo cambiándolo por un SSD" :
            "Windows no informa el tipo"));

        // 6) De los ajustes recomendados para su perfil, ¿cuántos tiene activados el PC ahora?
        progreso?.Report("Revisando los ajustes de Windows…");
        partes.Add(ParteAjustes(perfil, contexto));

        return new Medicion(DateTime.Now, momento, Total(partes), partes, arranque?.Ultimo.Total);
    }

    internal static int Total(List<ParteDePuntaje> partes)
    {
        var max = partes.Sum(p => p.Maximo);
        // The total is a percentage of the maximums actually counted. For example, 60 points out
        // of a 75 maximum gives 80.
        return max == 0 ? 0 : (int)Math.Round(partes.Sum(p => p.Puntos) / max * 100);
    }

    private static ParteDePuntaje ParteAjustes(string perfil, Contexto contexto)
    {
        var recomendados = Optimizacion.Catalogo()
            .Where(a => a.Grupo == "optimizacion" && Optimizacion.EsRecomendado(a, perfil, contexto)).ToList();
        var aplicados = recomendados.Count(Optimizacion.Aplicado);
        return new ParteDePuntaje("Ajustes de Windows",
            recomendados.Count == 0 ? 15 : 15.0 * aplicados / recomendados.Count, 15,
            recomendados.Count == 0 ? "Sin ajustes recomendados" : $"{aplicados} de {recomendados.Count} recomendados aplicados");
    }

    /// <summary>Cambia el perfil de una medición ya contada: solo esa parte depende del perfil y volver
    /// a medirlo todo son varios segundos de demora.</summary>
    public static Medicion ConPerfil(Medicion m, string perfil)
    {
        // The match is on the part's name, so it must stay identical to the name built in
        // ParteAjustes. Contexto is read again, so it reflects the PC now, not the moment of the
        // original measurement.
        var partes = m.Partes.Select(p => p.Nombre == "Ajustes de Windows" ? ParteAjustes(perfil, Contexto.Leer()) : p).ToList();
        return m with { Partes = partes, Total = Total(partes) };
    }

    /// <summary>Guarda la medición en la historia (hasta 30) y conserva siempre la primera.</summary>
    public static void Guardar(Medicion m)
    {
        var lista = Config.Actual.Mediciones;
        lista.Add(m);
        // The event is logged before trimming, so every measurement is recorded even if it is then
        // dropped from the history.
        Registro.Evento("puntaje", new
        {
            m.Momento, m.Total, m.InicioSegundos,
            partes = m.Partes.Select(p => new { p.Nombre, puntos = Math.Round(p.Puntos, 1), p.Maximo, p.Detalle })
        });
        // Removing at index 1 discards the oldest entry after the first, so index 0 always keeps
        // the first measurement and the list holds at most 30.
        while (lista.Count > 30)
            lista.RemoveAt(1);
        Config.Actual.Guardar();
    }
}
