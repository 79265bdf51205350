/*
 * Finds devices on the local IPv4 network behind the router and labels each one. Buscar picks the
 * adapter that uses the gateway and starts an SSDP search in the background. It then pings every
 * host in the subnet, capped at a /24, so the OS fills its ARP cache, and reads the IP/MAC pairs
 * from arp.exe. Those pairs are merged with the SSDP responders, the gateway and this machine.
 * Each entry then gets a reverse-DNS name, its UPnP description XML if one was advertised, and a
 * type guessed from keywords, returned in numeric address order.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;

namespace KitRendimiento.Servicios;

public static class Dispositivos
{
    /// <summary>
    /// One client is shared by all description fetches: no redirects, cookies or proxy, and bodies
    /// over 64 KiB fail the request.
    /// </summary>
    private static readonly HttpClient Descriptores = new(new HttpClientHandler
    {
        AllowAutoRedirect = false,
        UseCookies = false,
        UseProxy = false
    })
    {
        // When the timeout expires it surfaces as an OperationCanceledException, which
        // LeerDescriptor catches.
        Timeout = TimeSpan.FromSeconds(1.8),
        MaxResponseContentBufferSize = 65536
    };

    public static async Task<Dispositivo[]> Buscar()
    {
        var puerta = Red.PuertaDeEnlace() ??
            throw new InvalidOperationException("Conéctate a una red con router para buscar dispositivos.");
        // Takes the first up adapter that lists the gateway. If none does, interfaz is null and
        // the next statement throws.
        var interfaz = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .Select(n => new { Tarjeta = n, Red = n.GetIPProperties() })
            .FirstOrDefault(n => n.Red.GatewayAddresses.Any(g => g.Address.ToString() == puerta));
        var propia = interfaz?.Red.UnicastAddresses.FirstOrDefault(
            a => a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork &&
                 (Numero(a.Address) & Mascara(a.PrefixLength)) ==
                 (Numero(IPAddress.Parse(puerta)) & Mascara(a.PrefixLength)))
            ?? throw new InvalidOperationException("No se encontró una dirección IPv4 en la red del router.");
        // The prefix is forced to at least 24, so at most 256 addresses are probed. An adapter on
        // a /16 scans only the /24 around its own address.
        var prefijo = Math.Max(propia.PrefixLength, 24);
        var inicio = Numero(propia.Address) & Mascara(prefijo);
        // For a /24, total is 256. Index 0 (network) and 255 (broadcast) are dropped, leaving 254
        // addresses; /31 and /32 keep every address.
        var total = 1 << (32 - prefijo);
        var direcciones = Enumerable.Range(0, total)
            .Where(i => prefijo >= 31 || (i > 0 && i < total - 1))
            .Select(i => Direccion(inicio + (uint)i))
            .ToArray();
        // The search is started here but awaited only after arp finishes, so its 3-second
        // listening window overlaps the ping sweep.
        var anuncios = DescubrirAnuncios(propia.Address);
        // The ping replies are ignored; each ping only makes the OS resolve the MAC into its ARP
        // cache. Up to 64 pings run at once, each with a 600 ms timeout.
        await Parallel.ForEachAsync(direcciones, new ParallelOptions { MaxDegreeOfParallelism = 64 }, async (ip, _) =>
        {
            if (ip.Equals(propia.Address)) return;
            try { using var ping = new Ping(); await ping.SendPingAsync(ip, 600); }
            catch (PingException) { }
        });

        // -N limits the listing to the interface that owns this address.
        var arp = Process.Start(new ProcessStartInfo("arp.exe", $"-a -N {propia.Address}")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        }) ?? throw new InvalidOperationException("Windows no pudo leer la tabla de red.");
        string salida;
        HashSet<IPAddress> conocidos;
        try
        {
            // Reading all output before waiting for exit keeps a full stdout pipe from blocking
            // the process.
            salida = await arp.StandardOutput.ReadToEndAsync();
            await arp.WaitForExitAsync();
            if (arp.ExitCode != 0)
                throw new InvalidOperationException("Windows no pudo leer la tabla de red.");
            // Only scanned addresses plus the gateway are accepted, whether they come from ARP
            // rows or SSDP replies.
            conocidos = direcciones.Append(IPAddress.Parse(puerta)).ToHashSet();
            var publicados = await anuncios;
            var encontrados = new Dictionary<IPAddress, string>();
            foreach (Match fila in Regex.Matches(salida, @"(?m)^\s*(\d+\.\d+\.\d+\.\d+)\s+([0-9a-fA-F]{2}(?:-[0-9a-fA-F]{2}){5})\s"))
            {
                var ip = IPAddress.Parse(fila.Groups[1].Value);
                var mac = fila.Groups[2].Value.ToUpperInvariant();
                // If the low bit of the first octet is set, the MAC is multicast or broadcast, for
                // example FF-FF-FF-FF-FF-FF. Those entries are dropped, and so are all-zero MACs.
                if (conocidos.Contains(ip) && (Convert.ToByte(mac[..2], 16) & 1) == 0 && mac != "00-00-00-00-00-00")
                    encontrados[ip] = mac;
            }
            // SSDP responders with no ARP row get an empty MAC, which is shown later as "MAC sin
            // lectura".
            foreach (var ip in publicados.Keys.Where(conocidos.Contains))
                encontrados.TryAdd(ip, "");
            // The gateway is always listed. This machine is then set to its adapter's MAC, in the
            // same uppercase dash form, whatever arp reported.
            encontrados.TryAdd(IPAddress.Parse(puerta), "");
            encontrados[propia.Address] = string.Join("-", interfaz!.Tarjeta.GetPhysicalAddress()
                .GetAddressBytes().Select(b => b.ToString("X2")));
            // Workers write by index into an array aligned with the sorted rows. Each slot has one
            // writer, and the address order survives the parallel run.
            var resultados = new Dispositivo[encontrados.Count];
            var filas = encontrados.OrderBy(x => Numero(x.Key)).ToArray();
            await Parallel.ForEachAsync(Enumerable.Range(0, filas.Length),
                new ParallelOptions { MaxDegreeOfParallelism = 24 },
                async (i, _) =>
            {
                var (ip, mac) = filas[i];
                string nombre;
                if (ip.Equals(propia.Address)) nombre = Environment.MachineName;
                else try
                {
                    // WaitAsync turns a lookup slower than 1.5 s into a TimeoutException. That
                    // case and lookup failures both fall back to the em dash placeholder.
                    nombre = (await Dns.GetHostEntryAsync(ip).WaitAsync(TimeSpan.FromSeconds(1.5))).HostName;
                }
                catch (Exception ex) when (ex is SocketException or TimeoutException)
                {
                    nombre = "—";
                }

                // anuncio stays null for hosts that did not answer SSDP. LeerDescriptor then
                // returns four empty strings.
                publicados.TryGetValue(ip, out var anuncio);
                var descripcion = await LeerDescriptor(anuncio?.Descriptor);
                string tipo;
                string detalle;
                // This machine and the gateway get fixed labels. Any other host is classified from
                // the SSDP headers plus deviceType, its DNS name, and the friendlyName plus
                // modelName.
                if (ip.Equals(propia.Address))
                {
                    tipo = "Este equipo";
                    detalle = "Adaptador que estás usando";
                }
                else if (ip.ToString() == puerta)
                {
                    tipo = "Router";
                    detalle = "Puerta de enlace de tu red";
                }
                else
                {
                    (tipo, detalle) = Identificar(nombre, (anuncio?.Datos + " " + descripcion.Tipo).Trim(),
                        (descripcion.Nombre + " " + descripcion.Modelo).Trim());
                }
                // The UPnP friendly name replaces the placeholder only when reverse DNS failed.
                if (nombre == "—" && descripcion.Nombre.Length > 0)
                    nombre = descripcion.Nombre;
                // Distinct avoids printing the same text twice when manufacturer and model match.
                var marca = string.Join(" ", new[] { descripcion.Fabricante, descripcion.Modelo }
                    .Where(x => x.Length > 0).Distinct());
                if (marca.Length > 0)
                    detalle += " · Modelo anunciado: " + marca;
                // A second hex digit of 2, 6, A or E means the locally administered bit is set on
                // a unicast MAC. For example, 3A-… is flagged.
                if (mac.Length >= 2 && "26AE".Contains(mac[1]))
                    detalle += " · MAC privada";
                resultados[i] = new Dispositivo(ip.ToString(), nombre, mac.Length > 0 ? mac : "MAC sin lectura",
                    tipo, detalle);
            });
            return resultados;
        }
        finally
        {
            arp?.Dispose();
        }
    }

    /// <summary>
    /// Tries the UPnP description, then the DNS name, then the SSDP text; the first keyword hit
    /// wins. Within one text, the specific PlayStation patterns come before the generic console
    /// pattern.
    /// </summary>
    private static (string Tipo, string Detalle) Identificar(string nombre, string anuncio, string descripcion)
    {
        foreach (var (texto, fuente) in new[] { (descripcion, "modelo o nombre UPnP"), (nombre, "nombre de red"), (anuncio, "anuncio UPnP") })
        {
            var identificacion = Regex.IsMatch(texto, @"\b(?:ps5|playstation[\s_-]*5)\b", RegexOptions.IgnoreCase) ? "PlayStation 5"
                : Regex.IsMatch(texto, @"\b(?:ps3|playstation[\s_-]*3)\b", RegexOptions.IgnoreCase) ? "PlayStation 3"
                : Regex.IsMatch(texto, @"\b(?:ps4|playstation[\s_-]*4)\b", RegexOptions.IgnoreCase) ? "PlayStation 4"
                : Regex.IsMatch(texto, @"\b(?:dualsense|dualshock|gamepad|controller)\b", RegexOptions.IgnoreCase) ? "Posible control"
                : Regex.IsMatch(texto, @"\b(?:xbox|playstation|nintendo[\s_-]*switch)\b", RegexOptions.IgnoreCase) ? "Posible consola"
                : Regex.IsMatch(texto, @"\b(?:chromecast|apple[\s_-]*tv|roku|fire[\s_-]*tv)\b", RegexOptions.IgnoreCase) ? "Posible reproductor multimedia"
                : Regex.IsMatch(texto, @"\b(?:smart[\s_-]*tv|android[\s_-]*tv|webos|bravia|tizen|television|tv)\b", RegexOptions.IgnoreCase) ? "Posible TV"
                : Regex.IsMatch(texto, @"\b(?:iphone|ipad|galaxy|pixel)\b", RegexOptions.IgnoreCase) ? "Posible celular o tablet"
                : Regex.IsMatch(texto, @"\b(?:deskjet|laserjet|pixma|ecotank|printer)\b", RegexOptions.IgnoreCase) ? "Posible impresora"
                : "";
            // Example: with an empty description and the name "PS5-Sala", \bps5\b matches because
            // the hyphen is a boundary. The result is ("PlayStation 5", "Identificación por nombre
            // de red").
            if (identificacion.Length > 0) return (identificacion, "Identificación por " + fuente);
        }
        // These checks run only when no keyword matched in any of the three texts.
        if (anuncio.Contains(":MediaRenderer:", StringComparison.OrdinalIgnoreCase))
            return ("Equipo multimedia", "Anunció que puede reproducir contenido por UPnP");
        if (anuncio.Contains(":MediaServer:", StringComparison.OrdinalIgnoreCase))
            return ("Servidor multimedia", "Anunció que puede compartir contenido por UPnP");
        return ("Sin identificar", anuncio.Length > 0 ? "Anunció servicios UPnP sin indicar su tipo" : "Sin información suficiente para reconocer el equipo");
    }

    /// <summary>
    /// Fetches the UPnP description with the shared client and parses it with DTDs prohibited, no
    /// resolver and a 64K-character cap. HTTP, timeout, XML and IO failures all yield four empty
    /// strings.
    /// </summary>
    private static async Task<(string Nombre, string Fabricante, string Modelo, string Tipo)> LeerDescriptor(Uri? uri)
    {
        if (uri is null) return ("", "", "", "");
        try
        {
            using var archivo = new MemoryStream(await Descriptores.GetByteArrayAsync(uri), writable: false);
            using var lector = XmlReader.Create(archivo, new XmlReaderSettings
            {
                DtdProcessing = DtdProcessing.Prohibit,
                MaxCharactersInDocument = 65536,
                XmlResolver = null
            });
            // The device element is matched by local name, so any XML namespace is ignored.
            var dispositivo = System.Xml.Linq.XDocument.Load(lector).Root?.Elements()
                .FirstOrDefault(e => e.Name.LocalName == "device");
            // Returns the trimmed text of the named child, cut to its first 120 characters; a
            // missing element gives "".
            string Texto(string clave) => (dispositivo?.Elements().FirstOrDefault(e => e.Name.LocalName == clave)?.Value.Trim() ?? "")
                .Take(120)
                .Aggregate("", (actual, caracter) => actual + caracter);
            return (Texto("friendlyName"), Texto("manufacturer"), Texto("modelName"), Texto("deviceType"));
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or XmlException or IOException)
        {
            return ("", "", "", "");
        }
    }

    /// <summary>
    /// Sends one SSDP M-SEARCH and collects replies until the 3-second token fires. Cancellation or
    /// a socket error ends the loop, and whatever was gathered is returned.
    /// </summary>
    private static async Task<Dictionary<IPAddress, Anuncio>> DescubrirAnuncios(IPAddress direccionLocal)
    {
        var anuncios = new Dictionary<IPAddress, Anuncio>();
        using var tiempo = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try
        {
            // Binding to the adapter's address sends the multicast out that adapter. TTL 1 keeps
            // it on the local segment.
            using var cliente = new UdpClient(new IPEndPoint(direccionLocal, 0)) { Ttl = 1 };
            var mensaje = Encoding.ASCII.GetBytes("M-SEARCH * HTTP/1.1\r\nHOST: 239.255.255.250:1900\r\nMAN: \"ssdp:discover\"\r\nMX: 2\r\nST: ssdp:all\r\n\r\n");
            await cliente.SendAsync(mensaje, new IPEndPoint(IPAddress.Parse("239.255.255.250"), 1900), tiempo.Token);
            while (!tiempo.IsCancellationRequested)
            {
                var respuesta = await cliente.ReceiveAsync(tiempo.Token);
                // Datagrams over 8 KiB are skipped without parsing.
                if (respuesta.Buffer.Length > 8192) continue;
                var lineas = Encoding.ASCII.GetString(respuesta.Buffer).Split("\r\n");
                // Only "HTTP/1.1 200" replies are used; other messages arriving on the socket are
                // skipped.
                if (!lineas[0].StartsWith("HTTP/1.1 200 ", StringComparison.OrdinalIgnoreCase)) continue;
                // Only the SERVER, ST and USN headers are kept, joined with spaces.
                var datos = string.Join(" ", lineas.Where(c => c.StartsWith("SERVER:", StringComparison.OrdinalIgnoreCase) ||
                    c.StartsWith("ST:", StringComparison.OrdinalIgnoreCase) ||
                    c.StartsWith("USN:", StringComparison.OrdinalIgnoreCase)));
                var ip = respuesta.RemoteEndPoint.Address;
                var actual = anuncios.GetValueOrDefault(ip);
                var unidos = actual?.Datos ?? "";
                // Repeats of the same header text are skipped. Appending stops once the stored
                // text reaches 4096 characters, so the last append can push it past that length.
                if (unidos.Length < 4096 && !unidos.Contains(datos, StringComparison.Ordinal))
                    unidos = (unidos + " " + datos).Trim();
                var url = lineas.FirstOrDefault(c => c.StartsWith("LOCATION:", StringComparison.OrdinalIgnoreCase));
                var descriptor = actual?.Descriptor;
                // The first LOCATION header is used only if it is an absolute http URL with no
                // user info or fragment, and its host is the IP literal of the responder. url[9..]
                // skips "LOCATION:".
                if (descriptor is null && url is not null &&
                    Uri.TryCreate(url[9..].Trim(), UriKind.Absolute, out var dirección) &&
                    dirección.Scheme == Uri.UriSchemeHttp && dirección.UserInfo.Length == 0 &&
                    dirección.Fragment.Length == 0 && IPAddress.TryParse(dirección.Host, out var host) &&
                    host.Equals(ip))
                    descriptor = dirección;
                // New addresses stop being added at 254 entries, while hosts already known keep
                // being updated.
                if ((unidos.Length > 0 || descriptor is not null) && (actual is not null || anuncios.Count < 254))
                    anuncios[ip] = new Anuncio(unidos, descriptor);
            }
        }
        catch (Exception ex) when (ex is OperationCanceledException or SocketException) { }
        return anuncios;
    }

    private sealed record Anuncio(string Datos, Uri? Descriptor);

    private static uint Numero(IPAddress ip)
    {
        return BinaryPrimitives.ReadUInt32BigEndian(ip.GetAddressBytes());
    }

    /// <summary>
    /// Prefix 24 gives 0xFFFFFF00. Zero is special-cased because C# masks a 32-bit shift count, so
    /// &lt;&lt; 32 would leave all ones.
    /// </summary>
    private static uint Mascara(int prefijo) => prefijo == 0 ? 0 : uint.MaxValue << (32 - prefijo);

    /// <summary>
    /// Inverse of Numero: writes the value big-endian into four stack bytes.
    /// </summary>
    private static IPAddress Direccion(uint numero)
    {
        Span<byte> bytes = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(bytes, numero);
        return new IPAddress(bytes);
    }
}
