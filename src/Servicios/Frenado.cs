using System.Diagnostics;

namespace KitRendimiento.Servicios;

/// <summary>
/// Proceso frenado: su PID, cuándo empezó el frenado, su nombre y la
/// prioridad que tenía antes.
/// </summary>
public record Frenado(int Pid, DateTime Inicio, string Nombre,
                       ProcessPriorityClass Antes);
