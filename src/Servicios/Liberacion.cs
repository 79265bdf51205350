using System.Windows.Threading;

namespace KitRendimiento.Servicios;

/// <summary>Aplicación abierta y la RAM residente que ocupa, no su memoria comprometida.</summary>
public record AplicacionAbierta(int Id, DateTime Abierta, string Nombre, long Bytes)
{
    /// <summary>Texto que ve el usuario con el nombre y la RAM residente.</summary>
    public string Etiqueta => $"{Nombre} · {Bytes / 1024.0 / 1024:0} MB de RAM residente";
}

/// <summary>Cuánta RAM se liberó y en qué estado queda el equipo.</summary>
public record Liberacion(long DisponibleAntes, long DisponibleDespues, long Total, int Procesos, bool EnEsperaVaciada)
{
    /// <summary>RAM realmente recuperada (nunca negativa si se consumió memoria durante el proceso).</summary>
    public long Liberados => Math.Max(0, DisponibleDespues - DisponibleAntes);

    /// <summary>Porcentaje de RAM en uso después.</summary>
    public double UsoDespues => Total == 0 ? 0 : 100.0 * (Total - DisponibleDespues) / Total;
}
