/*
 * These tests run pure rules on fixed inputs, with no Windows state involved. Scores are points
 * earned over points possible. Formatting turns sizes, durations and sensor readings into text.
 * Decoding, update and DNS checks must reject input that does not fit. The disk verdict is chosen
 * from the readings alone.
 */
using System.Net;
using System.Text;
using KitRendimiento.Servicios;
using Xunit;

namespace KitRendimiento.Tests;

/// <summary>Reglas que no dependen de Windows: puntaje, formatos, lecturas y mensajes.</summary>
public class ReglasTests
{
    [Fact]
    public void ElTotalEsElPorcentajeDeLasPartesQueCuentan()
    {
        List<ParteDePuntaje> partes = [new("A", 20, 25, ""), new("B", 10, 15, ""), new("Inicio de Windows", 0, 0, "sin admin")];
        // The total is (20+10)/(25+15) = 75 %; the startup part, worth 0 of 0, adds nothing.
        Assert.Equal(75, Puntaje.Total(partes));
        // With only zero-weight parts the total is 0 rather than a division by zero.
        Assert.Equal(0, Puntaje.Total([new("Inicio de Windows", 0, 0, "")]));
        var medicion = new Medicion(DateTime.Now, "Ahora", 90, partes, null);
        Assert.Equal("Excelente", medicion.Nivel);
        // Changing Total alone moves the level from Excelente at 90 to Lento at 30.
        Assert.Equal("Lento", (medicion with { Total = 30 }).Nivel);
    }

    [Fact]
    public void FormatosDeTamanoDuracionYSensores()
    {
        Assert.Equal("0 B", Formato.Bytes(0));
        // The expected text uses the current culture's decimal separator, so the check holds in
        // any locale.
        Assert.Equal((1.5).ToString("0.#") + " GB", Formato.Bytes(1536L * 1024 * 1024));
        Assert.Equal("0 s", Formato.Duracion(0));
        Assert.Equal("1 min 35 s", Formato.Duracion(95));
        // 119.7 s rounds to 120 and shows as 2 min 0 s.
        Assert.Equal("2 min 0 s", Formato.Duracion(119.7));
        // The TimeSpan overload shows the two largest units and drops the minutes.
        Assert.Equal("2 días 3 h", Formato.Duracion(new TimeSpan(2, 3, 10, 0)));
        Assert.Equal("1 h 5 min", Formato.Duracion(TimeSpan.FromMinutes(65)));
        // Zero gives "0 min" here, but "0 s" from the seconds overload.
        Assert.Equal("0 min", Formato.Duracion(TimeSpan.Zero));
        Assert.Equal("—", Formato.Valor("Temperature", null));
        // Temperatures are shown in whole degrees.
        Assert.Equal("60°C", Formato.Valor("Temperature", 60.2f));
        Assert.Equal("0 %", Formato.Valor("Load", 0));
        Assert.Equal("1200 RPM", Formato.Valor("Fan", 1200));
        Assert.True(Formato.Orden("Temperature") < Formato.Orden("Fan"));
        // Known sensor kinds sort before unknown ones.
        Assert.True(Formato.Orden("Fan") < Formato.Orden("Desconocido"));
        Assert.Equal("Temperatura", Formato.Tipo("Temperature"));
        Assert.Equal("Procesador", Formato.Hardware("Cpu"));
        Assert.Equal("Placa madre (sensores)", Formato.Hardware("SuperIO"));
        Assert.Equal("Otros", Formato.Hardware(null));
        // Replace keeps the check independent of the decimal separator.
        Assert.Equal("Antivirus: +12.5 s", new Retraso("Programa", "Antivirus", "av.exe", 12.5).Texto.Replace(',', '.'));
    }

    [Fact]
    public void LosAirPodsSeLeenDelAvisoDeProximidad()
    {
        // Modo 00, 15 bytes: dirección en 5..10, derecho en 12, izquierdo en 13, estuche en 14.
        byte[] datos = [0x07, 13, 0x00, 0x0E, 0x20, 1, 2, 3, 4, 5, 6, 0, 0x50, 0xB2, 0xE5];
        var lectura = BateriaBluetooth.DecodificarAirPods(datos, 0, 0x010203040506)!;
        // Passing the known address marks the reading as identified.
        Assert.Equal((50, 80, (int?)null, true, false), (lectura.Izquierdo, lectura.Derecho, lectura.Estuche, lectura.Identificada, lectura.Aproximada));
        datos[4] = 0x21;
        // Changing a single byte makes the decoder return null instead of a wrong reading, and so
        // does a payload that is too short.
        Assert.Null(BateriaBluetooth.DecodificarAirPods(datos, 0, null));
        Assert.Null(BateriaBluetooth.DecodificarAirPods([0x07, 3, 0, 0x0E], 0, null));
    }

