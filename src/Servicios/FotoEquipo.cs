using System.IO;
using System.Windows.Media.Imaging;

namespace KitRendimiento.Servicios;

/// <summary>
/// La foto que el usuario eligió para su modelo de equipo, guardada en la carpeta del programa con
/// el nombre del modelo. Sin foto propia sirve de referencia la de otro modelo de la misma familia
/// (el mismo nombre sin su última palabra, p. ej. «Lenovo Legion 5» para «Lenovo Legion 5 15ACH6H»).
/// </summary>
public static class FotoEquipo
{
    static string Carpeta => Path.Combine(Config.Carpeta, "fotos");
    static readonly string[] Extensiones = [".png", ".jpg", ".jpeg"];

    public static (BitmapSource? Foto, bool DeReferencia) Cargar(string modelo)
    {
        if (!Directory.Exists(Carpeta)) return (null, false);
        var nombre = Nombre(modelo);
        var fotos = Directory.EnumerateFiles(Carpeta)
            .Where(f => Extensiones.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase)).ToList();
        if (fotos.FirstOrDefault(f => EsDe(f, nombre)) is { } propia) return (Leer(propia), false);

        // A family needs a maker and a series: a model of two words or fewer has none.
        var palabras = nombre.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (palabras.Length < 3) return (null, false);
        var familia = string.Join(' ', palabras[..^1]) + " ";
        var pariente = fotos.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f).StartsWith(familia, StringComparison.OrdinalIgnoreCase));
        return pariente is null ? (null, false) : (Leer(pariente), true);
    }

    public static BitmapSource Guardar(string modelo, string rutaImagen)
    {
        // Read first: a file that is not an image fails here and the previous photo stays.
        var imagen = Leer(rutaImagen);
        Directory.CreateDirectory(Carpeta);
        var nombre = Nombre(modelo);
        var destino = Path.Combine(Carpeta, nombre + Path.GetExtension(rutaImagen).ToLowerInvariant());
        var temporal = destino + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.Copy(rutaImagen, temporal);
            File.Move(temporal, destino, overwrite: true);
            // A photo of this model with another extension could otherwise be found first.
            foreach (var anterior in Directory.EnumerateFiles(Carpeta).Where(f => EsDe(f, nombre) && !f.Equals(destino, StringComparison.OrdinalIgnoreCase)).ToList())
                File.Delete(anterior);
        }
        finally { File.Delete(temporal); }
        return imagen;
    }

    /// <summary>El modelo como nombre de archivo: los caracteres que Windows no admite pasan a «_».</summary>
    static string Nombre(string modelo)
        => string.Concat(modelo.Trim().Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));

    static bool EsDe(string archivo, string nombre)
        => Extensiones.Contains(Path.GetExtension(archivo), StringComparer.OrdinalIgnoreCase)
        && Path.GetFileNameWithoutExtension(archivo).Equals(nombre, StringComparison.OrdinalIgnoreCase);

    static BitmapSource Leer(string ruta)
    {
        var imagen = new BitmapImage();
        imagen.BeginInit();
        // OnLoad reads the whole file and releases it; IgnoreImageCache makes a replaced photo with
        // the same name load again instead of coming from the cache.
        imagen.CacheOption = BitmapCacheOption.OnLoad;
        imagen.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        imagen.UriSource = new Uri(Path.GetFullPath(ruta));
        imagen.EndInit();
        // Loaded off the interface thread, so it is frozen to be usable by the window.
        imagen.Freeze();
        return imagen;
    }
}
