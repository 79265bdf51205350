/*
 * Reads the state of the Windows network connection and measures internet speed. The first active,
 * non-loopback adapter with a real IPv4 gateway supplies the gateway and connection type. Wifi
 * parses the `netsh` output into label/value pairs and returns the adapter name, which Ajustes
 * takes to read driver settings through WMI and power saving through the registry. Cortes lists
 * WLAN disconnect events from the event log. MedirInternet pings, downloads and uploads against
 * Cloudflare while LeerConexion looks up the public IP and its network owner in parallel. The
 * reading methods catch failures and return partial or placeholder results; the cache flush and
 * the speed test throw instead.
 */
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

public static class Red
{
    /// <summary>
    /// Runs once before any member of Red is used, so the provider is already registered when Wifi
    /// asks for the OEM encoding.
    /// </summary>
    static Red()
    {
        // netsh escribe en la página de códigos OEM del sistema (cp850/cp437),
        // que .NET solo puede decodificar con este proveedor registrado.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    // Adaptadores activos con una puerta de enlace IPv4 real (no 0.x).
    private static IEnumerable<(NetworkInterface Adaptador, string Puerta)> AdaptadoresConPuerta() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up
                     && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .SelectMany(n => n.GetIPProperties().GatewayAddresses
                .Where(g => g.Address.AddressFamily == AddressFamily.InterNetwork
                         && !g.Address.ToString().StartsWith("0."))
                .Select(g => (n, g.Address.ToString())));

    /// <summary>
    /// When no adapter qualifies, FirstOrDefault yields a default tuple whose Puerta is null, so
    /// null means either no gateway or a failed read.
    /// </summary>
    public static string? PuertaDeEnlace()
    {
        try
        {
            return AdaptadoresConPuerta().FirstOrDefault().Puerta;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Describes the same first adapter that PuertaDeEnlace reads, so both always refer to one
    /// interface.
    /// </summary>
    public static string Conexion()
    {
        try
        {
            var (adaptador, _) = AdaptadoresConPuerta().FirstOrDefault();
            // The default tuple from an empty sequence has a null adapter.
            if (adaptador is null) return "Sin router IPv4 detectado";

            // Wired variants all collapse to "Ethernet"; PPP and tunnel interfaces are shown
            // together as tunnel or VPN.
            var tipo = adaptador.NetworkInterfaceType switch
            {
                NetworkInterfaceType.Wireless80211 => "WiFi",
                NetworkInterfaceType.Ethernet or NetworkInterfaceType.FastEthernetT
                    or NetworkInterfaceType.FastEthernetFx or NetworkInterfaceType.GigabitEthernet => "Ethernet",
                NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel => "Túnel o VPN",
                _ => "Otra conexión"
            };
            return $"{tipo} · {adaptador.Name}";
        }
        catch
        {
            return "Tipo de conexión sin lectura";
        }
    }

    /// <summary>
    /// True only when neither of the two lookups succeeded.
    /// </summary>
    public static async Task<bool> FallaResolucionDns() => await ResolucionesDns() == 0;

    // Cuenta cuántos de dos nombres conocidos se resuelven en menos de 4 s.
    public static async Task<int> ResolucionesDns()
    {
        // One token covers both lookups, and they run concurrently, so the whole check ends within
        // about 4 s.
        using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(4));
        async Task<bool> Resuelve(string nombre)
        {
            try { return (await Dns.GetHostAddressesAsync(nombre, limite.Token)).Length > 0; }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException) { return false; }
        }
        // Both names resolve in parallel; the result is 0, 1 or 2.
        var resultados = await Task.WhenAll(Resuelve("www.microsoft.com"), Resuelve("www.cloudflare.com"));
        return resultados.Count(r => r);
    }

    // Solo la caché: no toca adaptadores, enlace, canal ni proveedor.
    public static async Task LimpiarCacheDns()
    {
        // Uses the full path in the system directory rather than searching PATH for `ipconfig`.
        var info = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns")
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        using var proceso = Process.Start(info) ?? throw new InvalidOperationException("No se pudo abrir ipconfig.");
        using var limite = new CancellationTokenSource(TimeSpan.FromSeconds(12));
        // After 12 s the wait throws OperationCanceledException, and the exit code is not checked.
        await proceso.WaitForExitAsync(limite.Token);
        if (proceso.ExitCode != 0)
            throw new InvalidOperationException("Windows no pudo limpiar su caché DNS.");
    }

    /// <summary>
    /// Adaptador is the interface name reported by `netsh`; callers pass it to Ajustes.
    /// </summary>
    public record EstadoWifi(List<Dato> Datos, string? Adaptador, bool Conectado);

    public static EstadoWifi Wifi()
    {
        // netsh cambia según el idioma: las líneas “   Nombre   : valor”
        // se toman por su forma (sangría, dos puntos) y la salida se lee
        // en la página OEM, que es la que netsh escribe.
        var campos = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        try
        {
            var info = new ProcessStartInfo("netsh", "wlan show interfaces") { UseShellExecute = false, RedirectStandardOutput = true, CreateNoWindow = true };
            info.StandardOutputEncoding = Encoding.GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage);
            using var p = Process.Start(info)!;
            var texto = p.StandardOutput.ReadToEnd();
            // ReadToEnd has already consumed the output up to its end; this only waits up to 5 s
            // for the process to exit.
            p.WaitForExit(5000);
            foreach (var linea in texto.Split('\n'))
            {
                // Key runs lazily to the first colon and the value takes the rest, so "    BSSID :
                // aa:bb:cc" gives key "BSSID" and value "aa:bb:cc". The trailing \s*$ also drops
                // the '\r' left by splitting on '\n'.
                var m = Regex.Match(linea, @"^\s{2,}([^:]+?)\s*:\s*(.*?)\s*$");
                // The first occurrence of a label wins, so with several wireless interfaces only
                // the first one's values are kept.
                if (m.Success && !campos.ContainsKey(m.Groups[1].Value))
                    campos[m.Groups[1].Value] = m.Groups[2].Value;
            }
        }
        catch { }

        // Tries each label in order and returns the first non-empty value, which lets one call
        // cover the Spanish and English forms.
        string? Dato(params string[] claves) =>
            claves.Select(k => campos.TryGetValue(k, out var v) ? v : null).FirstOrDefault(v => !string.IsNullOrEmpty(v));
        // Returns the value of a key matching the pattern, or null when no key matches.
        string? Buscar(string patron) =>
            campos.FirstOrDefault(kv => Regex.IsMatch(kv.Key, patron, RegexOptions.IgnoreCase)).Value;

        // The lookup is exact (case-insensitive), so "BSSID" does not count as "SSID".
        var ssid = Dato("SSID");
        var datos = new List<Dato>();
        if (ssid == null)
        {
            // No parsed fields at all means `netsh` printed no interface block or failed; fields
            // without an SSID mean the card exists but is not connected.
            datos.Add(new("Estado", campos.Count == 0 ? "Este equipo no tiene WiFi o está apagado." : "Sin conexión WiFi."));
            return new(datos, Dato("Nombre", "Name"), false);
        }

        datos.Add(new("Red", ssid));
        var banda = Dato("Banda", "Band");
        var canal = Buscar(@"^(Canal|Channel)$");
        // Only the parts that are present are joined, so one alone has no separator.
        if (banda != null || canal != null) datos.Add(new("Banda y canal", string.Join(" · ", new[] { banda, canal is null ? null : "canal " + canal }.Where(x => x != null))));

        // The wildcard stands in for "ñ", however it was decoded.
        var senal = Buscar(@"^(Se.al|Signal)$");
        var rssi = Dato("Rssi");
        // For example, "72%" with Rssi -60 becomes "72% (-60 dBm) · buena".
        if (senal != null) datos.Add(new("Señal", senal + (rssi != null ? $" ({rssi} dBm)" : "") + CalidadSenal(senal)));

        // These patterns are unanchored, so any label containing these fragments matches.
        var tasaBajada = Buscar(@"(recepci|Receive rate)");
        var tasaSubida = Buscar(@"(transmisi|Transmit rate)");
        if (tasaBajada != null) datos.Add(new("Velocidad del enlace", $"{tasaBajada} Mbps bajada · {tasaSubida} Mbps subida"));

        var radio = Buscar(@"^(Tipo de radio|Radio type)$");
        // "ax" is tested before "ac"; "802.11ax" gives " (WiFi 6)" and "802.11ac" gives " (WiFi
        // 5)".
        if (radio != null) datos.Add(new("Estándar", radio + (radio.Contains("ax") ? " (WiFi 6)" : radio.Contains("ac") ? " (WiFi 5)" : "")));

        var seguridad = Buscar(@"^(Autenticaci|Authentication)");
        if (seguridad != null) datos.Add(new("Seguridad", seguridad));

        return new(datos, Dato("Nombre", "Name"), true);
    }