    [Fact]
    public void LaVersionPublicadaSoloValeDesdeSuCanal()
    {
        var canal = new Uri("https://canal.prueba/version.json");
        byte[] Json(string version, string url) => Encoding.UTF8.GetBytes($$"""{"version":"{{version}}","url":"{{url}}"}""");
        var nueva = Actualizaciones.Interpretar(Json("1.2.3", "https://canal.prueba/bajar"), canal, new Version(1, 2, 2, 0));
        Assert.Equal(new Version(1, 2, 3), nueva!.Version);
        // An update is returned only when it is newer than the running version; an equal version
        // gives null.
        Assert.Null(Actualizaciones.Interpretar(Json("1.2.3", "https://canal.prueba/bajar"), canal, new Version(1, 2, 3, 0)));
        // A link on another host, a two-part version or plain http each throw
        // InvalidDataException.
        Assert.Throws<InvalidDataException>(() => Actualizaciones.Interpretar(Json("1.2.3", "https://otro.prueba/bajar"), canal, new Version(1, 0)));
        Assert.Throws<InvalidDataException>(() => Actualizaciones.Interpretar(Json("1.2", "https://canal.prueba/bajar"), canal, new Version(1, 0)));
        Assert.Throws<InvalidDataException>(() => Actualizaciones.Interpretar(Json("1.2.3", "http://canal.prueba/bajar"), canal, new Version(1, 0)));
    }

    [Fact]
    public void ElDiagnosticoNoSacaDatosPersonales()
    {
        var casa = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var texto = Registro.Limpiar($"{casa}/archivo en {Environment.MachineName}");
        Assert.DoesNotContain(casa, texto);
        // The profile path becomes the %USERPROFILE% placeholder, and null becomes an empty
        // string.
        Assert.StartsWith("%USERPROFILE%", texto);
        Assert.Equal("", Registro.Limpiar(null));
    }

    [Fact]
    public void ElDnsSeReconocePorSuDireccion()
    {
        Assert.Equal("cloudflare", DnsRapido.ProveedorDe(IPAddress.Parse("2606:4700:4700::1111"))?.Id);
        // Providers are matched by server address; an address that no provider uses gives null.
        Assert.Null(DnsRapido.ProveedorDe(IPAddress.Parse("192.0.2.1")));
        // El router que da el DNS por IPv4 y por su dirección IPv6 local no lo bloquea; otro DNS privado, sí.
        var casa = new DnsRapido.Adaptador(new Cable(), "id", "Ethernet", 1, "192.168.1.1", false,
            [IPAddress.Parse("192.168.1.1"), IPAddress.Parse("fd00::1")]);
        // DNS served by the gateway and by a unique-local IPv6 address counts as the router and
        // causes no block; a different private server does.
        Assert.Null(DnsRapido.Bloqueo(casa));
        Assert.NotNull(DnsRapido.Bloqueo(casa with { Servidores = [IPAddress.Parse("192.168.1.5")] }));
    }

    /// <summary>
    /// Only the interface type is overridden, so the adapter reports a wired link.
    /// </summary>
    class Cable : System.Net.NetworkInformation.NetworkInterface
    {
        public override System.Net.NetworkInformation.NetworkInterfaceType NetworkInterfaceType =>
            System.Net.NetworkInformation.NetworkInterfaceType.Ethernet;
    }

    [Fact]
    public void ElVeredictoDelDiscoSaleDeSusLecturas()
    {
        PruebaDisco.Medicion M(double mbs) => new(mbs, 0);
        var hdd = new PruebaDisco.Resultado(M(150), M(140), M(1), M(1), M(2), M(2));
        Assert.Equal("Rinde como un disco mecánico (HDD). Es lento con archivos pequeños: por eso Windows y los programas tardan en abrir. Un SSD lo cambia por completo.", PruebaDisco.Veredicto(hdd));
        // Raising SecLec and R4Lec alone moves the verdict from HDD to fast NVMe.
        Assert.StartsWith("Rinde como un SSD NVMe rápido. Con archivos pequeños anda bien.", PruebaDisco.Veredicto(hdd with { SecLec = M(3000), R4Lec = M(40) }));
    }
}
