/*
 * These tests cover the tweak catalog and the batch apply-and-undo path. Optimizacion decides, for
 * a profile and a machine context, whether an Ajuste is recommended and why, and Consejos gives
 * advice. HistorialAjustes.Aplicar writes each tweak's backup to respaldo.json before running it.
 * Undo goes through the catalog or straight through Optimizacion.Deshacer. xUnit builds a new
 * instance for each test: the constructor snapshots respaldo.json and historial-ajustes.json, and
 * Dispose puts them back.
 */
using KitRendimiento.Servicios;
using Xunit;

namespace KitRendimiento.Tests;

[Collection("Carpeta")]
public class OptimizacionTests : IDisposable
{
    static readonly string[] Archivos = ["respaldo.json", "historial-ajustes.json"];
    /// <summary>
    /// This runs before each test body; a file that is absent now is recorded as null, so Dispose
    /// deletes what the test created.
    /// </summary>
    readonly Dictionary<string, string?> _previos = Archivos.ToDictionary(a => a, a =>
        File.Exists(Path.Combine(Config.Carpeta, a)) ? File.ReadAllText(Path.Combine(Config.Carpeta, a)) : null);

    public void Dispose()
    {
        foreach (var (archivo, texto) in _previos)
            if (texto is null) File.Delete(Path.Combine(Config.Carpeta, archivo));
            else File.WriteAllText(Path.Combine(Config.Carpeta, archivo), texto);
    }

    /// <summary>
    /// Single fails the test if the id is missing or appears twice.
    /// </summary>
    static Ajuste Ajuste(string id) => Optimizacion.Catalogo().Single(a => a.Id == id);

    [Fact]
    public void RecomiendaPorPerfilSalvoQueNoConvengaYFueraDelPerfilSiElEquipoLoPide()
    {
        var hags = Ajuste("hags");
        // hags belongs to gamer, so with the neutral context it is recommended and no reason is
        // given.
        Assert.True(Optimizacion.EsRecomendado(hags, "gamer", Contexto.Neutro));
        Assert.Null(Optimizacion.Motivo(hags, "gamer", Contexto.Neutro));
        var integrada = Contexto.Neutro with { GpuDedicada = false };
        // Without a dedicated GPU, the same profile stops recommending it and Motivo says why.
        Assert.False(Optimizacion.EsRecomendado(hags, "gamer", integrada));
        Assert.Equal("Con gráficos integrados el cambio no se nota.", Optimizacion.Motivo(hags, "gamer", integrada));

        var ducking = Ajuste("ducking");
        // ducking is outside oficina and outside no profile, so it is not recommended.
        Assert.False(Optimizacion.EsRecomendado(ducking, "oficina", Contexto.Neutro));
        Assert.False(Optimizacion.EsRecomendado(ducking, null, Contexto.Neutro));
        var conObs = Contexto.Neutro with { ObsActivo = true };
        // ObsActivo makes it recommended anyway, with a reason that starts by naming OBS.
        Assert.True(Optimizacion.EsRecomendado(ducking, "oficina", conObs));
        Assert.StartsWith("OBS está abierto", Optimizacion.Motivo(ducking, "oficina", conObs));
        // Dentro del perfil no hace falta explicar por qué se recomienda.
        Assert.Null(Optimizacion.Motivo(ducking, "stream", conObs));
    }

    [Fact]
    public void ConsejosSegunPerfilYEquipo()
    {
        // WiFi without cable and 4 Mbps upload give exactly two tips for stream and none for
        // oficina.
        var porWifi = Contexto.Neutro with { Wifi = true, Cable = false, SubidaMbps = 4 };
        var consejos = Optimizacion.Consejos("stream", porWifi);
        Assert.Equal(2, consejos.Count);
        Assert.Contains(consejos, c => c.StartsWith("Estás conectado por WiFi"));
        Assert.Contains(consejos, c => c.StartsWith("Tu subida es de 4 Mbps"));
        Assert.Empty(Optimizacion.Consejos("oficina", porWifi));
    }

