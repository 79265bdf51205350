using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace KitRendimiento;

/// <summary>
/// Muestra el icono de un archivo (el .exe de un juego o de un navegador) a partir de su ruta: el
/// mismo que Windows le asocia en el Explorador. Sin ruta, o si el archivo ya no está, no hay icono.
/// </summary>
sealed class IconoDeArchivo : IValueConverter
{
    const uint SHGFI_ICON = 0x100;
    const uint SHGFI_LARGEICON = 0x0;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct SHFILEINFO
    {
        public nint hIcon;
        public int iIcon;
        public uint dwAttributes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    static extern nint SHGetFileInfo(string ruta, uint atributos, ref SHFILEINFO info, uint tamano, uint opciones);

    [DllImport("user32.dll")] static extern bool DestroyIcon(nint icono);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not string ruta || ruta.Length == 0 || !File.Exists(ruta)) return null;
        var info = new SHFILEINFO();
        if (SHGetFileInfo(ruta, 0, ref info, (uint)Marshal.SizeOf<SHFILEINFO>(), SHGFI_ICON | SHGFI_LARGEICON) == 0
            || info.hIcon == 0)
            return null;
        // La imagen copia los píxeles del icono, así que el icono se libera en seguida.
        try
        {
            var imagen = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            imagen.Freeze();
            return imagen;
        }
        finally { DestroyIcon(info.hIcon); }
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
