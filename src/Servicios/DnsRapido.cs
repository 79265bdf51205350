using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using static System.Text.Encoding;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

public static class DnsRapido
{
    public record Adaptador(NetworkInterface Red, string Id, string Nombre, int Indice, string Puerta, bool TieneV6, List<IPAddress> Servidores);

    public static readonly ProveedorDns[] Proveedores =
    {
        new("cloudflare", "Cloudflare", ["1.1.1.1", "1.0.0.1"], ["2606:4700:4700::1111", "2606:4700:4700::1001"]),
        new("google", "Google", ["8.8.8.8", "8.8.4.4"], ["2001:4860:4860::8888", "2001:4860:4860::8844"]),
        new("quad9", "Quad9", ["9.9.9.9", "149.112.112.112"], ["2620:fe::fe", "2620:fe::9"]),
        new("opendns", "OpenDNS", ["208.67.222.222", "208.67.220.220"], ["2620:119:35::35", "2620:119:53::53"]),
    };

    // Dominios de uso cotidiano; los que no existen se arman a partir de ellos.
    private static readonly string[] Dominios =
    {
        "www.google.com", "www.youtube.com", "www.facebook.com", "web.whatsapp.com",
        "www.microsoft.com", "store.steampowered.com", "www.wikipedia.org",
        "www.instagram.com", "www.netflix.com", "discord.com",
    };

    private static ResultadoDns? _ultima;

