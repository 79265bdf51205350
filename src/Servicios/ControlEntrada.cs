/*
 * Reports the state of connected gamepads in two ways. `Leer` polls the four XInput slots and
 * builds a text line per connected pad. `PorcentajeBateria` matches a `Periferico` key against
 * Windows.Gaming.Input controllers to get a battery percentage.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;

namespace KitRendimiento.Servicios;

/// <summary>
/// Estado de los mandos conectados, leído de XInput (Xbox y compatibles).
/// </summary>
public static class ControlEntrada {
    /// <summary>
    /// Masks for the XInput button word, which `Leer` joins in this table order; bits not listed
    /// here are never shown.
    /// </summary>
    static readonly (ushort bit, string nombre)[] Botones = { (0x0001, "↑"), (0x0002, "↓"), (0x0004, "←"), (0x0008, "→"),
        (0x0010, "Menú"), (0x0020, "Vista"), (0x0040, "L3"), (0x0080, "R3"), (0x0100, "LB"), (0x0200, "RB"),
        (0x1000, "A"), (0x2000, "B"), (0x4000, "X"), (0x8000, "Y") };
    /// <summary>
    /// `Ranura` is 1-based, and `Paquete` is the XInput packet number, which changes when the pad's
    /// state changes.
    /// </summary>
    public record Lectura(int Ranura, uint Paquete, string Estado);

    /// <summary>Porcentaje aproximado de batería del mando indicado, leído de Windows.Gaming.Input. Null si no puede averiguarse.</summary>
    public static int? PorcentajeBateria(Periferico periferico) {
        var partes = periferico.Clave.Split(':');
        // The key must be exactly two hex parts, for example "1A2B:3C4D", which gives vendor
        // 0x1A2B and product 0x3C4D.
        if (partes.Length != 2 || !ushort.TryParse(partes[0], NumberStyles.HexNumber, null, out var vid) || !ushort.TryParse(partes[1], NumberStyles.HexNumber, null, out var pid)) return null;
        var mandos = Windows.Gaming.Input.RawGameController.RawGameControllers.Where(c => c.HardwareVendorId == vid && c.HardwareProductId == pid).ToArray();
        // No match or several matches both give null, because it cannot be told which pad is
        // meant.
        if (mandos.Length != 1 || mandos[0] is not Windows.Gaming.Input.IGameControllerBatteryInfo bateria) return null;
        var informe = bateria.TryGetBatteryReport();
        // For example, 1500 of 2000 mWh gives 75. The clamp keeps readings above full charge at
        // 100.
        if (informe?.RemainingCapacityInMilliwattHours is not int actual || informe.FullChargeCapacityInMilliwattHours is not int completa || actual < 0 || completa <= 0) return null;
        return (int)Math.Round(Math.Clamp(actual * 100.0 / completa, 0, 100));
    }

    public static Lectura[] Leer() {
        var resultado = new System.Collections.Generic.List<Lectura>();
        for (uint i = 0; i < 4; i++) {
            // A non-zero return, such as an empty slot, skips that slot.
            if (XInputGetState(i, out var estado) != 0) continue;
            var nombresBotones = string.Join(" ", Botones.Where(b => (b.bit & estado.Botones) != 0).Select(b => b.nombre));
            var bateria = "";
            // Solo los tipos 2 y 3 (pilas alcalinas o recargables) dan un nivel de batería.
            if (XInputGetBatteryInformation(i, 0, out var informeBateria) == 0 && informeBateria.Tipo is 2 or 3) {
                // The level runs from 0 to 3.
                var nivel = informeBateria.Nivel switch { 0 => "agotada", 1 => "baja", 2 => "media", 3 => "alta", _ => "sin datos" };
                bateria = $" · batería {nivel}";
            }
            // Sticks always show a sign except at zero. Triggers go from 0–255 to a percent, so
            // 255 shows as 100 % and 128 shows as 51 %.
            resultado.Add(new Lectura((int)i + 1, estado.Paquete,
                $"Ranura {i + 1}{bateria} · botones: {(nombresBotones.Length > 0 ? nombresBotones : "ninguno")}\n"
              + $"Stick I {Stick(estado.X):+0.00;-0.00;0.00}, {Stick(estado.Y):+0.00;-0.00;0.00} · "
              + $"Stick D {Stick(estado.X2):+0.00;-0.00;0.00}, {Stick(estado.Y2):+0.00;-0.00;0.00} · "
              + $"Gatillos {estado.GatilloIzquierdo / 255.0:P0} / {estado.GatilloDerecho / 255.0:P0}"));
        }
        return resultado.ToArray();
        // Maps the signed 16-bit range to -1.0 up to just under 1.0; 32767 shows as +1.00.
        static double Stick(short valor) => valor / 32768.0;
    }

    /// <summary>
    /// Field order and sizes must match the native XINPUT_STATE layout, because the struct is
    /// filled directly by the DLL.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    struct Estado {
        public uint Paquete;
        public ushort Botones;
        public byte GatilloIzquierdo, GatilloDerecho;
        public short X, Y, X2, Y2;
    }
    [StructLayout(LayoutKind.Sequential)]
    struct Bateria { public byte Tipo, Nivel; }

    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetState")]
    static extern uint XInputGetState(uint ranura, out Estado estado);
    /// <summary>
    /// Device 0 asks for the gamepad's own battery rather than a headset's.
    /// </summary>
    [DllImport("xinput1_4.dll", EntryPoint = "XInputGetBatteryInformation")]
    static extern uint XInputGetBatteryInformation(uint ranura, byte dispositivo, out Bateria bateria);
}
