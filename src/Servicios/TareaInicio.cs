namespace KitRendimiento.Servicios;

/// <summary>
/// Una tarea programada de Windows que se lanza cuando el sistema arranca o entra en inicio de
/// sesión.
/// </summary>
/// <param name="Ruta">Ruta lógica de la tarea dentro del Programador (por ejemplo "\Microsoft\...").</param>
/// <param name="Nombre">Nombre de la tarea.</param>
/// <param name="Autor">Autor declarado en su definición, si lo tiene.</param>
/// <param name="Ejecutable">Acción principal: el programa que lanza, con sus argumentos.</param>
/// <param name="Cuando">Disparadores, en lenguaje legible (arranque, inicio de sesión, eventos…).</param>
/// <param name="Descripcion">Descripción declarada en la definición, si la tiene.</param>
/// <param name="Activa">Si la tarea está habilitada.</param>
/// <param name="Restriccion">Quién puede ejecutarla: SYSTEM, administradores o usuarios interactivos.</param>
/// <param name="PuedeCambiar">Si esta app puede activarla o desactivarla.</param>
/// <param name="Definicion">Texto XML completo de la tarea, para el detalle y para conservarla como prueba.</param>
public record TareaInicio(string Ruta, string Nombre, string Autor, string Ejecutable, string Cuando, string Descripcion, bool Activa, string Restriccion, bool PuedeCambiar, string Definicion)
{
    /// <summary>Estado de la tarea, en palabras.</summary>
    public string Estado => Activa ? "Activa" : "Desactivada";

    /// <summary>La acción que el botón realizará: activar o desactivar.</summary>
    public string Accion => Activa ? "Desactivar" : "Activar";

    /// <summary>Acción del botón con el nombre de la tarea, para leer en voz alta sin perder el contexto.</summary>
    public string AccionAccesible => Accion + " · " + Nombre;
}
