using System;

namespace KitRendimiento.Servicios
{
    /// <summary>
    /// Un programa instalado con la fecha de su última apertura registrada. UltimoRegistro es
    /// nullable y la etiqueta lo distingue: "sin datos" nunca se lee como "no lo abro hace 0 días".
    /// </summary>
    public record UsoPrograma(AplicacionInstalada Aplicacion, DateTime? UltimoRegistro)
    {
        public string Evidencia => UltimoRegistro is { } cuando
            ? $"Última apertura registrada: {cuando.ToLocalTime():dd-MM-yyyy}"
            : "Sin datos suficientes sobre su uso";

        /// <summary>
        /// Only entries with ProductoMsi get the direct action; the rest are sent for manual
        /// review.
        /// </summary>
        public string Accion => Aplicacion.ProductoMsi is null ? "Revisar desinstalación" : "Desinstalar…";
    }
}
