/*
 * These tests cover the rolling ping statistics of DestinoPing and the slow-disk thresholds of
 * VistaDisco. They also check that removing a ping destination saves config.json and is rolled
 * back when the save fails. That last test edits Config.Actual and config.json, so it joins the
 * Carpeta collection and restores both at the end.
 */
using System.Text.Json;
using KitRendimiento.Servicios;
using Xunit;

namespace KitRendimiento.Tests;

public class RedDiscoTests
{
    [Fact]
    public void DestinoPing_calcula_perdida_promedio_y_ultimo_sobre_el_ultimo_minuto()
    {
        var d = new DestinoPing("Cloudflare", "1.1.1.1", true);
        // A null sample counts as a lost reply: with only that, loss is 100 % and there is no
        // average.
        d.Agregar(null);
        Assert.Null(d.Promedio);
        Assert.Equal(100, d.Perdida);
        d.Agregar(10); d.Agregar(20); d.Agregar(null);
        // The samples null, 10, 20, null make four samples, two of them lost (50 %), and the
        // replies average 15 ms.
        Assert.Equal(4, d.CantidadMuestras);
        Assert.Equal(50, d.Perdida);
        Assert.Equal(15, d.Promedio);
        // Sin respuesta, Ultimo no es un número: la revisión de DNS no corre.
        Assert.False(int.TryParse(d.Ultimo, out _));
        d.Agregar(12);
        Assert.Equal("12", d.Ultimo);
        // Adding 12 makes five samples with two lost, giving 40 %, and (10+20+12)/3 = 14 ms.
        Assert.Equal("12 ms · promedio 14 ms · 40 % perdidos", d.Resumen);

        // Pasado el minuto, las muestras viejas (y sus pérdidas) salen de la cuenta.
        for (var i = 0; i < DestinoPing.MaximoMuestras; i++) d.Agregar(30);
        // After MaximoMuestras samples of 30 ms, the window holds only those, so the earlier
        // losses drop out.
        Assert.Equal(DestinoPing.MaximoMuestras, d.CantidadMuestras);
        Assert.Equal(0, d.Perdida);
        Assert.Equal(30, d.Promedio);
    }

    [Theory]
    [InlineData(150, 30, true)]   // secuencial bajo 200 MB/s
    [InlineData(500, 4, true)]    // 4 KB bajo 5 MB/s
    [InlineData(200, 5, false)]   // justo en los umbrales: no es lento
    public void VistaDisco_avisa_de_medicion_lenta_con_los_umbrales_del_veredicto(double secuencial, double aleatorio, bool lenta)
    {
        var m = new PruebaDisco.Medicion(1000, 1000);
        // Only SecLec and R4Lec vary; the other slots are 1000 MB/s and never trigger the warning.
        var r = new PruebaDisco.Resultado(new(secuencial, 10), m, new(aleatorio, 1000), m, m, m);
        var aviso = VistaDisco.Lentitud("D:", r);
        // Readings of exactly 200 and 5 are not slow, so the thresholds compare strictly.
        Assert.Equal(lenta, aviso != null);
        if (lenta) Assert.Contains("D:", aviso);
    }
}

[Collection("Carpeta")]
public class QuitarDestinoTests
{
    [Fact]
    public void QuitarDestino_guarda_sin_el_destino_y_lo_devuelve_si_no_se_puede_guardar()
    {
        var ruta = Path.Combine(Config.Carpeta, "config.json");
        var antes = File.Exists(ruta) ? File.ReadAllText(ruta) : null;
        var destinos = Config.Actual.Destinos;
        try
        {
            Config.Actual.Destinos = [new("Prueba A", "a.example"), new("Prueba B", "b.example")];
            var red = new VistaRed();

            red.QuitarDestino(red.Destinos[0]);
            // The removal must update the view's list and also write config.json without that
            // destination.
            Assert.Equal(["b.example"], red.Destinos.Select(d => d.Host));
            var guardada = JsonSerializer.Deserialize<Config>(File.ReadAllText(ruta))!;
            Assert.Equal([new DestinoGuardado("Prueba B", "b.example")], guardada.Destinos);

            // Una carpeta en el lugar de config.json hace fallar el guardado.
            File.Delete(ruta);
            Directory.CreateDirectory(ruta);
            // The save's exception propagates, and both the view and Config.Actual still hold
            // b.example, so the removal was undone.
            Assert.ThrowsAny<Exception>(() => red.QuitarDestino(red.Destinos[0]));
            Assert.Equal(["b.example"], red.Destinos.Select(d => d.Host));
            Assert.Equal([new DestinoGuardado("Prueba B", "b.example")], Config.Actual.Destinos);
        }
        finally
        {
            // The original list is restored, and the directory planted at the file's path is
            // removed before the file is written back.
            Config.Actual.Destinos = destinos;
            if (Directory.Exists(ruta)) Directory.Delete(ruta, true);
            if (antes != null) File.WriteAllText(ruta, antes); else File.Delete(ruta);
        }
    }
}
