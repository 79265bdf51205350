/*
 * Keeps a JSON history of applied setting batches so each batch can later be undone, and
 * reconciles the stored statuses with the backup store when reading. Aplicar records the batch as
 * pending before changing anything, then applies each setting and saves after every step. Deshacer
 * walks a batch backwards and restores only the settings whose backups all still belong to it.
 * Both run inside Optimizacion.ConBloqueo, and every write goes through Guardar.
 */
using System.IO;
using System.Text.Json;

namespace KitRendimiento.Servicios;

// Registro local para deshacer posteriormente lo aplicado
public static class HistorialAjustes
{
    static string Ruta => Path.Combine(Config.Carpeta, "historial-ajustes.json");

    /// <summary>
    /// A missing file means an empty history, but a file that deserializes to null is treated as
    /// invalid data rather than as empty.
    /// </summary>
    static List<LoteAjustes> Cargar()
    {
        if (!File.Exists(Ruta)) return [];
        return JsonSerializer.Deserialize<List<LoteAjustes>>(File.ReadAllText(Ruta))
            ?? throw new InvalidDataException("El historial de ajustes está vacío.");
    }

    /// <summary>
    /// The history is written to a uniquely named temp file that is then moved over the target, so
    /// a failed write leaves the previous history intact; the finally removes the temp file if the
    /// move never happened.
    /// </summary>
    static void Guardar(List<LoteAjustes> historial)
    {
        Directory.CreateDirectory(Config.Carpeta);
        var temporal = Ruta + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try { File.WriteAllText(temporal, JsonSerializer.Serialize(historial)); File.Move(temporal, Ruta, true); }
        finally { File.Delete(temporal); }
    }

    /// <summary>
    /// True only when the setting has at least one backup value and every value carries this batch
    /// id; if values from two batches are mixed, it is false for both.
    /// </summary>
    static bool EsDelLote(Dictionary<string, List<ValorGuardado>> respaldos, string id, Guid lote)
        => respaldos.TryGetValue(id, out var valores) && valores.Count > 0
           && valores.All(v => v.Lote == lote);

    public static List<LoteAjustes> Leer()
    {
        var historial = Cargar(); var respaldos = Respaldo.Cargar();
        // These status changes exist only in the returned copy and are never saved. A pending
        // entry whose backup belongs to the batch becomes "Revisar respaldo", because an
        // interrupted apply may already have changed it; without such a backup it becomes "Sin
        // respaldo activo". Applied or pending entries whose backup is gone show "Respaldo ya
        // retirado" with the error cleared.
        return historial.Select(lote => lote with
        {
            Cambios = lote.Cambios.Select(c => EsDelLote(respaldos, c.Id, lote.Id)
                ? (c.Estado == "Pendiente" ? c with { Estado = "Revisar respaldo" } : c)
                : c.Estado is "Aplicado" or "Restauración pendiente" or "Revisar respaldo"
                    ? c with { Estado = "Respaldo ya retirado", Error = null }
                    : c.Estado == "Pendiente" ? c with { Estado = "Sin respaldo activo" } : c).ToList()
        }).ToList();
    }

    public static LoteAjustes Aplicar(string nombre, IReadOnlyList<Ajuste> ajustes)
    {
        // Every change starts as "Pendiente" in input order, so Cambios[i] always matches
        // ajustes[i].
        var lote = new LoteAjustes(Guid.NewGuid(), nombre, DateTimeOffset.Now,
            ajustes.Select(a => new CambioRegistrado(a.Id, a.Nombre, a.Reinicio, "Pendiente")).ToList());
        Optimizacion.ConBloqueo(() =>
        {
            // The batch is saved at the head of the history before anything is applied, so an
            // interruption still leaves a record. historial holds this same lote object, so each
            // later Guardar persists the edits made to lote.Cambios.
            var historial = Cargar(); historial.Insert(0, lote); Guardar(historial);
            for (var i = 0; i < ajustes.Count; i++)
            {
                var ajuste = ajustes[i];
                var previo = lote.Cambios[i];
                try
                {
                    Optimizacion.AplicarConRespaldo(ajuste, lote.Id);
                    // Success is judged by the backup store: when no backup from this batch exists
                    // afterwards, the entry is marked "Omitido".
                    lote.Cambios[i] = previo with { Estado = EsDelLote(Respaldo.Cargar(), ajuste.Id, lote.Id) ? "Aplicado" : "Omitido" };
                }
                catch (Exception ex)
                {
                    // If a backup owned by the batch exists despite the exception, something may
                    // already have changed, so the entry asks for review instead of reporting
                    // "Falló".
                    lote.Cambios[i] = previo with { Estado = EsDelLote(Respaldo.Cargar(), ajuste.Id, lote.Id) ? "Revisar respaldo" : "Falló", Error = ex.Message };
                }
                Guardar(historial);
            }
        });
        Registro.Evento("ajustes", new
        {
            Lote = Registro.Limpiar(lote.Nombre),
            Cambios = lote.Cambios.Select(c => new { c.Id, c.Estado, Error = Registro.Limpiar(c.Error) })
        });
        return lote;
    }

    public static LoteAjustes Deshacer(Guid id)
    {
        LoteAjustes? lote = null;
        Optimizacion.ConBloqueo(() =>
        {
            var historial = Cargar();
            // Single throws when the id is missing or appears more than once.
            lote = historial.Single(l => l.Id == id);
            var catalogo = Optimizacion.Catalogo().ToDictionary(a => a.Id);
            // Restaurar en orden inverso: si cambió el mismo valor dos veces,
            // el último respaldo disponible debe volver antes que el primero
            for (var i = lote.Cambios.Count - 1; i >= 0; i--)
            {
                var cambio = lote.Cambios[i];
                var respaldos = Respaldo.Cargar();
                // Settings whose backups are gone or now include values from another batch are
                // left untouched and keep their current status.
                if (!EsDelLote(respaldos, cambio.Id, lote.Id)) continue;
                try
                {
                    var ajuste = catalogo.GetValueOrDefault(cambio.Id);
                    // El ajuste avanzado es interactivo y no existe en el catálogo de fábrica
                    if (ajuste is null && cambio.Id == "redahorro")
                        ajuste = Optimizacion.RecuperarAjusteRed(respaldos[cambio.Id]);
                    if (ajuste is null) throw new InvalidOperationException("El ajuste ya no está disponible en este equipo.");
                    Optimizacion.DeshacerConRespaldo(ajuste);
                    lote.Cambios[i] = cambio with { Estado = "Restaurado", Error = null };
                }
                catch (Exception ex) { lote.Cambios[i] = cambio with { Estado = "Restauración pendiente", Error = ex.Message }; }
                Guardar(historial);
            }
        });
        Registro.Evento("deshacer", new
        {
            Lote = Registro.Limpiar(lote!.Nombre),
            Cambios = lote.Cambios.Select(c => new { c.Id, c.Estado, Error = Registro.Limpiar(c.Error) })
        });
        return lote;
    }
}
