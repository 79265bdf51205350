/*
 * Reads and writes the Windows pointer, wheel, double-click, button and keyboard settings through
 * SystemParametersInfo, and maps a device's USB vendor ID or name to its brand's configuration
 * software. Leer gathers the current values into a ValoresPerifericos. ParaJugar derives a copy of
 * those values with fixed gaming settings, and Aplicar clamps each field and saves it in turn.
 * Marca searches a fixed brand table by vendor ID or by brand name. MarcaPorModelo recognizes
 * Redragon devices from a set of chip vendor IDs combined with a model-number pattern.
 */
using System.Runtime.InteropServices;

namespace KitRendimiento.Servicios;

/// <summary>Parámetros que Windows guarda para el puntero, la rueda, el doble clic
/// y el teclado. Se reflejan al instante en Panel de control.</summary>
public static class AjustesPerifericos
{
    /// <summary>
    /// These flags make each change persist in the user profile and broadcast the change, which is
    /// why open windows such as Panel de control update at once.
    /// </summary>
    private const uint Guardar = 0x0003; // SPIF_UPDATEINIFILE | SPIF_SENDCHANGE

    /// <summary>
    /// Overload for getters that write a single integer back into the caller's variable.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint accion, uint param,
                                                    ref int valor, uint guardar);

    /// <summary>Umbrales del aceleramiento del puntero, que guarda tres valores.</summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint accion, uint param,
                                                    int[] valor, uint guardar);

    /// <summary>
    /// Overload for setters: the value travels as a pointer-sized integer, or as 0 when the setting
    /// goes in param instead.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool SystemParametersInfo(uint accion, uint param,
                                                    nint valor, uint guardar);

    [DllImport("user32.dll")]
    private static extern int GetSystemMetrics(int indice);

    [DllImport("user32.dll")]
    private static extern uint GetDoubleClickTime();

    /// <summary>Lee los valores configurados para el puntero, la rueda, el doble
    /// clic y el teclado.</summary>
    public static ValoresPerifericos Leer()
    {
        // The return values of the reads below are ignored, so these defaults are what a failed
        // read reports.
        int velocidad = 10, repeticion = 31, retraso = 1;
        int velocidadRueda = 3;
        var umbrales = new int[3];

        SystemParametersInfo(0x0070, 0, ref velocidad, 0);                 // velocidad del puntero
        // The three ints are two thresholds and a level; only the level, index 2, is checked for
        // whether acceleration is on.
        SystemParametersInfo(0x0003, 0, umbrales, 0);                      // aceleración
        SystemParametersInfo(0x0068, 0, ref velocidadRueda, 0);            // rueda
        SystemParametersInfo(0x0016, 0, ref retraso, 0);                   // retraso del teclado
        SystemParametersInfo(0x000A, 0, ref repeticion, 0);                // repetición

        // GetSystemMetrics(23) is nonzero when the left and right buttons are swapped, which
        // becomes the left-handed flag.
        return new ValoresPerifericos(velocidad, umbrales[2] != 0,
            velocidadRueda, (int)GetDoubleClickTime(),
            GetSystemMetrics(23) != 0, retraso, repeticion);
    }

    /// <summary>Aplica los valores indicados.</summary>
    public static void Aplicar(ValoresPerifericos v)
    {
        // Each setting below is checked right after its call. Settings that were already accepted
        // stay saved even if a later one throws.
        void Ok(bool r, string que)
        {
            if (!r) throw new InvalidOperationException($"Windows no aceptó {que}.");
        }

        // The speed goes in the pointer-sized argument, not in param. A value of 25 is clamped to
        // 20, and 0 becomes 1.
        Ok(SystemParametersInfo(0x0071, 0, Math.Clamp(v.Velocidad, 1, 20), Guardar),
            "la velocidad del puntero");

        // With precision on, the pair of thresholds 6 and 10 and level 1 are written. With it off,
        // all three are zero, which is the setting that ParaJugar relies on.
        Ok(SystemParametersInfo(0x0004, 0,
                v.Precision ? new[] { 6, 10, 1 } : new[] { 0, 0, 0 }, Guardar),
            "la precisión del puntero");

        // From here on, each value goes in param and the last pointer argument is 0. For example,
        // 0 wheel lines is clamped to 1.
        Ok(SystemParametersInfo(0x0069, (uint)Math.Clamp(v.Rueda, 1, 20), 0, Guardar),
            "las líneas de la rueda");

        // The double-click time is in milliseconds and is kept between 200 and 900, so a value of
        // 150 is stored as 200.
        Ok(SystemParametersInfo(0x0020, (uint)Math.Clamp(v.DobleClic, 200, 900), 0, Guardar),
            "la velocidad del doble clic");

        // A value of 1 swaps the primary and secondary mouse buttons, and 0 restores them.
        Ok(SystemParametersInfo(0x0021, v.Zurdo ? 1u : 0u, 0, Guardar),
            "los botones del mouse");

        // The keyboard delay only accepts steps 0 to 3, and 0 is the shortest delay.
        Ok(SystemParametersInfo(0x0017, (uint)Math.Clamp(v.RetrasoTeclado, 0, 3), 0, Guardar),
            "el retraso del teclado");

        // Repetition runs from 0 to 31, where 31 is the fastest rate that ParaJugar asks for.
        Ok(SystemParametersInfo(0x000B, (uint)Math.Clamp(v.RepeticionTeclado, 0, 31), 0, Guardar),
            "la repetición del teclado");
    }

    /// <summary>Valores para jugar: puntero sin aceleración y teclado lo más rápido posible.</summary>
    public static ValoresPerifericos ParaJugar(ValoresPerifericos actual) => actual with
    {
        Velocidad = 10,       // la del centro de Panel de control
        Precision = false,    // desactiva el aceleramiento
        RetrasoTeclado = 0,
        RepeticionTeclado = 31,
    };

    // Identificadores de fabricante (VID) de USB de cada marca.
    private static readonly (string Vid, string Marca, SoftwareMarca Software)[] Marcas =
    [
        ("046D", "LOGITECH",
            new SoftwareMarca("Logitech", "Logitech G HUB", "Logitech.GHUB",
                "https://www.logitechg.com/es-roam/innovation/g-hub.html",
                "#00A3E0", "DPI por niveles, frecuencia, luces LIGHTSYNC, macros y perfiles por juego")),
        ("1532", "RAZER",
            new SoftwareMarca("Razer", "Razer Synapse", null, "https://www.razer.com/synapse-4",
                "#2BB24C",
                "DPI, frecuencia, luces Chroma, macros y perfiles")),
        ("1B1C", "CORSAIR",
            new SoftwareMarca("Corsair", "Corsair iCUE", "Corsair.iCUE.5",
                "https://www.corsair.com/es/es/s/downloads",
                "#C9A100", "DPI, frecuencia, luces iCUE, macros y perfiles")),
        ("1038", "STEELSERIES",
            new SoftwareMarca("SteelSeries", "SteelSeries GG", "SteelSeries.GG",
                "https://steelseries.com/gg",
                "#FF5200", "DPI, frecuencia, luces Prism, ecualizador y macros")),
        ("0951", "HYPERX",
            new SoftwareMarca("HyperX", "HyperX NGENUITY", null, "https://hyperx.com/pages/ngenuity",
                "#D31F3F",
                "DPI, luces, macros y ecualizador de audífonos")),
        ("0B05", "ASUS",
            new SoftwareMarca("ASUS", "Armoury Crate", null, "https://rog.asus.com/armoury-crate/",
                "#D6001C",
                "DPI, luces Aura Sync, macros y perfiles")),
        ("2516", "COOLER MASTER",
            new SoftwareMarca("Cooler Master", "MasterPlus+", null, "https://www.coolermaster.com/en-gb/masterplus",
                "#7B3FA0", "DPI, luces RGB y macros")),
        ("1E7D", "ROCCAT",
            new SoftwareMarca("Turtle Beach / ROCCAT", "Swarm II", null, "https://www.turtlebeach.com/",
                "#4C9A2A", "DPI, luces AIMO y macros")),
        ("054C", "DUALSENSE",
            new SoftwareMarca("Sony", "Soporte de controles PlayStation", null, "https://www.playstation.com/es-cl/support/hardware/",
                "#0050D0",
                "Actualizar el firmware del control y revisar la batería")),
        ("045E", "XBOX",
            new SoftwareMarca("Microsoft", "Accesorios de Xbox", null, "https://www.xbox.com/es-CL/apps/xbox-accessories-app",
                "#107C10",
                "Reasignar botones, vibración y firmware del control")),
        ("", "REDRAGON",
            new SoftwareMarca("Redragon", "Software Redragon", null, "https://redragonshop.com/pages/software",
                "#C8102E", "DPI, luces y macros según el modelo")),
    ];

    /// <summary>El software propio de una marca a partir del modelo, que es como lo
    /// conoce el catálogo de Redragon.</summary>
    public static SoftwareMarca? MarcaPorModelo(string vid, string nombre)
    {
        // The vendor ID is upper-cased so that "0c45" matches the same way as "0C45".
        string v = vid.ToUpperInvariant();
        // These vendor IDs identify the chip, not the brand, so a match here alone is not enough.
        bool redragon = v is "0C45" or "258A" or "3554" or "2E3C" or "1A2C"
                                       or "04D9" or "248A" or "1D57";
        // Las claves se distinguen por el modelo, no por el chip.
        bool clave = System.Text.RegularExpressions.Regex.IsMatch(
                         nombre, "^(K|M|H|GS|GW|S)\\d{3}",
                         System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        // Both tests must pass. For example, vendor 0C45 with the name "M711 Cobra" returns the
        // Redragon entry, while the same chip with the name "Mouse USB" returns null. First cannot
        // fail because the table always contains REDRAGON, whose empty Vid means Marca reaches
        // that entry only through the name.
        return redragon && clave ? Marcas.First(m => m.Marca == "REDRAGON").Software : null;
    }

    /// <summary>El software propio de la marca de un periférico, por identificador o nombre.</summary>
    public static SoftwareMarca? Marca(string vid, string nombre) =>
        Marcas.FirstOrDefault(m =>
            m.Vid.Length > 0 && m.Vid.Equals(vid, StringComparison.OrdinalIgnoreCase) ||
            nombre.Contains(m.Marca, StringComparison.OrdinalIgnoreCase)).Software;
}
