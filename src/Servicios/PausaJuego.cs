using System.Text.Json;
using System.Text.Json.Serialization;

namespace KitRendimiento.Servicios;

/// <summary>
/// Juego en pausa: lo que se cambió al pausar, guardado para dejar todo tal como
/// estaba en cuanto se vuelve.
/// </summary>
public class PausaJuego
{
    /// <summary>Valores anteriores que se cambiaron, para restaurarlos al volver.</summary>
    public Dictionary<string, string> ValoresUpdate { get; set; } = new();

    /// <summary>Nombres de los servicios que se frenaron.</summary>
    public List<string> Servicios { get; set; } = new();

    /// <summary>Exes de launchers/clientes que se cerraron.</summary>
    public List<string> Cerrados { get; set; } = new();

    /// <summary>Procesos que se frenaron y a los que hay que devolver su estado al volver.</summary>
    public List<Frenado> Frenados { get; set; } = new();
}
