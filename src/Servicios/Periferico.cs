/*
 * Builds the display data for one detected peripheral and reads the manufacturer and product
 * strings that a HID device reports. Periferico computes everything a grid item shows from its own
 * fields: battery text, badge, background color, icon resource key and geometry, and a one-line
 * summary. TextosHid opens a HID device by its PnP id and reads both strings. It caches the result
 * per key, and all access to that cache goes through a single lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Windows;
using System.Windows.Media;
using Microsoft.Win32.SafeHandles;

namespace KitRendimiento.Servicios
{
    public record Periferico(string Nombre, string Tipo, string Detalle, string Marca, string Estado,
                             string Clave = "", SoftwareMarca? Software = null)
    {
        /// <summary>ID de dispositivo PnP (HID, Bluetooth, HDAUDIO…), cuando el elemento lo tiene.</summary>
        public string? IdPnp { get; init; }

        public bool Inalambrico { get; init; }

        public Guid ContenedorBluetooth { get; init; }

        public string? DireccionBluetooth { get; init; }

        public ushort? ModeloBluetoothApple { get; init; }

        public bool EsAirPods => Nombre.Contains("AirPods", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Battery is worth querying for any wireless item, a Logitech wireless mouse or keyboard,
        /// or a game controller.
        /// </summary>
        public bool PuedeConsultarBateria => Inalambrico || LogitechInalambrico || Tipo == "Control";
        /// <summary>
        /// Clave holds "VID:PID" for HID nodes, so the prefix "046D:" selects Logitech hardware,
        /// and only its mice and keyboards count.
        /// </summary>
        public bool EsLogitechHid
            => Clave.StartsWith("046D:", StringComparison.OrdinalIgnoreCase) && Tipo is "Mouse" or "Teclado";
        /// <summary>
        /// Name and detail are searched together, so a wireless hint in either one is enough.
        /// </summary>
        public bool LogitechInalambrico
            => EsLogitechHid && System.Text.RegularExpressions.Regex.IsMatch(Nombre + " " + Detalle,
                "wireless|lightspeed|receiver|receptor|unifying|bolt|inal[aá]mbric",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);

        public int? Bateria { get; init; }
        /// <summary>
        /// The text is picked in priority order. First comes a recent text from
        /// BateriaBluetooth.UltimoTexto, then the stored percentage (Bateria 80 gives "Batería 80
        /// %"), then a reading placeholder when a query is possible. Otherwise the result is null,
        /// which collapses VerBateria.
        /// </summary>
        public string? EstadoBateria
            => BateriaBluetooth.UltimoTexto(this) is var reciente and not null ? reciente.Value.Texto : Bateria is int porcentaje ? $"Batería {porcentaje} %" : PuedeConsultarBateria ? "Leyendo batería…" : null;
        public Visibility VerBateria => EstadoBateria is null ? Visibility.Collapsed : Visibility.Visible;

        public Visibility VerSoftware => Software is null ? Visibility.Collapsed : Visibility.Visible;
        public string EtiquetaSoftware => Software is null ? "" : $"Instalar {Software.Programa}";

        /// <summary>Texto pequeño del bloque de imagen: "APPLE", "LOGITECH", "SONY".</summary>
        public string Insignia => Software?.Insignia
            ?? MarcaVisual?.ToUpperInvariant()
            ?? (Detalle.StartsWith("Conectado al jack") ? "JACK"
                : Tipo == "Cámara" || Nombre.EndsWith("integrado") ? "INTEGRADO"
                : "GENÉRICO");

        /// <summary>Marca reconocida por el nombre del elemento, cuando no hay programa de marca.</summary>
        private string? MarcaVisual => EsAirPods ? "Apple"
            : new[] {"Sony", "JBL", "Samsung", "Bose", "Jabra", "Corsair", "HyperX"}
              .FirstOrDefault(m => Nombre.Contains(m, StringComparison.OrdinalIgnoreCase));

        /// <summary>Color de fondo de la imagen del elemento en la cuadrícula.</summary>
        public string ColorMarca => Software?.Color ?? MarcaVisual?.ToUpperInvariant() switch
        {
            "APPLE"    => "#DCE9FC",
            "SONY"     => "#243A63",
            "JBL"      => "#C54216",
            "SAMSUNG"  => "#2348A8",
            "BOSE"     => "#232B37",
            "HYPERX"   => "#9D1931",
            _          => "#5B6475"
        };

        /// <summary>
        /// Only AirPods whose name lacks "Max" get the bitmap illustration; VerTrazo shows the
        /// vector icon in every other case.
        /// </summary>
        public ImageSource? Ilustracion
            => EsAirPods && !Nombre.Contains("Max", StringComparison.OrdinalIgnoreCase)
               ? Application.Current.FindResource("IlustracionAirPods") as ImageSource : null;
        public Visibility VerIlustracion
            => EsAirPods && !Nombre.Contains("Max", StringComparison.OrdinalIgnoreCase)
               ? Visibility.Visible : Visibility.Collapsed;
        public Visibility VerTrazo => VerIlustracion == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible;

        /// <summary>
        /// The arm order matters: the two name-based guards run before "Salida de audio" and
        /// "Bluetooth". For example, a Bluetooth item named "WH-1000XM4" gets IconoAudifonos rather
        /// than IconoBluetooth.
        /// </summary>
        public string Icono => Tipo switch
        {
            "Mouse"            => "IconoMouse",
            "Teclado"          => "IconoTeclado",
            "Control"          => "IconoControl",
            "Cámara"           => "IconoCamara",
            "Entrada de audio" => "IconoMicrofono",
            _ when EsAirPods || System.Text.RegularExpressions.Regex.IsMatch(
                       Nombre, "head(phone|set)|auriculares|aud[ií]fono|buds|WH-\\d|Jabra",
                       System.Text.RegularExpressions.RegexOptions.IgnoreCase) => "IconoAudifonos",
            _ when System.Text.RegularExpressions.Regex.IsMatch(
                       Nombre, "watch|reloj|fitbit", System.Text.RegularExpressions.RegexOptions.IgnoreCase) => "IconoReloj",
            "Salida de audio"  => "IconoAltavoz",
            "Bluetooth"        => "IconoBluetooth",
            _ => "IconoEquipo"
        };

        /// <summary>
        /// FindResource throws when the key is missing, so every value Icono can return must exist
        /// as a Geometry resource.
        /// </summary>
        public Geometry Geometria => (Geometry)Application.Current.FindResource(Icono);

        /// <summary>
        /// For example, a mouse at 50 % reads "Mouse · Batería 50 %"; without battery text it falls
        /// back to the Windows state.
        /// </summary>
        public string Resumen => EstadoBateria is null ? $"{Tipo} · {Estado}" : $"{Tipo} · {EstadoBateria}";
    }

    /// <summary>
    /// Textos de fabricante y producto que publica un dispositivo HID. Devuelven "" cuando el dispositivo
    /// no los publica o no da acceso con permiso de usuario.
    /// </summary>
    internal static class TextosHid
    {
        /// <summary>
        /// Keyed by the caller's key (a VID:PID such as "046D:C52B"), case-insensitively, so all
        /// interfaces of one model share an entry.
        /// </summary>
        private static readonly Dictionary<string, (string Marca, string Producto)> Cache
            = new(StringComparer.OrdinalIgnoreCase);

        public static (string Marca, string Producto) Leer(string idPnp, string clave)
        {
            // Decodes the buffer as UTF-16 and keeps only the text before the first null
            // terminator.
            string Texto(byte[] b) => System.Text.Encoding.Unicode.GetString(b).Split('\0')[0].Trim();
            // The lock covers the device open and both reads, so concurrent callers are served one
            // at a time.
            lock (Cache)
            {
                // An entry with an empty product is not reused, so the device is queried again on
                // each call until it reports a product.
                if (Cache.TryGetValue(clave, out var cacheada) && cacheada.Producto.Length > 0) return cacheada;
                // Converts the PnP id into a device interface path by replacing backslashes with
                // '#', adding the \\?\ prefix and the HID interface class GUID. Access 0 allows
                // only queries, share mode 3 permits read and write sharing, and creation 3 is
                // OPEN_EXISTING.
                using var h = CreateFile("\\\\?\\" + idPnp.Replace('\\', '#') + "#{4d1e55b2-f16f-11cf-88cb-001111000030}",
                                         0, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
                // A failed open returns empty strings and leaves the cache untouched.
                if (h.IsInvalid) return ("", "");
                // Each 256-byte buffer holds up to 128 UTF-16 characters.
                var marca = new byte[256];     var producto = new byte[256];
                // Each string falls back to "" on its own, so a device may report a product
                // without a manufacturer.
                var leidos = (HidD_GetManufacturerString(h, marca, marca.Length) ? Texto(marca) : "",
                              HidD_GetProductString(h, producto, producto.Length) ? Texto(producto) : "");
                Cache[clave] = leidos;
                return leidos;
            }
        }

        /// <summary>
        /// CharSet.Unicode makes this bind to CreateFileW, which the \\?\ path form requires.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        private static extern SafeFileHandle CreateFile(string nombre, uint acceso, uint compartir, IntPtr seg, uint crear, uint flags, IntPtr plantilla);
        [System.Runtime.InteropServices.DllImport("hid.dll")]
        private static extern bool HidD_GetProductString(SafeFileHandle h, byte[] b, int largo);
        [System.Runtime.InteropServices.DllImport("hid.dll")]
        private static extern bool HidD_GetManufacturerString(SafeFileHandle h, byte[] b, int largo);
    }
}
