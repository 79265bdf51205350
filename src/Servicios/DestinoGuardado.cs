namespace KitRendimiento.Servicios;

/// <summary>
/// Un dispositivo con nombre y la dirección de red a la que se conecta normalmente.
/// </summary>
public record DestinoGuardado(string Nombre, string Host);
