using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace KitRendimiento.Servicios;

/// <summary>
/// Lists present peripherals from Win32_PnPEntity, filters them by class and VID/PID, then merges
/// interfaces and adds wireless identity, battery and audio devices.
/// </summary>
public static class Perifericos
{
    /// <summary>
    /// Matches the generic names Windows gives HID devices in Spanish and English, so those names
    /// can be replaced by the device's own HID strings.
    /// </summary>
    static bool EsGenerico(string nombre) => Regex.IsMatch(nombre,
        "compatible con HID|Dispositivo de teclado HID|HID-compliant|HID Keyboard Device|Dispositivo de entrada USB|USB Input Device",
        RegexOptions.IgnoreCase);

    public static Periferico[] Leer()
    {
        // Only present devices are queried; ConfigManagerErrorCode drives both the status text and
        // the "USB sin controlador" type.
        using var busqueda = new ManagementObjectSearcher(
            "SELECT Name, Manufacturer, PNPClass, PNPDeviceID, CompatibleID, HardwareID, ConfigManagerErrorCode " +
            "FROM Win32_PnPEntity WHERE Present = TRUE");
        using var coleccion = busqueda.Get();
        // Identidad Bluetooth y batería de cada nodo, antes del filtro por clase.
        var nodos = new Dictionary<string, IdentidadInalambrica>(StringComparer.OrdinalIgnoreCase);
        // Modelo Apple (vendor 004C) de cada nodo Bluetooth.
        var modelosApple = new Dictionary<string, ushort>(StringComparer.OrdinalIgnoreCase);
        var encontrados = new List<Periferico>();
        // Each ManagementObject is disposed at the end of its own iteration, including iterations
        // that stop at continue.
        foreach (var o in coleccion)
        using (o)
        {
            // Missing WMI properties become empty strings, so the later StartsWith and Regex calls
            // never receive null.
            var id = o["PNPDeviceID"] as string ?? "";
            var clase = o["PNPClass"] as string ?? "";
            var nombre = o["Name"] as string ?? "";
            // Se lee antes de decidir si el nodo interesa.
            if (id.StartsWith("BTH", StringComparison.OrdinalIgnoreCase) || clase is "AudioEndpoint" or "Mouse" or "Keyboard" or "HIDClass" or "Bluetooth")
                nodos[id] = Inalambricos.Leer(id);
            // Un HardwareID Bluetooth con vendor Apple deja su PID como modelo del nodo.
            if (id.StartsWith("BTH", StringComparison.OrdinalIgnoreCase))
                if (o["HardwareID"] is not string[] idsHardware) { }
                else if (idsHardware.Select(h => Regex.Match(h, @"VID&(?:0001)?004C_PID&([0-9A-F]{4})(?:$|[_\\])", RegexOptions.IgnoreCase))
                         .FirstOrDefault(m => m.Success) is { } modelo) modelosApple[id] = Convert.ToUInt16(modelo.Groups[1].Value, 16);
            // Nodes with no name, ROOT\ and LGHUBDEVICE\ nodes, and the synthetic gamepad bus are
            // dropped after their wireless data has been recorded, so they can still supply
            // battery or radio data to related nodes.
            if (nombre.Length == 0 || id.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase) ||
                id.StartsWith("LGHUBDEVICE\\", StringComparison.OrdinalIgnoreCase) || nombre.Equals("XBOX Synthetic Gamepad Bus", StringComparison.OrdinalIgnoreCase)) continue;
            var compatibles = o["CompatibleID"] as string[] ?? Array.Empty<string>();
            // Lazy .*? pairs the first VID_ with the nearest following PID_; on no match both
            // groups are empty strings.
            var vidPid = Regex.Match(id, @"VID_([0-9A-F]{4}).*?PID_([0-9A-F]{4})", RegexOptions.IgnoreCase);
            var vid = vidPid.Groups[1].Value.ToUpperInvariant();
            var pid = vidPid.Groups[2].Value.ToUpperInvariant();
            var errorConfiguracion = o["ConfigManagerErrorCode"] as uint?;
            // Los controles se identifican por VID/PID o por nombre, aunque Windows no los anuncie como tales.
            var nombreControl = IdentificarControl(nombre, vid, pid);
            // An empty type means the node is not a peripheral of interest and is skipped below.
            var tipo = clase switch
            {
                "Camera" or "Image" when !nombre.Contains("scanner", StringComparison.OrdinalIgnoreCase) => "Cámara",
                "Mouse" => "Mouse",
                "Keyboard" => "Teclado",
                // De la clase Bluetooth solo cuenta el emparejamiento DEV_ del dispositivo físico.
                "Bluetooth" when Regex.IsMatch(id, @"^BTH(?:ENUM|LE)\\DEV_[0-9a-f]{12}", RegexOptions.IgnoreCase) => "Bluetooth",
                "XboxComposite" or "XnaComposite" or "XnaCompositeClass" => "Control",
                _ => nombreControl is not null && (clase is "HIDClass" or "Bluetooth" || clase.Contains("Xbox", StringComparison.OrdinalIgnoreCase)) ? "Control" :
                      compatibles.Any(x => x.EndsWith("_U:0004", StringComparison.OrdinalIgnoreCase) || x.EndsWith("_U:0005", StringComparison.OrdinalIgnoreCase)) ? "Control" :
                      errorConfiguracion == 28 && vidPid.Success && id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) ? "USB sin controlador" : ""
            };
            if (tipo.Length == 0) continue;
            // Se omiten los nodos 046D:C231 y 046D:C232.
            if (vid == "046D" && pid is "C231" or "C232") continue;
            // Los CONVERTEDDEVICE duplican el teclado real.
            if (tipo == "Teclado" && id.StartsWith(@"HID\CONVERTEDDEVICE", StringComparison.OrdinalIgnoreCase)) continue;
            var fabricante = o["Manufacturer"] as string ?? "";
            // Only HID nodes with a VID/PID read their HID strings; the VID:PID key is passed
            // along with the PnP id.
            if (vidPid.Success && id.StartsWith(@"HID\", StringComparison.OrdinalIgnoreCase))
            {
                // Si Windows da un nombre o fabricante genérico, se usan los textos HID del dispositivo y de la interfaz.
                var (marcaHid, productoHid) = TextosHid.Leer(id, $"{vid}:{pid}");
                if (productoHid.Length > 0 && EsGenerico(nombre))
                    nombre = Regex.Replace(productoHid, @"\s+(Gaming\s+)?(Mouse|Keyboard|Teclado)$", "", RegexOptions.IgnoreCase) is { Length: > 0 } sinTipo ? sinTipo : productoHid;
                if (fabricante is "Microsoft" or "" || fabricante.StartsWith('(')) fabricante = marcaHid;
            }
            // Applied after the HID step too, so a HID manufacturer string that is itself "Microsoft" or
            // parenthesised is also cleared.
            if (fabricante is "Microsoft" || fabricante.StartsWith('(')) fabricante = "";
            var marca = AjustesPerifericos.Marca(vid, nombre + " " + fabricante) ?? AjustesPerifericos.MarcaPorModelo(vid, nombre);
            var marcaTexto = marca?.Marca ?? "";
            var estadoWindows = errorConfiguracion switch
            {
                0 => "Listo según Windows",
                28 => "Falta el controlador",
                null => "Estado sin informar",
                var error => $"Windows informa un problema ({error})"
            };
            // Any node with a VID/PID that is not Bluetooth counts as USB/HID, including HID
            // children of USB devices. Bluetooth HID children write their ids as "_VID&".
            var conexion = id.StartsWith("BTH", StringComparison.OrdinalIgnoreCase) || id.Contains("_VID&", StringComparison.OrdinalIgnoreCase) ? "Bluetooth" : id.StartsWith(@"USB\", StringComparison.OrdinalIgnoreCase) || vidPid.Success ? "USB/HID" : "";
            var detalle = string.Join(" · ", new[] { marcaTexto.Length == 0 ? fabricante : marcaTexto, conexion, vidPid.Success ? "VID " + vid + " · PID " + pid : "" }
                .Where(x => !string.IsNullOrWhiteSpace(x)));
            // Un control se muestra con el nombre identificado.
            var nombreVisible = tipo == "Control" ? nombreControl ?? nombre :
                marcaTexto.Length > 0 && !nombre.Contains(marcaTexto, StringComparison.OrdinalIgnoreCase) ? $"{nombre} ({marcaTexto})" : nombre;
            // Un mouse sin conexión USB ni Bluetooth es el panel táctil o el mouse integrado.
            if (tipo == "Mouse" && conexion.Length == 0) nombreVisible = "Panel táctil o mouse integrado";
            // El teclado PS/2 es el integrado del equipo.
            if (tipo == "Teclado" && nombre.Contains("PS/2", StringComparison.OrdinalIgnoreCase))
                nombreVisible = "Teclado integrado";
            // The key is VID:PID when it is known, otherwise the PnP id; grouping and
            // de-duplication below depend on this key.
            encontrados.Add(new Periferico(nombreVisible, tipo, detalle, marcaTexto, estadoWindows,
                vidPid.Success ? $"{vid}:{pid}" : id, marca) { IdPnp = id });
        }
        // De las interfaces de un mismo VID:PID queda la &MI_00; si no la hay, la que no es interfaz,
        // después el mouse y, en último caso, la primera.
        foreach (var grupo in encontrados.Where(x => x.Clave.Contains(':') && x.Tipo is "Mouse" or "Teclado").GroupBy(x => x.Clave).ToArray())
        {
            // Example: a keyboard with &MI_00 and &MI_01 keeps only &MI_00. With no &MI_ node, the
            // node that is not an interface wins.
            var principal = grupo.FirstOrDefault(x => x.IdPnp?.Contains("&MI_00", StringComparison.OrdinalIgnoreCase) ?? false)
                            ?? grupo.FirstOrDefault(x => x.IdPnp?.Contains("&MI_", StringComparison.OrdinalIgnoreCase) == false)
                            ?? grupo.FirstOrDefault(x => x.Tipo == "Mouse")
                            ?? grupo.First();
            // Filtering uses reference equality through grupo.Contains, so records that share a
            // key are removed one by one.
            encontrados.RemoveAll(x => grupo.Contains(x) && x != principal);
        }
        // Los dispositivos de audio se incorporan desde su propio catálogo.
        try { encontrados.AddRange(AudioPerifericos.Dispositivos()); } catch (COMException) { }
        // Radio, batería y modelo Apple se reparten entre los nodos del mismo contenedor o de la misma dirección Bluetooth.
        IdentidadInalambrica[] radios = [.. nodos.Values.Where(x => x.Bluetooth != null)];
        // Only nodes that report a battery value take part in battery sharing across related
        // nodes.
        IdentidadInalambrica[] conBateria = [.. nodos.Values.Where(x => x.Bateria.HasValue)];
        return [.. encontrados
            .Select(p =>
            {
                // For a node that was never read, GetValueOrDefault returns a default identity: an
                // empty container and no address or battery.
                var nodo = nodos.GetValueOrDefault(p.IdPnp ?? p.Clave);
                // Two nodes are related when they share a non-empty container or the same
                // Bluetooth address; an empty Guid never links nodes.
                var inalambrico = nodo.Bluetooth != null || radios.Any(r => nodo.Contenedor != Guid.Empty && nodo.Contenedor == r.Contenedor || !string.IsNullOrEmpty(nodo.Bluetooth) && nodo.Bluetooth == r.Bluetooth);
                var bateriasRadio = conBateria.Where(r => nodo.Contenedor != Guid.Empty && nodo.Contenedor == r.Contenedor || !string.IsNullOrEmpty(nodo.Bluetooth) && nodo.Bluetooth == r.Bluetooth)
                    .Select(x => x.Bateria!.Value).Distinct().ToArray();
                var bluetooths = radios.Where(r => nodo.Contenedor != Guid.Empty && nodo.Contenedor == r.Contenedor || !string.IsNullOrEmpty(nodo.Bluetooth) && nodo.Bluetooth == r.Bluetooth)
                    .Select(x => x.Bluetooth).Where(x => !string.IsNullOrEmpty(x)).Distinct().ToArray();
                // The Apple model is taken only when related nodes agree on exactly one PID;
                // conflicting PIDs leave it null.
                var modelos = modelosApple.Where(m => { var otro = nodos.GetValueOrDefault(m.Key); return nodo.Contenedor != Guid.Empty && nodo.Contenedor == otro.Contenedor || !string.IsNullOrEmpty(nodo.Bluetooth) && nodo.Bluetooth == otro.Bluetooth; }).Select(m => m.Value).Distinct().ToArray();
                // A battery or address from a related node is used only when exactly one distinct
                // value exists, so ambiguous values are never guessed.
                return p with
                {
                    Inalambrico = inalambrico || nodo.Bateria.HasValue || bateriasRadio.Length > 0,
                    ContenedorBluetooth = inalambrico ? nodo.Contenedor : Guid.Empty,
                    DireccionBluetooth = !string.IsNullOrEmpty(nodo.Bluetooth) ? nodo.Bluetooth : (bluetooths.Length == 1 ? bluetooths[0] : null),
                    ModeloBluetoothApple = modelos.Length == 1 ? modelos[0] : null,
                    Bateria = nodo.Bateria ?? (bateriasRadio.Length == 1 ? bateriasRadio[0] : null),
                    Detalle = inalambrico && !p.Detalle.Contains("Bluetooth", StringComparison.OrdinalIgnoreCase) ? string.Join(" · ", new[] { "Bluetooth", p.Detalle }.Where(x => x.Length > 0)) : p.Detalle
                };
            }).DistinctBy(x => (x.Nombre, x.Tipo, x.Clave)).OrderBy(x => x.Tipo).ThenBy(x => x.Nombre)];
    }

    /// <summary>
    /// Known Sony VID/PID pairs take priority; after that, names containing Xbox keep their own
    /// name and DualSense or DualShock 4 map to a fixed label.
    /// </summary>
    static string? IdentificarControl(string nombre, string vid, string pid) => (vid, pid) switch
    {
        ("054C", "0CE6") => "DualSense (PS5)",
        ("054C", "0DF2") => "DualSense Edge (PS5)",
        ("054C", "05C4" or "09CC") => "DualShock 4 (PS4)",
        ("054C", "0268") => "Control de PlayStation 3",
        _ when Regex.IsMatch(nombre, @"\bXbox\b", RegexOptions.IgnoreCase) => nombre,
        _ when Regex.IsMatch(nombre, @"\bDualSense\b", RegexOptions.IgnoreCase) => "DualSense (PS5)",
        _ when Regex.IsMatch(nombre, @"\bDualShock\s*4\b", RegexOptions.IgnoreCase) => "DualShock 4 (PS4)",
        _ => null
    };

}
