/*
 * These tests cover what the program keeps in its data folder. Config.Actual must survive a trip
 * through config.json, and a save trims the measurement list. A damaged or null config must still
 * give factory values. respaldo.json must read back equal and reject broken content, and the
 * adjustment history must work out each change's state from the backups that remain. Every test
 * uses Config.Carpeta and the shared Config.Actual, so all of them sit in the "Carpeta"
 * collection, which xUnit runs one test at a time, and each test restores or deletes whatever it
 * changed.
 */
using System.Text.Json;
using KitRendimiento.Servicios;
using Xunit;

namespace KitRendimiento.Tests;

/// <summary>Lo que el programa guarda en su carpeta de datos: config.json, respaldo.json y el
/// historial de ajustes.</summary>
[Collection("Carpeta")]
public class ConfigTests
{
    /// <summary>
    /// Every path lands under Config.Carpeta, which the first test checks lies inside the system
    /// temp folder.
    /// </summary>
    static string EnCarpeta(string archivo) => Path.Combine(Config.Carpeta, archivo);

    [Fact]
    public void ConfigGuardadaSeLeeIgualYSinArchivoTraeLosValoresDeFabrica()
    {
        // If the folder were not under the temp path, this assertion would stop the test before
        // anything is saved.
        Assert.StartsWith(Path.GetTempPath(), Config.Carpeta);
        // With no config.json yet, Config.Actual carries factory values: background throttling on
        // and two ping destinations.
        var config = Config.Actual;
        Assert.True(config.FrenarFondo);
        Assert.Equal(["8.8.8.8", "1.1.1.1"], config.Destinos.Select(d => d.Host));

        var medicion = new Medicion(new DateTime(2026, 1, 2, 3, 4, 5), "Antes", 72,
            [new ParteDePuntaje("Memoria en uso", 16, 20, "50 % de la RAM ocupada")], 41.5);
        config.Mediciones = [medicion];
        config.Guardar();
        // The file is read straight through JsonSerializer rather than through Config, so the
        // check covers what reached disk, not the object in memory.
        var leida = JsonSerializer.Deserialize<Config>(File.ReadAllText(EnCarpeta("config.json")))!;
        var vuelta = Assert.Single(leida.Mediciones);
        // Record equality compares the Partes collection by reference, so the read copy's Partes
        // is swapped in to compare the other fields, and the parts are compared element by element
        // next.
        Assert.Equal(medicion with { Partes = vuelta.Partes }, vuelta);
        Assert.Equal(medicion.Partes, vuelta.Partes);
        // Nivel follows Total: 72 falls in Bueno, while ReglasTests shows 90 as Excelente and 30
        // as Lento.
        Assert.Equal("Bueno", vuelta.Nivel);
        // The measurements are cleared and saved again so later tests in the collection start from
        // an empty list on disk.
        config.Mediciones = [];
        config.Guardar();
    }

    [Fact]
    public void GuardarConservaLaPrimeraMedicionYLasUltimas()
    {
        var lista = Config.Actual.Mediciones;
        lista.Clear();
        try
        {
            // Thirty-two saves against a cap of 30: the first measurement stays and the oldest of
            // the rest go, so m1 and m2 are dropped and the list reads m0, m3, …, m31.
            for (var i = 0; i < 32; i++)
                Puntaje.Guardar(new Medicion(DateTime.Now, "m" + i, i, [], null));
            Assert.Equal(30, lista.Count);
            Assert.Equal("m0", lista[0].Momento);
            Assert.Equal("m3", lista[1].Momento);
        }
        finally { lista.Clear(); Config.Actual.Guardar(); }
    }

    [Fact]
    public void UnaConfigDanadaNoImpideArrancar()
    {
        // Config.Cargar es privada y se lee una vez: se prueba con el mismo tipo y archivo.
        var cargar = typeof(Config).GetMethod("Cargar", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!;
        var ruta = EnCarpeta("config.json");
        var antes = File.Exists(ruta) ? File.ReadAllText(ruta) : null;
        try
        {
            // Unparseable JSON must not escape Cargar; it returns the factory config instead.
            File.WriteAllText(ruta, "{ no es json");
            var danada = (Config)cargar.Invoke(null, null)!;
            Assert.True(danada.FrenarFondo);
            Assert.Equal(2, danada.Destinos.Count);
            // A literal null deserializes to no object, and Cargar must still hand back an
            // instance.
            File.WriteAllText(ruta, "null");
            Assert.NotNull(cargar.Invoke(null, null));
        }
        finally
        {
            // This puts back the earlier file or deletes the test's own, leaving the folder as it
            // was.
            if (antes is null) File.Delete(ruta); else File.WriteAllText(ruta, antes);
        }
    }

    [Fact]
    public void ElRespaldoVuelveIgualYUnoDanadoSeAvisa()
    {
        var respaldo = new Dictionary<string, List<ValorGuardado>>
        {
            ["prueba"] = [new ValorGuardado(Colmena.HKCU, @"Software\Prueba", "Valor", true, 3, null, Guid.NewGuid())],
        };
        Respaldo.Guardar(respaldo);
        // The hive is stored by name, not by its number.
        Assert.Contains("\"HKCU\"", File.ReadAllText(EnCarpeta("respaldo.json")));
        Assert.Equal(respaldo["prueba"], Respaldo.Cargar()["prueba"]);

        File.WriteAllText(EnCarpeta("respaldo.json"), "{ roto");
        // A damaged or null backup throws InvalidDataException instead of looking like "no
        // backups"; only a missing file gives an empty dictionary.
        Assert.Throws<InvalidDataException>(() => Respaldo.Cargar());
        File.WriteAllText(EnCarpeta("respaldo.json"), "null");
        Assert.Throws<InvalidDataException>(() => Respaldo.Cargar());
        File.Delete(EnCarpeta("respaldo.json"));
        Assert.Empty(Respaldo.Cargar());
    }

    [Fact]
    public void ElHistorialSeReleeSegunLosRespaldosQueQuedan()
    {
        var lote = Guid.NewGuid();
        var cambios = new List<CambioRegistrado>
        {
            new("vigente", "Con su respaldo", null, "Pendiente"),
            new("retirado", "Respaldo de otro lote", "reiniciar", "Aplicado"),
            new("perdido", "Sin respaldo", null, "Pendiente"),
            new("omitido", "Ya estaba", null, "Omitido"),
        };
        // Every stored state is Pendiente, Aplicado or Omitido. vigente's only backup carries this
        // batch. retirado's list also holds one from another batch. perdido has none. omitido was
        // skipped.
        File.WriteAllText(EnCarpeta("historial-ajustes.json"), JsonSerializer.Serialize(
            new List<LoteAjustes> { new(lote, "Prueba", DateTimeOffset.Now, cambios) }));
        ValorGuardado Valor(Guid l) => new(Colmena.HKLM, "Ruta", "Nombre", false, 0, null, l);
        Respaldo.Guardar(new()
        {
            ["vigente"] = [Valor(lote)],
            ["retirado"] = [Valor(lote), Valor(Guid.NewGuid())],
        });
        try
        {
            var leido = Assert.Single(HistorialAjustes.Leer());
            Assert.Equal(lote, leido.Id);
            // Leer recomputes each state from the backups instead of showing the stored Estado.
            Assert.Equal(["Revisar respaldo", "Respaldo ya retirado", "Sin respaldo activo", "Omitido"],
                leido.Cambios.Select(c => c.Estado));
        }
        finally
        {
            File.Delete(EnCarpeta("historial-ajustes.json"));
            File.Delete(EnCarpeta("respaldo.json"));
        }
    }
}
