using System;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;

namespace KitRendimiento.Servicios;

/// <summary>
/// El perfil del equipo y el estado del momento.
///
/// Este registro reúne dos cosas que viajan juntas: lo que es la máquina (cuánta
/// RAM, GPU, si es notebook, si el sistema está en un SSD) y lo que está pasando
/// ahora (si hay batería, si una app de comunicación está abierta, si OBS está
/// corriendo).
/// </summary>
public record Contexto(
    bool? SsdSistema,
    double RamGb,
    int Hilos,
    bool Notebook,
    bool GpuDedicada,
    string Gpu,
    bool Wifi,
    bool Cable,
    int Nivel,
    double? SubidaMbps)
{
    /// <summary>
    /// Un perfil típico con valores fijos: 16 GB de RAM, 8 hilos, GPU dedicada,
    /// conexión por cable, nivel 2, sin dato de SSD ni de subida.
    /// </summary>
    public static Contexto Neutro { get; } = new(null, 16, 8, false, true, "", false, true, 2, null);

    /// <summary>
    /// This is init-only and outside the positional parameters, so Neutro keeps it false and Leer
    /// sets it after construction.
    /// </summary>
    public bool EnBateria { get; init; }

    /// <summary>
    /// Si una app de videollamada o chat está abierta.
    /// </summary>
    public bool ComunicacionActiva { get; init; }

    /// <summary>
    /// Si OBS está corriendo.
    /// </summary>
    public bool ObsActivo { get; init; }

    /// <summary>
    /// Lee el perfil del equipo, el tipo de conexión de red y el disco del sistema.
    /// </summary>
    public static Contexto Leer()
    {
        var equipo = EquipoJuego.Leer();

        // Both flags stay false if the network cannot be read. Both can be true when Wi-Fi and
        // Ethernet are up together.
        bool wifi = false, cable = false;
        try
        {
            foreach (var interfaz in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (interfaz.OperationalStatus != OperationalStatus.Up) continue;
                if (interfaz.GetIPProperties().GatewayAddresses.Count == 0) continue; // descarta interfaces sin puerta de enlace

                // Only Wireless80211 and the two Ethernet types count. Any other interface type
                // leaves both flags unchanged.
                if (interfaz.NetworkInterfaceType == NetworkInterfaceType.Wireless80211) wifi = true;
                else if (interfaz.NetworkInterfaceType is NetworkInterfaceType.Ethernet
                                                       or NetworkInterfaceType.GigabitEthernet) cable = true;
            }
        }
        catch (NetworkInformationException)
        {
            // No se pudo leer la red. Deja las mediciones como estén.
        }

        // SubidaMbps is the last upload speed stored in the configuration, not one measured here,
        // and it may be null.
        return new Contexto(
            SsdSistema: DiscoSistemaEsSsd(),
            RamGb: equipo.RamGb,
            Hilos: equipo.Hilos,
            Notebook: equipo.Notebook,
            GpuDedicada: equipo.GpuDedicada,
            Gpu: equipo.Gpu,
            Wifi: wifi,
            Cable: cable,
            Nivel: equipo.Nivel,
            SubidaMbps: Config.Actual.UltimaSubidaMbps)
        {
            EnBateria = equipo.EnBateria
        };
    }

    /// <summary>
    /// Si el disco donde Windows está instalado es un SSD.
    ///
    /// Cruza dos vistas de WMI: la partición dice en qué disco físico vive y el
    /// dispositivo físico dice qué tipo de medio es. Se consulta el espacio de
    /// nombres Microsoft\Windows\Storage, que expone MediaType y BusType.
    ///
    /// Devuelve un valor nullable porque en equipos donde la consulta no
    /// entrega un valor inequívoco (tipo "Unspecified") no se puede
    /// afirmar nada: mejor decir "no detectado" que inventar.
    /// </summary>
    private static bool? DiscoSistemaEsSsd()
    {
        try
        {
            // The first character of the Windows folder path is its drive letter, so "C:\Windows"
            // gives 'C'.
            char letra = Environment.GetFolderPath(Environment.SpecialFolder.Windows)[0];
            var scope = new ManagementScope(@"root\Microsoft\Windows\Storage");

            using var particiones = new ManagementObjectSearcher(scope,
                new ObjectQuery($"SELECT DiskNumber FROM MSFT_Partition WHERE DriveLetter='{letra}'"));
            // FirstOrDefault returns uint.MaxValue when no partition has the Windows drive letter,
            // and that sentinel is checked just below.
            uint disco = particiones.Get().Cast<ManagementObject>()
                .Select(p => Convert.ToUInt32(p["DiskNumber"]))
                .FirstOrDefault(uint.MaxValue);
            if (disco == uint.MaxValue) return null;

            using var fisicos = new ManagementObjectSearcher(scope,
                new ObjectQuery($"SELECT MediaType, BusType FROM MSFT_PhysicalDisk WHERE DeviceId='{disco}'"));
            // The first disk with a decisive answer ends the loop. An unspecified medium on a
            // non-NVMe bus moves on to the next row, and if no row decides, the result is null.
            foreach (ManagementBaseObject p in fisicos.Get())
            {
                int media = Convert.ToInt32(p["MediaType"]);
                int bus = Convert.ToInt32(p["BusType"]);

                // MediaType 4 = SSD, 3 = HDD. NVMe (BusType 17) siempre es SSD,
                // aun cuando el equipo reporte MediaType sin especificar.
                if (media == 4 || bus == 17) return true;
                if (media == 3) return false;
            }
            return null;
        }
        catch (Exception ex) when (
            ex is ManagementException or UnauthorizedAccessException
                or System.Runtime.InteropServices.COMException
                or FormatException or InvalidCastException)
        {
            // WMI, permission and conversion failures all become "not detected" rather than false.
            return null;
        }
    }
}
