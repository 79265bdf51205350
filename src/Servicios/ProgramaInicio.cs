namespace KitRendimiento.Servicios;

// Entrada del inicio automático
public record ProgramaInicio(string Nombre, string Origen, bool Activo, bool ParaTodos,
    string Categoria, string Titulo = "", string Descripcion = "", string Archivo = "")
{
    /// <summary>
    /// This entry is never changeable, whatever the origin or privileges.
    /// </summary>
    public bool Protegido => Nombre.Equals("SecurityHealth", StringComparison.OrdinalIgnoreCase);
    // Lo impuesto por directiva solo se muestra, no se cambia.
    public bool PorDirectiva { get; init; }
    /// <summary>
    /// Entries for all users need administrator rights; per-user entries do not.
    /// </summary>
    public bool PuedeCambiar => !Protegido && !PorDirectiva && (!ParaTodos || App.EsAdmin);
    public string Restriccion => Protegido ? "Seguridad de Windows" : PorDirectiva ? "Lo controla tu organización" : ParaTodos && !App.EsAdmin ? "Necesita administrador" : "";
}
