/*
 * Immutable records for one hardware reading, with optional value and range, and for a fan
 * control.
 */
namespace KitRendimiento.Servicios;
/// <summary>Una lectura del hardware.</summary>
public record Lectura(string Id, string? Hw, string? HwTipo, string Nombre, string Tipo, float? Valor, float? Min, float? Max);
public record ControlVentilador(string Id, string Equipo, string Nombre, bool EnRefuerzo);
