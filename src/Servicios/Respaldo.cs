using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using static KitRendimiento.Servicios.Config;

namespace KitRendimiento.Servicios;

/// <summary>
/// Guarda en un archivo los valores que ANTES tenía cada ajuste que toca el kit, para poder
/// devolverle el PC exactamente como estaba.
/// </summary>
public static class Respaldo
{
    static string Ruta => Path.Combine(Carpeta, "respaldo.json");

    /// <summary>
    /// Lee el último respaldo. Si no existe aún, devuelve uno vacío. Si está dañado, lanza excepción.
    /// El lector tolera campos de más o de menos.
    /// </summary>
    public static Dictionary<string, List<ValorGuardado>> Cargar()
    {
        try
        {
            // Only JSON parse errors are wrapped; read or permission errors from the file system
            // reach the caller unchanged.
            if (File.Exists(Ruta))
                return JsonSerializer.Deserialize<Dictionary<string, List<ValorGuardado>>>(File.ReadAllText(Ruta))
                       ?? throw new InvalidDataException("El respaldo está vacío.");
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException("El respaldo de ajustes está dañado.", ex);
        }
        // A missing file is not an error: the first run starts from an empty backup.
        return new Dictionary<string, List<ValorGuardado>>();
    }

    public static void Guardar(Dictionary<string, List<ValorGuardado>> respaldo)
    {
        // The folder must exist before the temporary file can be written beside the backup.
        Directory.CreateDirectory(Config.Carpeta);
        string tmp = Ruta + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            // Nombre único por intento, para que dos guardados a la vez no se pisen el archivo.
            File.WriteAllText(tmp, JsonSerializer.Serialize(respaldo, new JsonSerializerOptions { WriteIndented = true }));
            // Writing to a temporary file first means a failure mid-write leaves the previous
            // backup whole.
            File.Move(tmp, Ruta, overwrite: true);     // reemplazo único, sin pasos intermedios
        }
        finally { File.Delete(tmp); }
    }
}
