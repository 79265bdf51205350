/*
 * Reads a device's container Guid, Bluetooth address and battery level from its instance id. The
 * address is taken from the id text alone. The container and battery are read through the
 * configuration manager API, and a failed lookup gives Guid.Empty or a null battery.
 */
using System;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace KitRendimiento.Servicios;

// Contenedor, dirección Bluetooth y nivel de batería del accesorio.
readonly record struct IdentidadInalambrica(Guid Contenedor, string? Bluetooth, int? Bateria);

static class Inalambricos
{
    static readonly ClavePropiedad Nivel = new(new("104EA319-6EE2-4701-BD47-8DDBF425BBE5"), 2);
    static readonly ClavePropiedad Contenedor = new(new("8C7ED206-3F8A-4827-B3AB-AE9E1FAEFC6C"), 2);

    struct ClavePropiedad { public Guid Formato; public uint Numero; public ClavePropiedad(Guid formato, uint numero) { Formato = formato; Numero = numero; } }

    [DllImport("cfgmgr32.dll", CharSet = CharSet.Unicode)]
    static extern int CM_Locate_DevNodeW(out uint nodo, string id, uint flags);
    [DllImport("cfgmgr32.dll")]
    static extern int CM_Get_DevNode_PropertyW(uint nodo, in ClavePropiedad clave, out uint tipo, [Out] byte[] datos, ref uint longitud, uint flags);

    // Solo DEVPROP_TYPE_BYTE (3) con un único byte no mayor de 100.
    internal static int? Porcentaje(uint tipo, ReadOnlySpan<byte> datos)
        => tipo == 3 && datos.Length == 1 && datos[0] <= 100 ? datos[0] : null;

    internal static IdentidadInalambrica Leer(string id)
    {
        // Matches 12 hex digits that follow "DEV_", "\" or "&" and are followed by the end of the
        // id or a separator. For example, "BTHLE\DEV_a1b2c3d4e5f6\x" yields A1B2C3D4E5F6.
        var mac = Regex.Match(id, @"(?:DEV_|[\\&])([0-9a-f]{12})(?=$|[\\&])", RegexOptions.IgnoreCase);
        // The address is null for ids that do not start with BTH, and an empty string for BTH ids
        // without a recognizable address.
        var bluetooth = id.StartsWith(@"BTH", StringComparison.OrdinalIgnoreCase)
            ? mac.Success ? mac.Groups[1].Value.ToUpperInvariant() : ""
            : null;
        if (CM_Locate_DevNodeW(out var nodo, id, 0) != 0) return new(Guid.Empty, bluetooth, null);
        var datos = new byte[16]; var longitud = 16u;
        // Only a 16-byte value of type 13 is turned into a Guid; anything else gives Guid.Empty.
        var contenedor = CM_Get_DevNode_PropertyW(nodo, Contenedor, out var tipo, datos, ref longitud, 0) == 0 && tipo == 13 && longitud == 16
            ? new Guid(datos) : Guid.Empty;
        if (contenedor == new Guid("00000000-0000-0000-FFFF-FFFFFFFFFFFF")) contenedor = Guid.Empty;
        // The previous call overwrote longitud with the returned size, so it is reset to the
        // buffer size before the next read.
        longitud = 16;
        int? bateria = CM_Get_DevNode_PropertyW(nodo, Nivel, out tipo, datos, ref longitud, 0) == 0 && longitud == 1
            ? Porcentaje(tipo, datos.AsSpan(0, 1)) : null;
        return new(contenedor, bluetooth, bateria);
    }
}