    /// <summary>
    /// Without this provider, GetEncoding fails for OEM code pages such as 437 on .NET 8.
    /// </summary>
    static DnsRapido() =>
        // CodePages permite leer la salida de la consola de Windows, CP437
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    // Adaptador activo
    /// <summary>La interfaz por la que sale el internet: tiene puerta de enlace y está arriba.</summary>
    public static Adaptador Activo()
    {
        try
        {
            foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                    continue;
                IPInterfaceProperties p = n.GetIPProperties();
                // Only IPv4 gateways count, and addresses starting with "0." are skipped.
                string? puerta = p.GatewayAddresses.FirstOrDefault(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.ToString().StartsWith("0."))?.Address.ToString();
                if (puerta == null)
                    continue;   // virtual sin salida: VMware, Hyper-V
                int indice;
                try { indice = p.GetIPv4Properties().Index; }
                catch (NetworkInformationException) { continue; }
                // These addresses are dropped so they do not count as the network's own DNS.
                List<IPAddress> servidores = p.DnsAddresses.Where(a => !EsSitioLocalPorDefecto(a)).ToList();
                bool v6 = p.UnicastAddresses.Any(u => u.Address.AddressFamily == AddressFamily.InterNetworkV6 && !u.Address.IsIPv6LinkLocal && !u.Address.IsIPv6SiteLocal && !EsUla(u.Address));
                return new(n, n.Id, n.Name, indice, puerta, v6, servidores);
            }
        }
        catch (NetworkInformationException) { }
        return null;
    }

    private static bool EsSitioLocalPorDefecto(IPAddress a) =>
        // fec0::/10 son los DNS que Windows pone por defecto en IPv6: no son servidores reales.
        a.AddressFamily == AddressFamily.InterNetworkV6 && a.IsIPv6SiteLocal;
    /// <summary>
    /// fc00::/7: the first byte is 0xfc or 0xfd.
    /// </summary>
    private static bool EsUla(IPAddress a) => a.AddressFamily == AddressFamily.InterNetworkV6 && (a.GetAddressBytes()[0] & 0xfe) == 0xfc;
    /// <summary>La puerta de enlace IPv4, o una dirección local única (fc00::/7) cuando el router ya da el DNS por IPv4: el mismo router la anuncia por IPv6.</summary>
    private static bool EsDelRouter(Adaptador a, IPAddress s) =>
        s.ToString() == a.Puerta || EsUla(s) && a.Servidores.Any(v => v.ToString() == a.Puerta);
    private static bool EsPrivada(IPAddress a)
    {
        if (a.AddressFamily == AddressFamily.InterNetworkV6) return EsUla(a);
        byte[] b = a.GetAddressBytes();
        // 10/8, 172.16/12, 192.168/16, 100.64/10 and 127/8.
        return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 100 && b[1] >= 64 && b[1] <= 127) || b[0] == 127;
    }


    /// <summary>De qué red son estos DNS: la firma permite recordar la decisión.</summary>
    public static string Firma(Adaptador a) => string.Join(',', a.Servidores.Select(s => s.ToString()).Distinct().OrderBy(s => s));

    /// <summary>De qué proveedor es este DNS, si lo es: para poder cambiarlo después.</summary>
    public static ProveedorDns? ProveedorDe(IPAddress ip) =>
        Proveedores.FirstOrDefault(p => p.V4.Concat(p.V6).Any(s => IPAddress.Parse(s).Equals(ip)));

    /// <summary>Si hay algo que hace inútil cambiar el DNS, por qué. Null si se puede tocar.</summary>
    public static string? Bloqueo(Adaptador? a = null)
    {
        a ??= Activo();
        if (a == null) return "no hay una conexión a internet activa";
        // PPP and tunnel interfaces are treated as a VPN.
        if (a.Red.NetworkInterfaceType is NetworkInterfaceType.Ppp or NetworkInterfaceType.Tunnel) return "estás conectado por VPN";
        try
        {
            if (!string.IsNullOrWhiteSpace(IPGlobalProperties.GetIPGlobalProperties().DomainName)) return "el equipo pertenece a una empresa (dominio) y usa su propio DNS";
        }
        catch (NetworkInformationException) { }
        // A private DNS that is not the router suggests a local resolver. The router acting as
        // DNS does not block the change.
        if (a.Servidores.Any(s => EsPrivada(s) && !EsDelRouter(a, s))) return "la red usa un DNS propio (por ejemplo Pi-hole o el de la oficina)";
        return null;
    }

    // medición
    /// <summary>Compara el DNS actual con los de los proveedores públicos.</summary>
    public static async Task<ResultadoDns> Medir(CancellationToken ct = default)
    {
        Adaptador a = Activo() ?? throw new InvalidOperationException("No hay una conexión a internet activa.");
        var candidatos = new List<(string Nombre, IPAddress Ip, bool Actual, string? Proveedor)>();
        // IPv6 servers are only measured if the adapter has a global IPv6 address, because without
        // one they cannot be reached. At most three distinct servers are measured.
        foreach (IPAddress ip in a.Servidores.Where(s => s.AddressFamily == AddressFamily.InterNetwork || a.TieneV6).DistinctBy(s => s.ToString()).Take(3))
        {
            var p = ProveedorDe(ip);
            string nombre = p?.Nombre ?? (EsDelRouter(a, ip) ? "Tu router" : "Tu proveedor de internet");
            candidatos.Add((nombre, ip, true, p?.Id));
        }
        // Providers already in use are not measured twice. Each remaining provider is measured
        // only through its first IPv4 address.
        foreach (ProveedorDns p in Proveedores.Where(p => !candidatos.Any(c => c.Proveedor == p.Id)))
            candidatos.Add((p.Nombre, IPAddress.Parse(p.V4[0]), false, p.Id));

        // Servers that answered reliably come first, ordered by time. Those without a median sort
        // last within their group, so the first entry that matches is the fastest reliable one.
        List<MedicionDns> mediciones = (await Task.WhenAll(candidatos.Select(c => MedirServidor(c.Nombre, c.Ip, c.Actual, c.Proveedor, ct))))
            .OrderBy(m => m.Confiable ? 0 : 1).ThenBy(m => m.Mediana ?? double.MaxValue).ToList();

        // The fastest of the current servers that answered reliably. It is null if none of them
        // did, and then any reliable public provider is chosen.
        double? actual = mediciones.Where(m => m.Actual).ToList().Where(m => m.Confiable).Select(m => m.Mediana).Min();
        // Only a reliable server that is not already in use and belongs to a known provider can be
        // chosen. The router or the internet provider's DNS is never offered as a target.
        MedicionDns? mejor = mediciones.FirstOrDefault(m => m.Confiable && !m.Actual && m.Proveedor != null);
        ProveedorDns? elegido = null;
        string motivo;
        if (mejor == null) motivo = "Ningún DNS público respondió bien desde esta red. Se mantiene el actual.";
        else if (actual == null)
        {
            elegido = Proveedores.First(p => p.Id == mejor.Proveedor);
            motivo = $"Tu DNS actual falla o no responde. {elegido.Nombre} respondió en {mejor.Mediana:0} ms.";
        }
        else if (actual - mejor.Mediana >= Math.Max(5, actual.Value * 0.15))
        {
            elegido = Proveedores.First(p => p.Id == mejor.Proveedor);
            motivo = $"{elegido.Nombre} responde en {mejor.Mediana:0} ms y el tuyo en {actual:0} ms.";
        }
        else
            motivo = $"Tu DNS actual ya es de los más rápidos ({actual:0} ms). No hace falta cambiarlo.";

        _ultima = new ResultadoDns(a.Id, Firma(a), mediciones, elegido, actual, motivo, DateTime.Now);
        Registro.Evento("dns", new { motivo, elegido = elegido?.Id, mediciones = mediciones.Select(m => new { m.Nombre, Mediana = m.Mediana.HasValue ? Math.Round(m.Mediana.Value) : (double?)null, m.Fallas, m.Actual }) });
        return _ultima;
    }

    /// <summary>Le manda unas consultas a cada DNS y mira cuáles responden, cuánto tardan,
    /// y cuánto tardan con nombres que no existen.</summary>
    private static async Task<MedicionDns> MedirServidor(string nombre, IPAddress ip, bool actual, string? proveedor, CancellationToken ct)
    {
        var enCache = new List<double>();
        var sinCache = new List<double>();
        int fallas = 0, total = 0;
        using UdpClient udp = new(ip.AddressFamily);
        try { udp.Connect(ip, 53); }
        catch (SocketException) { return new MedicionDns(nombre, ip.ToString(), null, Dominios.Length * 3, Dominios.Length * 3, actual, proveedor, null, null); }

        async Task Consultar(string dominio, List<double> lista)
        {
            total++;
            double? t = await DnsRapido.Consultar(udp, dominio, ct);
            if (t != null) lista.Add(t.Value); else fallas++;
        }
        // This warm-up query is not counted in the totals or in the failures.
        await DnsRapido.Consultar(udp, Dominios[0], ct);    // la primera paga el despertar del radio
        for (int ronda = 0; ronda < 2; ronda++)
            foreach (string d in Dominios) await Consultar(d, enCache);
        foreach (string d in Dominios)
        {
            // Keeps the last two labels, so "store.steampowered.com" becomes "steampowered.com".
            // The random prefix makes a name that cannot be in any cache, which forces a real
            // lookup.
            string raiz = string.Join('.', d.Split('.').TakeLast(2));
            await Consultar($"nx{Random.Shared.Next():x8}.{raiz}", sinCache);
        }
        double? mediana = Mediana(enCache), negativa = Mediana(sinCache);
        // The score averages the cached and non-existent-name times. With 20 ms and 60 ms the
        // score is 40 ms. If either list is empty the score is null.
        double? media = mediana is { } m && negativa is { } n ? (m + n) / 2 : null;
        return new MedicionDns(nombre, ip.ToString(), media, fallas, total, actual, proveedor, mediana, negativa);
    }

    private static double? Mediana(List<double> tiempos)
    {
        if (tiempos.Count == 0) return null;
        tiempos.Sort();
        // With an even count this averages the two middle values: with 4 times it uses positions 1
        // and 2. With an odd count both indices point to the same element: with 5 times both are
        // position 2.
        return (tiempos[(tiempos.Count - 1) / 2] + tiempos[tiempos.Count / 2]) / 2;
    }

    /// <summary>Manda una consulta A por UDP y devuelve el tiempo de respuesta. Null si no responde o responde con error.</summary>
    private static async Task<double?> Consultar(UdpClient udp, string dominio, CancellationToken ct)
    {
        // The id lets the reply be matched to this query, which runs on a socket shared across
        // queries. Its range is 1 to 65534.
        ushort id = (ushort)Random.Shared.Next(1, 65535);
        // Header: id, flags 0x0100 (recursion desired), one question, and no answer, authority or
        // additional records.
        List<byte> carga = [(byte)(id >> 8), (byte)id, 0x01, 0x00, 0x00, 0x01, 0, 0, 0, 0, 0, 0];
        foreach (string etiqueta in dominio.Split('.')) { carga.Add((byte)etiqueta.Length); carga.AddRange(ASCII.GetBytes(etiqueta)); }
        carga.AddRange([0, 0, 1, 0, 1]);                                   // fin · tipo A · clase IN

        var reloj = Stopwatch.StartNew();
        try
        {
            await udp.SendAsync(carga.ToArray(), ct);
            using var limite = CancellationTokenSource.CreateLinkedTokenSource(ct);
            limite.CancelAfter(1500);
            while (true)
            {
                var r = await udp.ReceiveAsync(limite.Token);
                byte[] d = r.Buffer;
                // Replies with a different id, such as late ones from an earlier query, are
                // ignored, and the loop keeps waiting until the 1.5 s limit.
                if (d.Length >= 12 && d[0] == (byte)(id >> 8) && d[1] == (byte)id)
                    return (d[3] & 0x0f) is 0 or 3 ? reloj.Elapsed.TotalMilliseconds : null;   // 3 = el dominio no existe
            }
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return null; }
        catch (SocketException) { return null; }
    }

    // Previas
    /// <summary>Si ya está el DNS óptimo o no hay forma de elegirlo. En ambos casos no hay nada que mostrar.</summary>
    public static bool Revisado()
    {
        Adaptador? a = Activo();
        if (a == null || Bloqueo(a) != null) return true;
        RevisionDns? r = Config.Actual.RevisionDns;
        // The decision holds for 60 days, and only while the adapter and its servers have not
        // changed.
        return r != null && r.AdaptadorId == a.Id && r.Firma == Firma(a) && r.Fecha > DateTime.Now.AddDays(-60);
    }

    // Aplicar y deshacer
    /// <summary>Los servidores fijados a mano en el adaptador. Null si usa DHCP.</summary>
    private static string? Estaticos(string clave, string id)
    {
        const string ruta = @"SYSTEM\CurrentControlSet\Services\{0}\Parameters\Interfaces\{1}";
        using RegistryKey? r = Registry.LocalMachine.OpenSubKey(string.Format(ruta, clave, id));
        // A missing or empty NameServer value means the servers come from DHCP.
        return r?.GetValue("NameServer") is string v and { Length: > 0 } ? v : null;
    }
    private static string[]? Lista(string? texto) =>
        texto?.Split([',', ' ', ';'], StringSplitOptions.RemoveEmptyEntries).Where(s => IPAddress.TryParse(s, out _)).ToArray();

    /// <summary>Lo que hay que tener para deshacer: el adaptador y sus servidores antes del cambio.</summary>
    public static string Respaldar()
    {
        Adaptador a = Activo() ?? throw new InvalidOperationException("No hay una conexión a internet activa.");
        // A null list in the backup means DHCP, and on restore Familia returns that family to
        // DHCP.
        return System.Text.Json.JsonSerializer.Serialize(new RespaldoDns(a.Id, a.Nombre, Lista(Estaticos("Tcpip", a.Id)), Lista(Estaticos("Tcpip6", a.Id)), a.TieneV6));
    }

    /// <summary>Decide él solo, prueba, y deja el DNS que respondió mejor.</summary>
    public static void ElegirYAplicar(string respaldo)
    {
        Adaptador a = Activo() ?? throw new InvalidOperationException("No hay una conexión a internet activa.");
        if (Bloqueo(a) is string motivo)
            throw new AjusteInnecesarioException("No se cambió el DNS: " + motivo + ".");
        // Reuses the last measurement if it is for the same adapter and servers and is less than 3
        // minutes old. Otherwise it measures again, synchronously.
        ResultadoDns r = _ultima is { AdaptadorId: var id, Firma: var f, Fecha: var fecha }
                      && id == a.Id && f == Firma(a) && fecha >= DateTime.Now.AddMinutes(-3) ? _ultima! : Medir().GetAwaiter().GetResult();
        // Remembers that nothing was chosen, so the suggestion does not appear again for these
        // servers.
        if (r.Elegido == null) { Recordar(a, null); throw new AjusteInnecesarioException(r.Motivo); }
        Aplicar(r.Elegido, respaldo);
    }

    /// <summary>Cambia el DNS del adaptador activo al del proveedor y avisa si no resuelve nada.</summary>
    public static void Aplicar(ProveedorDns proveedor, string? respaldo)
    {
        Adaptador a = Activo() ?? throw new InvalidOperationException("No hay una conexión a internet activa.");
        Poner(a, proveedor.V4, a.TieneV6 ? proveedor.V6 : null);
        if (!ResuelveTrasCambio())
        {
            // If verification fails, the previous settings are restored before reporting the
            // error, provided there is a backup.
            if (respaldo != null) Volver(respaldo);
            throw new InvalidOperationException(proveedor.Nombre + " no resolvió nombres en esta red. Se dejó el DNS de antes.");
        }
        // The adapter is read again because the signature now holds the new servers. If it is not
        // found, the one read before the change is used.
        Recordar(Activo() ?? a, proveedor.Id);            // tras el cambio la firma es otra: así no vuelve a salir
    }

    /// <summary>Da por buenos los DNS actuales: no vuelve a mirar este adaptador.</summary>
    public static void Mantener() { if (Activo() is { } a) Recordar(a, null); }
    private static void Recordar(Adaptador a, string? elegido)
    {
        Config.Actual.RevisionDns = new RevisionDns(a.Id, Firma(a), elegido, DateTime.Now);
        Config.Actual.Guardar();
    }

    /// <summary>Espera un instante a que el DNS recién puesto resuelva algo. Un paso no basta: el cambio no es inmediato.</summary>
    private static bool ResuelveTrasCambio()
    {
        for (int i = 0; i < 3; i++)
        {
            // Up to three tries 700 ms apart, about 2.1 s in total, before concluding that names
            // do not resolve.
            Thread.Sleep(700);
            if (Red.ResolucionesDns().GetAwaiter().GetResult() > 0) return true;
        }
        return false;
    }

    /// <summary>Deja el adaptador como lo recibió. Si estaba en DHCP, se lo devuelve a DHCP.</summary>
    public static void Volver(string respaldo)
    {
        var r = System.Text.Json.JsonSerializer.Deserialize<RespaldoDns>(respaldo ?? throw new InvalidDataException("Falta el respaldo del DNS."))
             ?? throw new InvalidDataException("El respaldo del DNS está dañado.");
        NetworkInterface n = NetworkInterface.GetAllNetworkInterfaces().FirstOrDefault(x => x.Id == r.AdaptadorId)
                          ?? throw new InvalidOperationException("No se encontró el adaptador " + r.Nombre + ". Conéctalo y vuelve a intentar.");
        int indice = n.GetIPProperties().GetIPv4Properties().Index;
        Familia("ipv4", indice, r.V4);
        // IPv6 is only restored if the change touched it, which happens only when the adapter had
        // IPv6.
        if (r.TocoV6) Familia("ipv6", indice, r.V6);
        Netsh(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns");
        Config.Actual.RevisionDns = null;
        Config.Actual.Guardar();
    }

    /// <summary>Pone unos DNS en el adaptador y vacía la caché de Windows.</summary>
    private static void Poner(Adaptador a, string[] v4, string[]? v6)
    {
        Familia("ipv4", a.Indice, v4);
        if (v6 != null) Familia("ipv6", a.Indice, v6);
        Netsh(Path.Combine(Environment.SystemDirectory, "ipconfig.exe"), "/flushdns");
    }

    /// <summary>Fija los servidores de una familia, o vuelve a DHCP si no hay ninguno.</summary>
    private static void Familia(string familia, int indice, string[]? servidores)
    {
        string programa = Path.Combine(Environment.SystemDirectory, "netsh.exe");
        // Invariant culture so the index never carries culture-specific formatting.
        string donde = indice.ToString(CultureInfo.InvariantCulture);
        // No servers means returning the family to DHCP.
        if (servidores == null || servidores.Length == 0) { Netsh(programa, $"interface {familia} set dnsservers name={donde} source=dhcp"); return; }
        // All addresses are checked before any command runs, so no part of the list gets applied
        // and only real addresses reach the netsh arguments.
        if (servidores.Any(s => !IPAddress.TryParse(s, out _))) throw new InvalidDataException("Dirección de DNS inválida.");
        // The first address replaces the list and the rest are added in order starting at index 2.
        // validate=no skips netsh's reachability check.
        Netsh(programa, $"interface {familia} set dnsservers name={donde} source=static address={servidores[0]} register=primary validate=no");
        for (int i = 1; i < servidores.Length; i++)
            Netsh(programa, $"interface {familia} add dnsservers name={donde} address={servidores[i]} index={i + 1} validate=no");
    }

    /// <summary>Corre un programa de Windows y convierte su salida en un error cuando falla.</summary>
    private static void Netsh(string exe, string argumentos)
    {
        var info = new ProcessStartInfo(exe, argumentos)
        {
            UseShellExecute = false, CreateNoWindow = true,
            RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = GetEncoding(CultureInfo.CurrentCulture.TextInfo.OEMCodePage),
        };
        using Process p = Process.Start(info) ?? throw new InvalidOperationException("No se pudo abrir " + Path.GetFileName(exe) + ".");
        string salida = p.StandardOutput.ReadToEnd();
        // Waits at most 15 s for the process to exit.
        if (!p.WaitForExit(15000)) { try { p.Kill(); } catch (InvalidOperationException) { } }
        if (p.ExitCode != 0) throw new InvalidOperationException("Windows rechazó el cambio de DNS: " + salida.Trim());
    }
}
