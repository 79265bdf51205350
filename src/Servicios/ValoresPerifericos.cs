/*
 * Positional record of seven peripheral values with value-based equality.
 */
namespace KitRendimiento.Servicios;

public record ValoresPerifericos(
    int Velocidad,
    bool Precision,
    int Rueda,
    int DobleClic,
    bool Zurdo,
    int RetrasoTeclado,
    int RepeticionTeclado);
