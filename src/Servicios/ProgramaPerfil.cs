/*
 * Holds one program's detection and process usage data, plus a derived status label.
 */
namespace KitRendimiento.Servicios;

public record ProgramaPerfil(string Nombre, bool Instalado, int Procesos, long Memoria, string Consejo, string Destino)
{
    /// <summary>
    /// A positive process count takes precedence over the installed flag; with zero processes and
    /// Instalado true, the label is "Detectado".
    /// </summary>
    public string Estado => Procesos > 0 ? "En uso · " + Formato.Bytes(Memoria) + " de RAM aprox." : Instalado ? "Detectado" : "Sin detectar";
}
