/*
 * Defines the shape of a tweak: which registry entries it writes, which services it touches, which
 * profiles it belongs to, and optional delegates that take the place of the default status,
 * backup, apply and undo steps. NecesitaAdmin decides from that data whether elevation is
 * required. ValorGuardado stores one registry value together with whether it existed.
 */
using System.Runtime.CompilerServices;

namespace KitRendimiento.Servicios;

public record EntradaReg(Colmena Colmena, string Ruta, string Nombre, int Valor);

public record Perfil(string Id, string Nombre, string Descripcion);

public class Ajuste
{
    public required string Id { get; init; }
    public required string Nombre { get; init; }
    public required string Descripcion { get; init; }
    public string Grupo { get; init; } = "optimizacion";
    public required string[] Perfiles { get; init; }
    public List<EntradaReg> Entradas { get; init; } = [];
    public string[] Servicios { get; init; } = [];
    public string? Nota { get; init; }
    public string? Reinicio { get; init; }

    public Func<bool>?          EstadoPropio     { get; init; }
    public Func<string>?        RespaldarPropio  { get; init; }
    public Action<string>?      AplicarPropio    { get; init; }
    public Action<string>?      DeshacerPropio   { get; init; }
    public Func<Contexto, string?>? NoConviene   { get; init; }
    public Func<Contexto, string?>? TambienSi    { get; init; }
    public bool AdminPropio { get; init; }       // que no esté en el Registro ni en los servicios

    /// <summary>
    /// True when any entry is in HKLM or sits under a Software\Policies path (case-insensitive),
    /// when any service is listed, or when AdminPropio is set. For example, an HKCU entry at
    /// Software\Policies\X still needs admin.
    /// </summary>
    public bool NecesitaAdmin =>
        Entradas.Any(e => e.Colmena == Colmena.HKLM
            || e.Ruta.StartsWith(@"Software\Policies", StringComparison.OrdinalIgnoreCase))
        || Servicios.Length > 0
        || AdminPropio;
}

public class AjusteInnecesarioException : Exception
{
    public AjusteInnecesarioException(string mensaje) : base(mensaje) { }
}

public record ValorGuardado(
    Colmena Colmena, string Ruta, string Nombre,
    bool Existia, int Numero, string? Texto = null,
    Guid? Lote = null);
