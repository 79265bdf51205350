using System.Text;
using KitRendimiento.Servicios;
using Xunit;

namespace KitRendimiento.Tests;

public class JuegoTests
{
    [Theory]
    // Integrada con 4 GB: nivel básico, render al 75 % y 60 FPS aunque la pantalla dé 144 Hz.
    [InlineData(4, 4, false, null, null, "Básico", 0, 0, 75, 60)]
    // Dedicada, 16 GB y 12 hilos, juego competitivo: un punto menos de calidad y los Hz de la pantalla.
    [InlineData(16, 12, true, "cs2", null, "Muy alto", 2, 3, 100, 144)]
    // El mismo equipo con el perfil de stream: se queda en 60 FPS.
    [InlineData(16, 12, true, "gta5", "stream", "Muy alto", 2, 3, 100, 60)]
    public void PlanSegunElEquipo(double ram, int hilos, bool dedicada, string? juego, string? perfil,
        string nivel, int calidad, int texturas, int resolucion, int fps)
    {
        EquipoJuego equipo = new()
        {
            RamGb = ram, Hilos = hilos, Modulos = 2,
            Integrada = "Intel(R) UHD Graphics 630",
            Dedicada = dedicada ? "NVIDIA GeForce RTX 3060" : null,
            Pantalla = new ModoPantalla(@"\\.\DISPLAY1", 144, 144)
        };
        Juego? elegido = juego is null ? null : Juegos.Catalogo.Single(j => j.Id == juego);

        Assert.Equal(nivel, equipo.NombreNivel);
        Assert.Equal(new PlanGrafico(calidad, texturas, resolucion, fps), equipo.PlanPara(elegido, perfil));
    }

    [Fact]
    public void FluidezDeUnaListaDeTiempos()
    {
        // 99 fotogramas de 10 ms y uno de 50 ms: media de 10,4 ms, el 1 % más lento es el de 50 ms
        // y es el único que pasa del doble de la mediana.
        double[] tiempos = [.. Enumerable.Repeat(10.0, 99), 50];

        (double fps, double bajo, double tirones) = PruebaJuego.Estadistica(tiempos);

        Assert.Equal(1000 / 10.4, fps, 6);
        Assert.Equal(20, bajo, 6);
        Assert.Equal(1, tirones, 6);
    }

    [Fact]
    public void EjecutableDelJuegoEnSuCarpeta()
    {
        string carpeta = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // Arranque de Unreal y desinstalador en la raíz; el ejecutable real en Binaries.
            File.WriteAllBytes(Path.Combine(carpeta, "Juego.exe"), new byte[10]);
            File.WriteAllBytes(Path.Combine(carpeta, "unins000.exe"), new byte[100]);
            string binarios = Directory.CreateDirectory(Path.Combine(carpeta, "Juego", "Binaries", "Win64")).FullName;
            string real = Path.Combine(binarios, "Juego-Win64-Shipping.exe");
            string servidor = Path.Combine(binarios, "Servidor.exe");
            File.WriteAllBytes(real, new byte[10]);
            File.WriteAllBytes(servidor, new byte[10]);

            Assert.Equal(real, PreferenciaGpu.Ejecutable(new Juego("Steam:1", "Juego", [], "Steam", carpeta)));
            // Con nombres de proceso, el que lleva uno de ellos.
            Assert.Equal(servidor, PreferenciaGpu.Ejecutable(new Juego("Steam:1", "Juego", ["servidor"], "Steam", carpeta)));
        }
        finally { Directory.Delete(carpeta, true); }
    }

    [Fact]
    public void LaSesionDeJuegoNuncaFrenaNiCierraAlPrograma()
        // El ejecutable toma el nombre del ensamblado del programa.
        => Assert.True(SesionJuego.EsIntocable(typeof(Config).Assembly.GetName().Name!));

    [Theory]
    [InlineData("oficina", true)]
    [InlineData("gamer", false)]
    [InlineData(null, false)]
    public void PerfilesConModoAutomatico(string? perfil, bool tiene) => Assert.Equal(tiene, FocoPerfil.TienePerfil(perfil));
}

[Collection("Carpeta")]
public class JuegoArchivosTests
{
    [Fact]
    public void AplicarYRestaurarDejanLosArchivosComoEstaban()
    {
        string carpeta = Directory.CreateTempSubdirectory().FullName;
        try
        {
            string proyecto = "Prueba" + Guid.NewGuid().ToString("N");
            Directory.CreateDirectory(Path.Combine(carpeta, proyecto, "Binaries", "Win64"));
            string ini = Path.Combine(Directory.CreateDirectory(Path.Combine(carpeta, proyecto, "Saved", "Config", "Windows")).FullName,
                "GameUserSettings.ini");
            byte[] original = [.. Encoding.UTF8.GetPreamble(), .. Encoding.UTF8.GetBytes(
                "[ScalabilityGroups]\r\nsg.ResolutionQuality=100.000000\r\nsg.ShadowQuality=3\r\nsg.TextureQuality=3\r\n\r\n" +
                "[/Script/Engine.GameUserSettings]\r\nbUseVSync=True\r\nFrameRateLimit=0.000000\r\nResolutionSizeX=1920\r\n")];
            File.WriteAllBytes(ini, original);
            Juego juego = new("Steam:prueba", "Prueba", [], "Steam", carpeta);

            Assert.Single(OptimizarJuego.Aplicar(juego, new PlanGrafico(1, 2, 85, 60), null));
            Assert.Equal(
                "[ScalabilityGroups]\r\nsg.ResolutionQuality=85.000000\r\nsg.ShadowQuality=1\r\nsg.TextureQuality=2\r\n\r\n" +
                "[/Script/Engine.GameUserSettings]\r\nbUseVSync=False\r\nFrameRateLimit=60.000000\r\nResolutionSizeX=1920\r\n",
                File.ReadAllText(ini));
            // Un segundo plan no reemplaza el respaldo del original.
            OptimizarJuego.Aplicar(juego, new PlanGrafico(0, 0, 75, 30), null);
            Assert.True(OptimizarJuego.TieneRespaldo(juego));

            OptimizarJuego.Restaurar(juego);

            Assert.Equal(original, File.ReadAllBytes(ini));
            Assert.False(OptimizarJuego.TieneRespaldo(juego));
        }
        finally { Directory.Delete(carpeta, true); }
    }

    [Fact]
    public void UnMotorConOtraHuellaNoCuenta()
    {
        string motor = Path.Combine(Config.Carpeta, "PresentMon-2.6.0-x64.exe");
        File.WriteAllBytes(motor, [1, 2, 3]);
        try { Assert.False(PruebaJuego.TieneMotor); }
        finally { File.Delete(motor); }
    }
}