    [Fact]
    public void ElCatalogoTieneCadaIdQueNombraElCodigoUnaVez()
    {
        var catalogo = Optimizacion.Catalogo();
        string[] juego = ["modojuego", "gamedvr", "energia", "hags", "ventana", "prioridadjuegos",
            "ducking", "usb", "wifiahorro", "p2p", "efectos", "retrasar-servicios"];
        string[] debloat = ["publicidad", "inicio-recomendaciones", "consejos", "bloqueo-anuncios", "sugerencias",
            "busquedaweb", "widgets", "recall", "segundoplano", "edge-fondo", "telemetria"];
        // Each id the code names must occur exactly once.
        foreach (var id in juego.Concat(debloat).Append("dnsrapido"))
            Assert.Single(catalogo, a => a.Id == id);
        // Preparar para jugar toma sus filas de Optimización; Debloat, de su grupo.
        Assert.All(juego, id => Assert.Equal("optimizacion", Ajuste(id).Grupo));
        Assert.All(debloat, id => Assert.Equal("debloat", Ajuste(id).Grupo));
        Assert.Equal("Retrasar servicios de programas", Ajuste("retrasar-servicios").Nombre);
        // redahorro must no longer be in the catalog.
        Assert.DoesNotContain(catalogo, a => a.Id == "redahorro");

        var perfiles = Optimizacion.Perfiles.Select(p => p.Id).ToArray();
        Assert.Equal(new[] { "gamer", "teletrabajo", "creador", "oficina", "stream", "basico" }, perfiles);
        // Every profile an Ajuste lists must be one of the six declared, so a misspelled profile
        // id fails here.
        Assert.All(catalogo.SelectMany(a => a.Perfiles), p => Assert.Contains(p, perfiles));
    }

    /// <summary>Un ajuste hecho solo de sus delegados: no toca el Registro.</summary>
    static Ajuste DePrueba(Action<string> aplicar, bool yaAplicado = false, Action<string>? deshacer = null) => new()
    {
        Id = "prueba-" + Guid.NewGuid().ToString("N"), Nombre = "Prueba", Descripcion = "", Perfiles = [],
        EstadoPropio = () => yaAplicado,
        RespaldarPropio = () => "antes",
        AplicarPropio = aplicar,
        DeshacerPropio = deshacer,
    };

    [Fact]
    public void AplicarGuardaElRespaldoDelLoteAntesDeCambiar()
    {
        string? respaldoAlAplicar = null;
        Ajuste? aplica = null;
        // The lambda reads respaldo.json at the moment it runs, during Aplicar and after the
        // assignment. Seeing "antes" there proves the backup was written before the change.
        aplica = DePrueba(texto => respaldoAlAplicar = Respaldo.Cargar()[aplica!.Id].Single().Texto);
        // Because this tweak reports itself as already applied, Aplicar must skip it without
        // calling the delegate.
        var yaEstaba = DePrueba(_ => throw new InvalidOperationException("no debe aplicarse"), yaAplicado: true);
        // AjusteInnecesarioException is recorded as Falló together with its message.
        var innecesario = DePrueba(_ => throw new AjusteInnecesarioException("No hace falta."));

        var lote = HistorialAjustes.Aplicar("Prueba", [aplica, yaEstaba, innecesario]);

        Assert.Equal(new[] { "Aplicado", "Omitido", "Falló" }, lote.Cambios.Select(c => c.Estado));
        Assert.Equal("No hace falta.", lote.Cambios[2].Error);
        Assert.Equal("antes", respaldoAlAplicar);
        var respaldo = Respaldo.Cargar();
        // Only the applied tweak keeps a backup, tagged with this batch id; skipped and failed
        // ones leave none.
        Assert.Equal(lote.Id, respaldo[aplica.Id].Single().Lote);
        Assert.False(respaldo.ContainsKey(yaEstaba.Id));
        Assert.False(respaldo.ContainsKey(innecesario.Id));
    }

    [Fact]
    public void DeshacerDevuelveElRespaldoYLoRetira()
    {
        string? devuelto = null;
        // DePrueba gives each tweak a fresh id, so it is never in Optimizacion.Catalogo.
        var ajuste = DePrueba(_ => { }, deshacer: texto => devuelto = texto);
        var lote = HistorialAjustes.Aplicar("Prueba", [ajuste]);

        // El historial deshace por el catálogo: un ajuste que no está en él queda pendiente.
        var cambio = HistorialAjustes.Deshacer(lote.Id).Cambios.Single();
        Assert.Equal("Restauración pendiente", cambio.Estado);
        Assert.Null(devuelto);
        // The backup outlives the pending restore.
        Assert.True(Optimizacion.TieneRespaldo(ajuste));

        // Deshacer works from the Ajuste itself: it hands the stored text to the undo delegate and
        // removes the backup, after which the history shows it as withdrawn.
        Optimizacion.Deshacer(ajuste);
        Assert.Equal("antes", devuelto);
        Assert.False(Optimizacion.TieneRespaldo(ajuste));
        Assert.Equal("Respaldo ya retirado", HistorialAjustes.Leer().Single(l => l.Id == lote.Id).Cambios.Single().Estado);
        // With no backup left, a second undo throws.
        Assert.Throws<InvalidOperationException>(() => Optimizacion.Deshacer(ajuste));
    }
}