    /// <summary>
    /// Parses the percentage after trimming '%' and spaces; "72%" gives 72, which falls in the
    /// 60–79 band, " · buena". Text that is not a number adds nothing.
    /// </summary>
    private static string CalidadSenal(string senal)
    {
        if (!int.TryParse(senal.TrimEnd('%', ' '), out var v)) return "";
        return v >= 80 ? " · excelente" : v >= 60 ? " · buena" : v >= 40 ? " · regular: acércate al router" : " · mala: el WiFi se va a cortar";
    }

    /// <summary>
    /// Collects driver settings from WMI and power-saving state from the registry for the adapter
    /// name that Wifi returned; a null name gives an empty list.
    /// </summary>
    public static List<Dato> Ajustes(string? adaptador)
    {
        var datos = new List<Dato>();
        if (adaptador == null) return datos;

        // Los ajustes del controlador (roaming, banda) están en la clase
        // MSFT_NetAdapterAdvancedPropertySettingData.
        try
        {
            // Doubles backslashes and escapes single quotes so the adapter name stays inside the
            // quoted WQL literal.
            using var s = new ManagementObjectSearcher("root\\StandardCimv2",
                "SELECT DisplayName, DisplayValue, RegistryKeyword FROM MSFT_NetAdapterAdvancedPropertySettingData " +
                $"WHERE Name = '{adaptador.Replace("\\", "\\\\").Replace("'", "\\'")}'");
            foreach (ManagementObject o in s.Get())
            {
                var clave = o["RegistryKeyword"]?.ToString() ?? "";
                var valor = o["DisplayValue"]?.ToString() ?? "";
                switch (clave)
                {
                    // Different drivers use different keywords for the same roaming setting.
                    // Values containing Disable, Lowest or "1." are treated as suited to gaming.
                    case "RegRoamLevel" or "RoamAggressiveness" or "*RoamAggressiveness":
                        datos.Add(new("Cambio de red (roaming)", valor + (Regex.IsMatch(valor, @"(Disable|Lowest|1\.)", RegexOptions.IgnoreCase)
                            ? " · bien para jugar" : " · si se corta, bájalo al mínimo")));
                        break;
                    case "MCCSup":
                        datos.Add(new("Multi-Channel Concurrent", valor + (valor.StartsWith("Disab", StringComparison.OrdinalIgnoreCase)
                            ? " · bien" : " · en tarjetas Realtek causa cortes: desactívalo")));
                        break;
                    case "PreferBand" or "RoamingPreferredBandType" or "PreferredBand":
                        datos.Add(new("Banda preferida", valor));
                        break;
                }
            }
        }
        catch { }

        // El ahorro de energía está en la clave de registro del adaptador.
        try
        {
            // The adapter's registry entry is found by scanning every subkey of this class key.
            using var clase = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e972-e325-11ce-bfc1-08002be10318}");
            // Matches the interface by display name to get its Id, which the registry stores as
            // NetCfgInstanceId.
            var instancia = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(n => n.Name == adaptador)?.Id;
            foreach (var nombre in clase?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var sub = clase!.OpenSubKey(nombre);
                if (!string.Equals(sub?.GetValue("NetCfgInstanceId") as string, instancia, StringComparison.OrdinalIgnoreCase)) continue;
                // A missing or non-integer PnPCapabilities counts as 0, so no flag is set.
                var capacidades = sub?.GetValue("PnPCapabilities") is int v ? v : 0;
                // Tests the power-saving bit defined by Optimizacion.SinAhorro.
                var sinAhorro = (capacidades & Optimizacion.SinAhorro) != 0;
                // Inserted first so the power-saving line appears ahead of the WMI entries.
                datos.Insert(0, new("Ahorro de energía", sinAhorro
                    ? "Windows no apaga la tarjeta · bien"
                    : "Windows puede apagar la tarjeta para ahorrar: causa cortes"));
                // Stops at the first subkey whose instance id matches.
                break;
            }
        }
        catch { }

