using KitRendimiento.Servicios;
using Xunit;

namespace KitRendimiento.Tests;

public class EstadoTests
{
    [Fact]
    public void InformeDelDiagnosticoPoneLoGravePrimeroYCuenta()
    {
        var informe = Diagnostico.Informe([
            new Problema("Juegos", "Info", "Falta .NET Framework 3.5.", "net35", "Activar .NET 3.5"),
            new Problema("Video", "Info", "El driver tiene más de un año.", "url:https://www.nvidia.com/es-la/geforce/drivers/", "Abrir"),
            new Problema("Disco", "Atención", "TRIM está desactivado.", "trim", "Activar TRIM"),
            new Problema("Seguridad", "Error", "No hay un antivirus activo.", "seguridad", "Abrir"),
        ]);

        var lineas = informe.Split(Environment.NewLine);
        Assert.Contains("1 problema grave, 1 para revisar y 2 sugerencias.", lineas);
        var error = Array.IndexOf(lineas, "[Error] Seguridad: No hay un antivirus activo.");
        var atencion = Array.IndexOf(lineas, "[Atención] Disco: TRIM está desactivado.");
        var video = Array.IndexOf(lineas, "[Info] Video: El driver tiene más de un año. (https://www.nvidia.com/es-la/geforce/drivers/)");
        Assert.True(error > 0 && atencion > error && video > atencion, informe);
    }

    [Theory]
    [InlineData(5, null, null, 0)]      // Windows puede apagar la tarjeta: priorizarla
    [InlineData(5, 0x18, 3, 2)]         // el programa quitó el ahorro y los cortes siguen: devolverlo
    [InlineData(5, 0x18, 0, null)]      // los cortes fueron antes de que el cambio rija: esperar
    [InlineData(5, 0x10, null, null)]   // el ahorro lo quitó otro: nada que deshacer
    [InlineData(2, null, null, null)]   // pocos cortes: sin aviso
    public void AvisoDelWifiEligeHaciaDondeLlevarLaEnergia(int cortes, int? energia, int? cortesDesdeElCambio, int? destino)
        => Assert.Equal(destino, AudioVuelo.Destino(cortes, energia, cortesDesdeElCambio));

    [Theory]
    [InlineData(4, 100, "Error")]
    [InlineData(9, 100, "Atención")]
    [InlineData(10, 100, null)]
    [InlineData(0, 0, null)]            // unidad sin tamaño: sin lectura, sin aviso
    public void AvisoDeEspacioSegunLoQueQuedaLibre(long libre, long total, string? nivel)
        => Assert.Equal(nivel, Estado.NivelEspacio(libre, total));
}
