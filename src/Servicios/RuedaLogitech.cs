namespace KitRendimiento.Servicios;

/// <summary>La batería de un mouse o teclado Logitech, leída por HID++ a través del dispositivo
/// de control de su receptor.</summary>
public static class RuedaLogitech
{
    /// <summary>"85 %" o un nivel ("crítica", "baja", "buena", "llena"); null si no hay dispositivo
    /// que responda o si no informa la batería.</summary>
    public static async Task<string?> Bateria(Periferico p)
    {
        // La clave es "046D:PID"; sin dos puntos se prueba cualquier dispositivo Logitech.
        var pid = p.Clave.Contains(':') ? p.Clave.Split(':')[1] : null;
        using var hid = LogitechHidpp.Abrir(pid) ?? LogitechHidpp.Abrir(null);
        return hid is null ? null : await hid.LeerBateria();
    }
}