        return datos;
    }

    /// <summary>
    /// Lists WLAN disconnections from the last dias days. It counts unrequested ones after desde,
    /// or in the last 24 hours when desde is null, into ultimas24h.
    /// </summary>
    public static List<Dato> Cortes(int dias, out int ultimas24h, DateTime? desde = null)
    {
        var registros = new List<Dato>();
        ultimas24h = 0;
        // 8003: la tarjeta se desconectó de la red; las desconexiones pedidas
        // por el usuario se marcan como normales.
        try
        {
            // timediff works in milliseconds; dias = 7 gives 604,800,000.
            var consulta = new EventLogQuery("Microsoft-Windows-WLAN-AutoConfig/Operational", PathType.LogName,
                $"*[System[(EventID=8003) and TimeCreated[timediff(@SystemTime) <= {dias * 86_400_000L}]]]")
            { ReverseDirection = true };
            using var lector = new EventLogReader(consulta);
            for (var evento = lector.ReadEvent(); evento != null; evento = lector.ReadEvent())
                using (evento)
                {
                    // Maps each EventData Data element by its Name attribute; elements without a
                    // Name map to "".
                    var campos = XElement.Parse(evento.ToXml()).Descendants().Where(x => x.Name.LocalName == "Data")
                        .ToDictionary(x => (string?)x.Attribute("Name") ?? "", x => x.Value);
                    var motivo = campos.GetValueOrDefault("Reason", "");
                    // A reason mentioning the user marks the disconnection as requested.
                    var voluntaria = Regex.IsMatch(motivo, @"(usuario|user)", RegexOptions.IgnoreCase);
                    // Every disconnection is listed, but only those not asked for by the user
                    // within the last 24 hours (or since desde, when given) are counted.
                    if (!voluntaria && evento.TimeCreated > (desde ?? DateTime.Now.AddHours(-24))) ultimas24h++;
                    // Label shows day-month and time with the SSID, for example "05-03 21:40 ·
                    // MiRed".
                    registros.Add(new($"{evento.TimeCreated:dd-MM HH:mm} · {campos.GetValueOrDefault("SSID", "")}",
                        voluntaria ? motivo + " (normal)" : motivo));
                }
        }
        catch { }
        // If reading fails partway, the entries gathered so far are returned along with the count
        // so far.
        return registros;
    }

    /// <summary>
    /// LatenciaMs is null when every ping failed.
    /// </summary>
    public record Velocidad(double BajadaMbps, double SubidaMbps, double? LatenciaMs, ConexionInternet Conexion);

    public record ConexionInternet(string Ip, string Ubicacion, string Proveedor, string Centro)
    {
        /// <summary>
        /// Placeholder with "Sin lectura" in every field.
        /// </summary>
        public static ConexionInternet SinDatos { get; } = new("Sin lectura", "Sin lectura", "Sin lectura", "Sin lectura");
    }

    // La ubicación es el país de la IP pública de salida, no la calle
    // del usuario. El proveedor sale de RIPE a partir de esa misma IP.
    private static async Task<ConexionInternet> LeerConexion(HttpClient http, CancellationToken ct)
    {
        // Caps the lookups at 8 s while still honouring the caller's token.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(TimeSpan.FromSeconds(8));
        // "Sin lectura" also serves as the check below for whether a valid IP was found.
        string ip = "Sin lectura", ubicacion = "Sin lectura", proveedor = "Sin lectura", centro = "Sin lectura";
        try
        {
            var datos = await http.GetStringAsync("https://speed.cloudflare.com/cdn-cgi/trace", limite.Token);
            string campo(string nombre) => Regex.Match(datos, "(?m)^" + nombre + @"=([^\r\n]+)").Groups[1].Value.Trim();

            var candidataIp = campo("ip");
            if (IPAddress.TryParse(candidataIp, out _)) ip = candidataIp;

            var pais = campo("loc");
            // Only two-letter country codes are looked up; RegionInfo rejects unknown codes with
            // ArgumentException, and then the raw code is shown.
            if (pais.Length == 2)
            {
                try { ubicacion = new RegionInfo(pais).DisplayName; }
                catch (ArgumentException) { ubicacion = pais; }
            }

            var colo = campo("colo");
            if (colo is { Length: 3 }) centro = colo;

            if (ip != "Sin lectura")
            {
                var redJson = await http.GetStringAsync("https://stat.ripe.net/data/network-info/data.json?resource=" + Uri.EscapeDataString(ip), limite.Token);
                using (var red = JsonDocument.Parse(redJson))
                {
                    // Takes the first ASN; on an empty array the default element is Undefined and
                    // fails the parse below.
                    var asn = red.RootElement.GetProperty("data").GetProperty("asns").EnumerateArray().FirstOrDefault();
                    // RIPE may send the ASN as a string or a number; a number element's ToString
                    // gives its digits.
                    string? textoAsn = asn.ValueKind == JsonValueKind.String ? asn.GetString() : asn.ToString();
                    // NumberStyles.None accepts digits only, with no sign or spaces.
                    if (textoAsn != null && long.TryParse(textoAsn, NumberStyles.None, CultureInfo.InvariantCulture, out var numeroAsn) && numeroAsn > 0)
                    {
                        proveedor = $"AS{numeroAsn}";
                        // When the overview has no holder, the provider stays as just "AS" plus
                        // the number.
                        var overviewJson = await http.GetStringAsync($"https://stat.ripe.net/data/as-overview/data.json?resource=AS{numeroAsn}", limite.Token);
                        using var overview = JsonDocument.Parse(overviewJson);
                        if (overview.RootElement.GetProperty("data").TryGetProperty("holder", out var titular) &&
                            titular.GetString() is { Length: > 0 } nombre)
                            proveedor = $"{nombre} · AS{numeroAsn}";
                    }
                }
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException
            or KeyNotFoundException or InvalidOperationException or System.IO.IOException) { }
        // Fields whose lookup failed keep "Sin lectura".
        return new(ip, ubicacion, proveedor, centro);
    }

    /// <summary>
    /// Porcentaje runs 0–12 for latency, 13–69 for download, 70–98 for upload and 99 at the end;
    /// Mbps is the running rate.
    /// </summary>
    public record AvanceVelocidad(string Etapa, int Porcentaje, double? Mbps = null);

    /// <summary>
    /// Measures latency, then download, then upload, one after another, while the IP and provider
    /// lookup runs alongside. Cancellation and the 55 s limit abort the measurement by throwing.
    /// </summary>
    public static async Task<Velocidad> MedirInternet(IProgress<AvanceVelocidad> avance, CancellationToken ct)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        // The User-Agent carries the assembly version in three parts.
        http.DefaultRequestHeaders.UserAgent.ParseAdd("NorvoLio/" + typeof(Red).Assembly.GetName().Version!.ToString(3));
        const string servidor = "https://speed.cloudflare.com";

        // Una pausa silenciosa de 60 s parece cuelgue: el límite es inferior.
        using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limite.CancelAfter(TimeSpan.FromSeconds(55));
        // Every later await uses the combined token, so the caller's cancellation and the 55 s cap
        // both apply.
        ct = limite.Token;

        avance.Report(new("Midiendo latencia…", 0));
        // Started now and awaited only at the end, so the lookup overlaps the measurements.
        var consultaConexion = LeerConexion(http, ct);

        // Varias muestras: un solo ping mide la suerte de un único paquete.
        var lat = new List<double>();
        using var ping = new System.Net.NetworkInformation.Ping();
        // Six pings with a 1 s timeout each; progress climbs 2, 4 … 12.
        for (int i = 0; i < 6; i++)
        {
            try
            {
                var r = await ping.SendPingAsync("1.1.1.1", 1000);
                if (r.Status == IPStatus.Success) lat.Add(r.RoundtripTime);
            }
            catch (PingException) { }
            avance.Report(new("Midiendo latencia…", (i + 1) * 2));
            await Task.Delay(150, ct);
        }
        // Sorted so the median can be read from the middle positions.
        lat.Sort();

        // Started after the pings, so the download rate covers only the transfer.
        var reloj = Stopwatch.StartNew();
        long recibidos = 0, enviados = 0;
        // Starts at 12, the last latency value, so transfer progress only ever moves forward.
        int ultimo = 12;
        var bloqueo = new object();
        // Maps bytes moved to a percentage between inicio and fin. For example, 50,000,000 of
        // 100,000,000 from 13 to 69 gives 13 + 28 = 41.
        void Actualizar(string etapa, long bytes, long total, int inicio, int fin)
        {
            lock (bloqueo)
            {
                var p = inicio + (int)(bytes * (fin - inicio) / total);
                // Skips reports that would not advance the bar, which keeps the four streams from
                // flooding the progress handler.
                if (p <= ultimo) return;
                ultimo = p;
                // Running rate in Mbps; the 0.01 s floor avoids dividing by zero.
                avance.Report(new(etapa, p, bytes * 8.0 / 1e6 / Math.Max(0.01, reloj.Elapsed.TotalSeconds)));
            }
        }

        // Varias corrientes HTTP idénticas mantienen ocupado el enlace aunque
        // una conexión pierda turno. Cada corriente debe recibir el objeto
        // completo para que la suma sea válida.
        async Task DescargarUna(int a)
        {
            // Four streams of 25,000,000 bytes make the 100,000,000 total used for progress.
            const long objeto = 25_000_000;
            using var r = await http.GetAsync($"{servidor}/__down?bytes={objeto}", HttpCompletionOption.ResponseHeadersRead, ct);
            r.EnsureSuccessStatusCode();
            await using var s = await r.Content.ReadAsStreamAsync(ct);
            var buf = new byte[80 * 1024];
            long descargados = 0;
            int n;
            while ((n = await s.ReadAsync(buf, ct)) > 0)
            {
                descargados += n;
                // Guards the byte count before it is added, so the sum cannot exceed what was
                // requested.
                if (descargados > objeto)
                    throw new IOException("Cloudflare devolvió más datos de los esperados.");
                // Interlocked.Add returns the new total across all streams, which drives the
                // shared progress.
                Actualizar("Midiendo bajada…", Interlocked.Add(ref recibidos, n), objeto * 4, 13, 69);
            }
            if (descargados != objeto)
                throw new IOException("La descarga de prueba quedó incompleta.");
        }
        avance.Report(new("Midiendo bajada…", 13));
        await Task.WhenAll(Enumerable.Range(0, 4).Select(DescargarUna));
        // For example, 100,000,000 bytes in 8 s is 800,000,000 bits / 8 / 1e6 = 100 Mbps.
        double bajadaMbps = recibidos * 8.0 / 1e6 / reloj.Elapsed.TotalSeconds;

        avance.Report(new("Midiendo subida…", 70));
        // One random buffer is read by all four uploads.
        var datos = new byte[8_000_000];
        Random.Shared.NextBytes(datos);

        async Task SubirUna(int a)
        {
            using var contenido = new SubidaMedida(datos,
                n => Actualizar("Midiendo subida…", Interlocked.Add(ref enviados, n), 32_000_000, 70, 98));
            using var r = await http.PostAsync($"{servidor}/__up", contenido, ct);
            r.EnsureSuccessStatusCode();
        }
        // Restarted so the upload rate excludes the download time.
        reloj.Restart();
        await Task.WhenAll(Enumerable.Range(0, 4).Select(SubirUna));
        double subidaMbps = enviados * 8.0 / 1e6 / reloj.Elapsed.TotalSeconds;

        avance.Report(new("Recopilando el resultado…", 99));
        // Averages the two middle samples; with 6 samples that is positions 2 and 3, and with 5 it
        // is position 2 twice.
        double? medianaMs = lat.Count > 0 ? (lat[(lat.Count - 1) / 2] + lat[lat.Count / 2]) / 2.0 : null;
        return new(bajadaMbps, subidaMbps, medianaMs, await consultaConexion);
    }

    // Envía los datos en bloques de 64 KiB e informa de cada bloque escrito.
    private sealed class SubidaMedida : HttpContent
    {
        private readonly byte[] datos;
        private readonly Action<int> avance;

        public SubidaMedida(byte[] datos, Action<int> avance)
        {
            this.datos = datos;
            this.avance = avance;
        }

        /// <summary>
        /// Reporting the length lets HttpClient send a Content-Length header instead of chunked
        /// transfer.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = datos.Length;
            return true;
        }

        /// <summary>
        /// The overload without a token delegates with CancellationToken.None.
        /// </summary>
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            SerializeToStreamAsync(stream, context, CancellationToken.None);

        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context, CancellationToken ct)
        {
            // 8,000,000 bytes go out as 122 full blocks of 65,536 and a final block of 4,608.
            for (int i = 0; i < datos.Length; i += 65536)
            {
                int largo = Math.Min(65536, datos.Length - i);
                await stream.WriteAsync(datos.AsMemory(i, largo), ct);
                // Reported after each write, so progress counts bytes handed to the request
                // stream.
                avance(largo);
            }
        }
    }
}
