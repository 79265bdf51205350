/*
 * Brand software entry. Insignia upper-cases the brand's first word before a space or slash.
 */
namespace KitRendimiento.Servicios;

public record SoftwareMarca(
    string Marca,
    string Programa,
    string Winget,
    string Pagina,
    string Color = "#5B6475",
    string Funciones = "")
{
    public string Insignia => Marca.Split(' ', '/')[0].ToUpperInvariant();
}
