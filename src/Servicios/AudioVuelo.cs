namespace KitRendimiento.Servicios;

/// <summary>
/// Revisión del WiFi que se corta: junta los cortes de las últimas 24 h con el ahorro de energía
/// del adaptador activo y propone el ajuste que la ventana aplica desde el aviso.
/// </summary>
public static class AudioVuelo
{
    /// <summary>Desde cuántos cortes en 24 h el WiFi merece un aviso.</summary>
    const int CortesMolestos = 3;

    /// <summary>
    /// Aviso del WiFi, o null si no se corta. Cuando propone priorizar la tarjeta su clave es el
    /// nombre de este método: así la ventana sabe hacia dónde mover la energía del adaptador.
    /// </summary>
    public static Task<Aviso?> WifiAsync(bool esAdmin) => Task.Run(() =>
    {
        Red.Cortes(1, out var cortes);
        if (cortes < CortesMolestos || Optimizacion.AjusteWifiInicio() is not { } adaptador) return null;
        // Para devolver el ahorro solo cuentan los cortes desde que el cambio rige: después de la
        // fecha del ajuste y del último arranque de Windows.
        int? despues = null;
        if (Respaldo.Cargar().TryGetValue("redahorro", out var respaldo))
        {
            var desde = DateTime.Now - TimeSpan.FromMilliseconds(Environment.TickCount64);
            var lote = HistorialAjustes.Leer().FirstOrDefault(l => l.Id == respaldo.FirstOrDefault()?.Lote);
            if (lote?.Fecha.LocalDateTime is { } fecha && fecha > desde) desde = fecha;
            Red.Cortes(1, out var n, desde);
            despues = n;
        }
        var destino = Destino(cortes, Optimizacion.LeerEnergiaWifi(adaptador.Instancia), despues);
        // The change itself needs administrator rights; without them the notice leads to the list
        // of disconnections instead.
        var accion = esAdmin ? "wifi-energia" : "red-cortes";
        return destino switch
        {
            0 => new Aviso("Atención",
                $"El WiFi se cortó {cortes} veces en las últimas 24 h y Windows puede apagar la tarjeta para ahorrar energía.",
                accion, esAdmin ? "Priorizar el WiFi" : "Ver cortes", nameof(WifiAsync)),
            2 => new Aviso("Info",
                $"El WiFi se sigue cortando ({cortes} veces en 24 h) aunque la tarjeta ya no ahorra energía: el ahorro no era la causa y puedes devolverlo.",
                accion, esAdmin ? "Restaurar el ahorro" : "Ver cortes", "wifi-ahorro"),
            _ => (Aviso?)null,
        };
    });

    /// <summary>
    /// Hacia dónde conviene llevar la energía del adaptador (0 sin ahorro, 2 con ahorro), o null
    /// si no hay nada que proponer. <paramref name="energia"/> es el valor de energía del
    /// adaptador: el ahorro está activo si no tiene ninguno de los bits que lo apagan (sin valor es
    /// lo de fábrica). Con cortes frecuentes y el ahorro activo se prioriza la tarjeta; si el ahorro
    /// ya lo quitó el programa y los cortes siguen desde que el cambio rige
    /// (<paramref name="cortesDesdeElCambio"/>, null si no lo quitó el programa), se propone devolverlo.
    /// </summary>
    public static int? Destino(int cortes24h, int? energia, int? cortesDesdeElCambio)
        => cortes24h < CortesMolestos ? null
         : ((energia ?? 0) & Optimizacion.SinAhorro) == 0 ? 0
         : cortesDesdeElCambio >= CortesMolestos ? 2
         : null;
}
