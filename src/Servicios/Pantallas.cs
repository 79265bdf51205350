using System.Runtime.InteropServices;

namespace KitRendimiento.Servicios;

/// <summary>Modo de una pantalla: su dispositivo (\\.\DISPLAY1), los Hz a los que va y los más altos que admite con la misma resolución.</summary>
public record ModoPantalla(string Dispositivo, int Hz, int HzMaximo);

/// <summary>
/// Las pantallas conectadas al escritorio y su frecuencia de refresco. Lee y cambia el modo con
/// EnumDisplaySettings y ChangeDisplaySettingsEx; solo Windows.
/// </summary>
public static class Pantallas
{
    private const int ModoActual = -1;                  // ENUM_CURRENT_SETTINGS
    private const int ConectadaAlEscritorio = 0x1;      // DISPLAY_DEVICE_ATTACHED_TO_DESKTOP
    private const int Primaria = 0x4;                   // DISPLAY_DEVICE_PRIMARY_DEVICE
    private const int CampoFrecuencia = 0x400000;       // DM_DISPLAYFREQUENCY
    private const int GuardarEnRegistro = 0x1;          // CDS_UPDATEREGISTRY

    /// <summary>Una línea por pantalla: resolución, Hz y, si admite más, cuántos.</summary>
    public static List<Dato> Listar()
    {
        List<Dato> datos = [];
        int n = 0;
        foreach ((string dispositivo, string monitor, bool principal) in Conectadas())
        {
            n++;
            if (Leer(dispositivo) is not (var modo, var maximo)) continue;
            datos.Add(new Dato(monitor.Length > 0 ? monitor : $"Pantalla {n}",
                $"{modo.dmPelsWidth} × {modo.dmPelsHeight} · {modo.dmDisplayFrequency} Hz" +
                (maximo > modo.dmDisplayFrequency ? $" (admite {maximo} Hz)" : "") +
                (principal ? " · principal" : "")));
        }
        return datos;
    }

    /// <summary>Modo de la pantalla principal; null si Windows no lo informa.</summary>
    public static ModoPantalla? Principal()
    {
        foreach ((string dispositivo, _, bool principal) in Conectadas())
            if (principal && Leer(dispositivo) is (var modo, var maximo))
                return new ModoPantalla(dispositivo, modo.dmDisplayFrequency, Math.Max(maximo, modo.dmDisplayFrequency));
        return null;
    }

    /// <summary>Pone la pantalla a <paramref name="hz"/> con la misma resolución. Falso si Windows no acepta el modo.</summary>
    public static bool CambiarHz(string dispositivo, int hz)
    {
        DEVMODE modo = Nuevo();
        if (!EnumDisplaySettings(dispositivo, ModoActual, ref modo)) return false;
        modo.dmDisplayFrequency = hz;
        modo.dmFields = CampoFrecuencia;
        return ChangeDisplaySettingsEx(dispositivo, ref modo, IntPtr.Zero, GuardarEnRegistro, IntPtr.Zero) == 0;
    }

    private static IEnumerable<(string Dispositivo, string Monitor, bool Principal)> Conectadas()
    {
        DISPLAY_DEVICE adaptador = new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        for (uint i = 0; EnumDisplayDevices(null, i, ref adaptador, 0); i++)
        {
            if ((adaptador.StateFlags & ConectadaAlEscritorio) != 0)
            {
                // El segundo nivel de la enumeración es el monitor conectado a esa salida.
                DISPLAY_DEVICE monitor = new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
                string nombre = EnumDisplayDevices(adaptador.DeviceName, 0, ref monitor, 0) ? monitor.DeviceString.Trim() : "";
                yield return (adaptador.DeviceName, nombre, (adaptador.StateFlags & Primaria) != 0);
            }
            adaptador = new() { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        }
    }

    /// <summary>El modo actual y los Hz más altos de la lista de modos con la misma resolución.</summary>
    private static (DEVMODE Actual, int HzMaximo)? Leer(string dispositivo)
    {
        DEVMODE actual = Nuevo();
        if (!EnumDisplaySettings(dispositivo, ModoActual, ref actual)) return null;
        int maximo = 0;
        DEVMODE modo = Nuevo();
        for (int i = 0; EnumDisplaySettings(dispositivo, i, ref modo); i++)
            if (modo.dmPelsWidth == actual.dmPelsWidth && modo.dmPelsHeight == actual.dmPelsHeight)
                maximo = Math.Max(maximo, modo.dmDisplayFrequency);
        return (actual, maximo);
    }

    private static DEVMODE Nuevo() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
        public int dmICMMethod;
        public int dmICMIntent;
        public int dmMediaType;
        public int dmDitherType;
        public int dmReserved1;
        public int dmReserved2;
        public int dmPanningWidth;
        public int dmPanningHeight;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? dispositivo, uint indice, ref DISPLAY_DEVICE datos, uint flags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string dispositivo, int modo, ref DEVMODE datos);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int ChangeDisplaySettingsEx(string dispositivo, ref DEVMODE datos, IntPtr ventana, int flags, IntPtr parametro);
}
