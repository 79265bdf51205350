/*
 * Plain records carry DNS data: providers with IPv4 and IPv6 addresses, per-server timing results,
 * the chosen provider for an adapter, and saved prior settings.
 */
using System;
using System.Collections.Generic;

namespace KitRendimiento.Servicios;

public record ProveedorDns(string Id, string Nombre, string[] V4, string[] V6);

public record MedicionDns(string Nombre, string Servidor, double? Mediana, int Fallas,
    int Total, bool Actual, string Proveedor, double? EnCache = null, double? SinCache = null)
{
    /// <summary>
    /// A measurement counts as reliable only with a median and failures at most one in twenty: 1 of
    /// 20 passes (20 &lt;= 20), 2 of 20 fails.
    /// </summary>
    public bool Confiable => Mediana != null && Fallas * 20 <= Total;

    /// <summary>
    /// The cached and uncached split shows only when both values are present.
    /// </summary>
    public string Texto => Mediana == null
        ? "No responde" + (Actual ? " · el que usas" : "")
        : $"{Mediana:0} ms"
          + (EnCache != null && SinCache != null
              ? $" (conocidos {EnCache:0} · nuevos {SinCache:0})"
              : "")
          + (Fallas > 0 ? $" · {Fallas} de {Total} sin respuesta" : "")
          + (Actual ? " · el que usas" : "");
}

public record ResultadoDns(string AdaptadorId, string Firma,
    List<MedicionDns> Mediciones, ProveedorDns Elegido, double? ActualMs,
    string Motivo, DateTime Fecha);

public record RespaldoDns(string AdaptadorId, string Nombre, string[] V4, string[] V6, bool TocoV6);

public record RevisionDns(string AdaptadorId, string Firma, string Elegido, DateTime Fecha);
