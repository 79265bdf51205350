/*
 * Runs repair actions the user chooses and reports each one as a ResultadoAccionInicio with a
 * before state, an after state and a detail text. The memory and DNS actions measure, act and then
 * measure again. A setting is applied as a one-item batch through HistorialAjustes. Disk cleanup
 * only formats the readings and the deleted byte count that the caller passes in.
 */
using System.IO;

namespace KitRendimiento.Servicios;

/// <summary>
/// Acciones de reparación que se ejecutan por decisión explícita del usuario.
/// </summary>
public record ResultadoAccionInicio(
    string Problema,
    string Accion,
    string Antes,
    string Despues,
    string Detalle,
    Guid? Lote = null);

public static class AccionesInicio
{
    /// <summary>
    /// Frees memory once through Memoria.LiberarAhora, then compares the available bytes read just
    /// before and just after.
    /// </summary>
    public static ResultadoAccionInicio MemoriaAlta(string problema)
    {
        var resultado = Memoria.LiberarAhora();

        // Percent in use is (Total − free) / Total, so 16 GB total with 4 GB free shows 75 % en
        // uso. This is defined before the Total check but only called after it, so it never
        // divides by zero.
        string Estado(long libre) =>
            $"{100.0 * (resultado.Total - libre) / resultado.Total:0.#} % en uso · {Formato.Bytes(libre)} disponibles";

        if (resultado.Total <= 0) throw new InvalidOperationException("Windows no entregó una lectura de memoria.");

        // A positive value means more memory became available. A negative value is negated below,
        // so the text always shows a positive size.
        var recupero = resultado.DisponibleDespues - resultado.DisponibleAntes;
        var texto = recupero > 0
            ? $"{Formato.Bytes(recupero)} más disponibles en la medición inmediata."
            : recupero < 0
                ? $"{Formato.Bytes(-recupero)} menos disponibles en la medición inmediata."
                : "Sin cambio en la memoria disponible.";
        return new ResultadoAccionInicio(
            problema,
            "Liberar RAM",
            Estado(resultado.DisponibleAntes),
            Estado(resultado.DisponibleDespues),
            texto + " Windows puede volver a cargar la memoria que necesite.");
    }

    /// <summary>
    /// Counts the answering domains first and flushes the DNS cache only when none answered, so a
    /// cache that already works is left untouched.
    /// </summary>
    public static async Task<ResultadoAccionInicio> Dns(string problema)
    {
        var antes = await Red.ResolucionesDns();
        if (antes > 0)
            return new ResultadoAccionInicio(problema, "Comprobar DNS",
                Estado(antes), Estado(antes),
                "La falla total ya no se reproduce. Se conservó la caché DNS.");
        await Red.LimpiarCacheDns();
        var despues = await Red.ResolucionesDns();
        // Any count above 1 is read as both domains answering, which matches the two-domain text
        // of Estado.
        return new ResultadoAccionInicio(
            problema,
            "Renovar caché DNS",
            Estado(antes),
            Estado(despues),
            despues switch
            {
                0 => "La falla persiste. Revisa la conexión y el servidor DNS.",
                1 => "Un dominio respondió. La resolución aún es parcial.",
                _ => "Ambas consultas respondieron en la nueva prueba."
            });
    }

    /// <summary>
    /// Reads whether the setting is active, applies it as a single-item batch, then reads it again
    /// to verify.
    /// </summary>
    public static ResultadoAccionInicio AplicarAjuste(string problema, Ajuste ajuste)
    {
        var antes = Optimizacion.Aplicado(ajuste);
        var lote = HistorialAjustes.Aplicar("Inicio · " + ajuste.Nombre, [ajuste]);
        // Single throws unless the batch recorded exactly one change.
        var cambio = lote.Cambios.Single();
        var ahora = Optimizacion.Aplicado(ajuste);
        // The detail uses the change's error first, then the skipped case, then any restart or
        // sign-out need. The batch id is returned only for the Aplicado and Revisar respaldo
        // states and is null otherwise.
        return new ResultadoAccionInicio(
            problema,
            ajuste.Nombre,
            antes ? "Ya aplicado" : "Sin aplicar",
            ahora ? "Valor del ajuste verificado" : "Sin verificar",
            cambio.Error ?? (cambio.Estado == "Omitido"
                ? "El ajuste ya estaba aplicado."
                : ajuste.Reinicio == "reiniciar"
                    ? "Requiere reiniciar. El resultado de la conexión se debe comprobar después del reinicio."
                    : ajuste.Reinicio == "cerrar sesión"
                        ? "Requiere cerrar sesión para comprobar el efecto."
                        : "Se conservó el valor original para deshacer."),
            cambio.Estado is "Aplicado" or "Revisar respaldo" ? lote.Id : null);
    }

    /// <summary>
    /// Returns null when the drive is not ready or when DriveInfo throws an I/O, access or argument
    /// error, such as for a malformed drive name. Other exceptions propagate.
    /// </summary>
    public static long? EspacioLibre(string unidad)
    {
        try
        {
            var info = new DriveInfo(unidad);
            return info.IsReady ? info.AvailableFreeSpace : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the cleanup result only from the values supplied. A null reading shows as Unidad sin
    /// lectura instead of a size.
    /// </summary>
    public static ResultadoAccionInicio Espacio(
        string problema,
        string unidad,
        long? antes,
        long? despues,
        long borrados)
    {
        string Estado(long? libre) => libre.HasValue
            ? Formato.Bytes(libre.Value) + " libres en " + unidad
            : "Unidad sin lectura";

        return new ResultadoAccionInicio(
            problema,
            "Limpieza confirmada",
            Estado(antes),
            Estado(despues),
            Formato.Bytes(borrados) +
            " eliminados de los grupos seleccionados. El espacio libre también puede variar por actividad de Windows.");
    }

    /// <summary>
    /// Formats a count of answering domains out of two, for both DNS states.
    /// </summary>
    internal static string Estado(int n) => $"{n} de 2 dominios respondieron";
}
