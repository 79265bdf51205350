namespace KitRendimiento.Servicios;

/// <summary>
/// Lectura de unos AirPods: la batería del auricular izquierdo, del derecho y
/// del estuche, si es aproximada, si el modelo quedó identificado y el modelo.
/// </summary>
public record LecturaAirPods(int? Izquierdo, int? Derecho, int? Estuche,
    bool Aproximada, bool Identificada, ushort Modelo);
