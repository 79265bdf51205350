/*
 * Holds a graphics setup of quality and texture levels, render scale and frame cap, and renders it
 * as Spanish labels and a one-line summary.
 */
using System.Management;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text.Json;
using LibreHardwareMonitor.Hardware;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

public record PlanGrafico(int Calidad, int Texturas, int Resolucion, int Fps)
{
    private static readonly string[] Niveles = ["Baja", "Media", "Alta", "Épica"];

    /// <summary>
    /// Calidad and Texturas index Niveles, so they must be 0 to 3: 2 gives "Alta", while 4 throws
    /// IndexOutOfRangeException.
    /// </summary>
    public string CalidadTexto => Niveles[Calidad];
    public string TexturasTexto => Niveles[Texturas];

    public string Resumen =>
        $"Calidad {CalidadTexto} · Texturas {TexturasTexto} · Resolución de render {Resolucion} % · " +
        $"Límite de {Fps} FPS · Sincronización vertical (V-Sync) desactivada";
}
