/*
 * Builds a hardware and Windows report from WMI queries and registry reads, returned as titled
 * sections of label/value pairs. Leer clears the shared Alertas list, then runs each section
 * reader in a fixed order through Agregar. Agregar drops empty sections and turns an exception
 * into a one-line error section, so later sections still run. The readers also set Modelo,
 * EdicionWindows and VersionWindows and add advice to Alertas as side effects, so these hold what
 * the latest Leer call found. Small helpers turn WMI property values into trimmed text, numbers
 * that fall back to zero, and dd-MM-yyyy dates.
 */
using System.Globalization;
using System.IO;
using System.Management;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;

public static class EquipoInfo
{
    /// <summary>
    /// Keeps this default until Equipo gets a row from Win32_ComputerSystem; with several rows, the
    /// last one wins.
    /// </summary>
    public static string Modelo { get; private set; } = "Equipo";
    public static string EdicionWindows { get; private set; } = "Windows";
    public static string VersionWindows { get; private set; } = "";
    /// <summary>
    /// Readers only ever add to this list, so alerts belong to one Leer run only because Leer
    /// clears it first.
    /// </summary>
    public static List<Aviso> Alertas { get; } = new();

    public static List<Seccion> Leer()
    {
        Alertas.Clear();
        var secciones = new List<Seccion>();
        // The order of these calls is the order of sections in the result.
        Agregar(secciones, "Equipo y Windows", Equipo);
        Agregar(secciones, "Procesador", Cpu);
        Agregar(secciones, "Tarjeta de video", Gpu);
        Agregar(secciones, "Memoria RAM", Ram);
        Agregar(secciones, "Discos", Discos);
        Agregar(secciones, "Pantallas", Pantallas.Listar);
        Agregar(secciones, "Batería", Bateria);
        Agregar(secciones, "Red", Red);
        return secciones;
    }

    /// <summary>
    /// A non-empty list becomes a section, and an empty one is skipped, as Bateria returns when
    /// there is no battery. An exception becomes a section holding only its message, so one failing
    /// query doesn't abort Leer.
    /// </summary>
    static void Agregar(List<Seccion> l, string titulo, Func<List<Dato>> leer)
    {
        try
        {
            var datos = leer();
            if (datos.Count > 0) l.Add(new Seccion { Titulo = titulo, Datos = datos });
        }
        catch (Exception ex)
        {
            l.Add(new Seccion { Titulo = titulo, Datos = { new Dato("No se pudo leer", ex.Message) } });
        }
    }

    // ---------- secciones ----------
    static List<Dato> Equipo()
    {
        var d = new List<Dato>();
        using (var cs = new ManagementObjectSearcher("SELECT Manufacturer, Model FROM Win32_ComputerSystem"))
            foreach (ManagementObject o in cs.Get())
            {
                // Trim removes the extra space when the manufacturer or the model is empty.
                Modelo = (Texto(o, "Manufacturer") + " " + Texto(o, "Model")).Trim();
                d.Add(new Dato("Modelo", Modelo));
            }
        using (var bb = new ManagementObjectSearcher("SELECT Manufacturer, Product FROM Win32_BaseBoard"))
            foreach (ManagementObject o in bb.Get())
                d.Add(new Dato("Placa madre", (Texto(o, "Manufacturer") + " " + Texto(o, "Product")).Trim()));
        using (var bios = new ManagementObjectSearcher("SELECT SMBIOSBIOSVersion, ReleaseDate FROM Win32_BIOS"))
            foreach (ManagementObject o in bios.Get())
                d.Add(new Dato("BIOS", Texto(o, "SMBIOSBIOSVersion") + " · " + Fecha(Texto(o, "ReleaseDate"))));

        using (var os = new ManagementObjectSearcher("SELECT Caption, BuildNumber, InstallDate FROM Win32_OperatingSystem"))
            foreach (ManagementObject o in os.Get())
            {
                // A missing DisplayVersion gives null, which the concatenation treats as empty;
                // Trim then drops the leading space, so build 22631 alone reads "(compilación
                // 22631)".
                var ver = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion", "DisplayVersion", null) as string;
                EdicionWindows = Texto(o, "Caption").Replace("Microsoft ", "");
                VersionWindows = (ver + " (compilación " + Texto(o, "BuildNumber") + ")").Trim();
                d.Add(new Dato("Windows", EdicionWindows + " " + VersionWindows));
                d.Add(new Dato("Instalado el", Fecha(Texto(o, "InstallDate"))));
            }
        // TickCount64 counts milliseconds since the system started, which gives uptime without
        // another query.
        TimeSpan encendido = TimeSpan.FromMilliseconds(Environment.TickCount64);
        d.Add(new Dato("Encendido hace", Formato.Duracion(encendido)));
        // The power namespace has its own try, so a failure there only leaves out the plan line
        // instead of replacing the whole section with an error.
        try
        {
            using var pp = new ManagementObjectSearcher(@"root\cimv2\power",
                "SELECT ElementName FROM Win32_PowerPlan WHERE IsActive = TRUE");
            foreach (ManagementObject o in pp.Get())
                d.Add(new Dato("Plan de energía", Texto(o, "ElementName")));
        }
        catch { /* opcional */ }
        return d;
    }

    static List<Dato> Cpu()
    {
        var d = new List<Dato>();
        using var s = new ManagementObjectSearcher(
            "SELECT Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, L2CacheSize, L3CacheSize FROM Win32_Processor");
        foreach (ManagementObject o in s.Get())
        {
            d.Add(new Dato("Modelo", Texto(o, "Name")));
            d.Add(new Dato("Núcleos / hilos", Texto(o, "NumberOfCores") + " / " + Texto(o, "NumberOfLogicalProcessors")));
            // MaxClockSpeed is read as MHz: 3600 prints as 3.6 GHz.
            d.Add(new Dato("Velocidad base", $"{Numero(o, "MaxClockSpeed") / 1000.0:0.0#} GHz"));
            // Cache sizes are read as KB: 12288 prints as 12 MB, and a missing value prints as 0
            // MB.
            d.Add(new Dato("Caché L2 / L3", $"{Numero(o, "L2CacheSize") / 1024.0:0.#} MB / {Numero(o, "L3CacheSize") / 1024.0:0.#} MB"));
        }
        return d;
    }

    static List<Dato> Gpu()
    {
        var d = new List<Dato>();
        using var s = new ManagementObjectSearcher(
            "SELECT Name, DriverVersion, DriverDate, AdapterRAM FROM Win32_VideoController");
        foreach (ManagementObject o in s.Get())
        {
            string nombre = Texto(o, "Name");
            // Ojo: AdapterRAM de WMI satura en 4 GB. La clave del registro
            // HardwareInformation.qwMemorySize trae la memoria real.
            double vram = VramGB(nombre) ?? (Numero(o, "AdapterRAM") / 1_073_741_824.0);
            var partes = new List<string>();
            // Sizes up to 0.2 GB are left out, which hides the figure when neither source reported
            // one (0).
            if (vram > 0.2) partes.Add($"{vram:0.#} GB");
            partes.Add("driver " + Texto(o, "DriverVersion") + " del " + Fecha(Texto(o, "DriverDate")));
            d.Add(new Dato(nombre, string.Join(" · ", partes)));

            var fecha = FechaDt(Texto(o, "DriverDate"));
            // Only a parseable driver date more than 365 days before today raises the alert; a
            // missing or unreadable date never does.
            if (fecha is { } f && (DateTime.Today - f).TotalDays > 365)
                Alertas.Add(new Aviso("Info", $"El driver de {nombre} tiene más de un año ({f:dd-MM-yyyy}). Conviene actualizarlo."));
        }
        return d;
    }

    static List<Dato> Ram()
    {
        var d = new List<Dato>();
        var modulos = new List<Dato>();
        long total = 0;
        int n = 0;
        using (var s = new ManagementObjectSearcher(
            "SELECT Manufacturer, PartNumber, Capacity, Speed, ConfiguredClockSpeed, DeviceLocator FROM Win32_PhysicalMemory"))
            foreach (ManagementObject o in s.Get())
            {
                // Capacity is in bytes; null becomes 0, so the module still counts toward n.
                long cap = Convert.ToInt64(o["Capacity"] ?? 0L);
                total += cap;
                n++;
                double vel = Numero(o, "ConfiguredClockSpeed");
                double soportada = Numero(o, "Speed");
                // ConfiguredClockSpeed is the running speed. Speed is added only when higher, e.g.
                // a module rated 3200 that runs at 2666.
                string linea = $"{cap / 1_073_741_824.0:0} GB · {Texto(o, "Manufacturer")} {Texto(o, "PartNumber")} · funcionando a {vel:0} MT/s";
                if (soportada > vel) linea += $" (el módulo soporta {soportada:0})";
                // DeviceLocator names the slot; when it is empty, the label falls back to the
                // module's position, e.g. "Módulo 2".
                modulos.Add(new Dato(Texto(o, "DeviceLocator") is { Length: > 0 } l ? l : $"Módulo {n}", linea));
            }
        // The guess uses the module count only: 1 means one channel, an even count from 2 up means
        // probable dual channel, and 0 or an odd count such as 3 adds nothing.
        string canal = n == 1 ? " (un canal)" : (n >= 2 && n % 2 == 0) ? " (doble canal probable)" : "";
        // "módulo" is pluralized unless n is 1, so no rows reads "0 GB en 0 módulos".
        d.Add(new Dato("Total", $"{total / 1_073_741_824.0:0} GB en {n} módulo{(n == 1 ? "" : "s")}{canal}"));
        d.AddRange(modulos);
        if (n == 1)
            Alertas.Add(new Aviso("Info", "La RAM funciona en un solo canal. Agregar un segundo módulo igual mejora el rendimiento, sobre todo con gráficos integrados."));
        return d;
    }

    static List<Dato> Discos()
    {
        var d = new List<Dato>();
        // Any failure in the Storage namespace query is swallowed, so free space per drive is
        // still listed below.
        try
        {
            using var s = new ManagementObjectSearcher(@"root\Microsoft\Windows\Storage",
                "SELECT FriendlyName, MediaType, BusType, Size, HealthStatus FROM MSFT_PhysicalDisk");
            foreach (ManagementObject o in s.Get())
            {
                string nombre = Texto(o, "FriendlyName");
                // Codes the switches don't match give "Disco" or an empty bus; the Replace below
                // collapses the double space that an empty bus leaves.
                string tipo = Numero(o, "MediaType") switch { 3 => "HDD", 4 => "SSD", 5 => "SCM", _ => "Disco" };
                string bus = Numero(o, "BusType") switch { 17 => "NVMe", 11 => "SATA", 7 => "USB", 8 => "RAID", _ => "" };
                int salud = (int)Numero(o, "HealthStatus");
                string estado = salud switch { 0 => "sano", 1 => "con advertencias", 2 => "con fallas", _ => "estado desconocido" };
                // Size is divided by 1e9 (decimal GB), unlike the RAM and VRAM figures, which
                // divide by 2^30.
                d.Add(new Dato(nombre, $"{tipo} {bus} · {Numero(o, "Size") / 1e9:0} GB · {estado}".Replace("  ", " ")));
                // Health 1 or 2 raises an error alert, and an HDD adds a separate hint, so one
                // disk can add two alerts.
                if (salud is 1 or 2)
                    Alertas.Add(new Aviso("Error", $"El disco {nombre} está {estado}. Respalda tus archivos.", "disco", "Ver salud del disco"));
                if (tipo == "HDD")
                    Alertas.Add(new Aviso("Info", $"{nombre} es un disco mecánico (HDD). Cambiarlo por un SSD es la mejora que más se nota en un equipo lento."));
            }
        }
        catch { }

        // Espacio libre por unidad lógica (siempre está disponible).
        using var l = new ManagementObjectSearcher(
            "SELECT DeviceID, Size, FreeSpace FROM Win32_LogicalDisk WHERE DriveType = 3");
        foreach (ManagementObject o in l.Get())
        {
            double total = Numero(o, "Size"), libre = Numero(o, "FreeSpace");
            // Skipping a zero or missing size avoids dividing by zero in the percentage.
            if (total <= 0) continue;
            double pct = libre / total * 100.0;
            string letra = Texto(o, "DeviceID");
            // A DeviceID such as "C:" becomes the label "Unidad C".
            d.Add(new Dato($"Unidad {letra.TrimEnd(':')}",
                $"{libre / 1e9:0} GB libres de {total / 1e9:0} GB ({pct:0} %)"));
        }
        return d;
    }

    static List<Dato> Bateria()
    {
        var d = new List<Dato>();
        using (var s = new ManagementObjectSearcher("SELECT EstimatedChargeRemaining, BatteryStatus FROM Win32_Battery"))
            foreach (ManagementObject o in s.Get())
                d.Add(new Dato("Carga", Texto(o, "EstimatedChargeRemaining") + " %" +
                                        (Numero(o, "BatteryStatus") == 2 ? " · enchufado" : " · con batería")));
        // Returning here gives an empty list with no battery rows, so Agregar leaves the whole
        // section out.
        if (d.Count == 0) return d; // PC de escritorio sin batería
        // Salud: capacidad de carga completa actual vs. de diseño.
        try
        {
            using var diseno = new ManagementObjectSearcher(@"root\wmi", "SELECT DesignedCapacity FROM BatteryStaticData");
            using var actual = new ManagementObjectSearcher(@"root\wmi", "SELECT FullChargedCapacity FROM BatteryFullChargedCapacity");
            // Sums over all rows, so with several batteries the total full charge is compared with
            // the total design capacity.
            double disenada = 0, completa = 0;
            foreach (ManagementObject o in diseno.Get()) disenada += Numero(o, "DesignedCapacity");
            foreach (ManagementObject o in actual.Get()) completa += Numero(o, "FullChargedCapacity");
            if (disenada > 0 && completa > 0)
            {
                // Capped at 100 so a full charge above design still shows 100 %; e.g. 42000 full
                // over 50000 design gives 84 %, printed as 42 of 50 Wh.
                double salud = Math.Min(completa / disenada * 100.0, 100);
                d.Add(new Dato("Salud", $"{salud:0} % de la capacidad original ({completa / 1000.0:0.#} de {disenada / 1000.0:0.#} Wh)"));
                if (salud < 70)
                    Alertas.Add(new Aviso("Atención", $"La batería conserva solo {salud:0} % de su capacidad original."));
            }
        }
        catch { }
        return d;
    }

    static List<Dato> Red()
    {
        var d = new List<Dato>();
        using var s = new ManagementObjectSearcher(
            "SELECT Name, Speed, NetConnectionID FROM Win32_NetworkAdapter WHERE NetEnabled = TRUE AND PhysicalAdapter = TRUE");
        foreach (ManagementObject o in s.Get())
        {
            // Speed is in bits per second: 1e9 prints 1000 Mbps, and 0 or missing leaves the speed
            // out.
            double velocidad = Numero(o, "Speed");
            string nombre = Texto(o, "NetConnectionID");
            // An empty connection name falls back to "Adaptador".
            d.Add(new Dato(nombre.Length > 0 ? nombre : "Adaptador",
                Texto(o, "Name") + (velocidad > 0 ? $" · {velocidad / 1e6:0} Mbps" : "")));
        }
        return d;
    }

    // ---------- utilidades ----------
    static IEnumerable<ManagementObject> Consultar(string wql, string ambito = @"root\cimv2")
    {
        // Being an iterator, this runs nothing until enumerated and disposes the searcher only
        // when enumeration ends or the enumerator is disposed.
        using var s = new ManagementObjectSearcher(ambito, wql);
        foreach (ManagementObject o in s.Get()) yield return o;
    }

    /// <summary>
    /// A null property and a null from ToString both become empty text, so callers can concatenate
    /// and test Length without null checks.
    /// </summary>
    static string Texto(ManagementObject o, string p) => o[p]?.ToString()?.Trim() ?? "";
    static double Numero(ManagementObject o, string p)
    {
        // Null becomes 0, and a failed conversion also returns 0, so a missing number can't be
        // told from a real zero.
        try { return Convert.ToDouble(o[p] ?? 0, CultureInfo.InvariantCulture); } catch { return 0; }
    }

    /// <summary>
    /// Reads only the first eight characters as yyyyMMdd; shorter or non-date text gives null.
    /// </summary>
    static DateTime? FechaDt(string cim)
        => cim.Length >= 8 && DateTime.TryParseExact(cim[..8], "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    static string Fecha(string cim) => FechaDt(cim)?.ToString("dd-MM-yyyy") ?? "—";

    /// <summary>VRAM real desde el registro de la clase de pantallas (AdapterRAM de WMI satura en 4 GB).</summary>
    static double? VramGB(string nombre)
    {
        try
        {
            using var root = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}");
            if (root is null) return null;
            // Each subkey is one adapter instance, and only one whose DriverDesc equals the WMI
            // name exactly can supply a size; a name mismatch leaves null, so Gpu falls back to
            // AdapterRAM.
            foreach (var sub in root.GetSubKeyNames())
            {
                using var k = root.OpenSubKey(sub);
                if (k?.GetValue("DriverDesc") as string != nombre) continue;
                // The 64-bit byte count is tried first, then MemorySize as a DWORD, cast to uint
                // so values of 2 GB and up aren't negative, then as raw bytes. A matching key with
                // none of these moves on to the next subkey.
                if (k.GetValue("HardwareInformation.qwMemorySize") is long bytes && bytes > 0)
                    return bytes / 1_073_741_824.0;
                if (k.GetValue("HardwareInformation.MemorySize") is int v32 and not 0)
                    return (uint)v32 / 1_073_741_824.0;
                if (k.GetValue("HardwareInformation.MemorySize") is byte[] raw && raw.Length >= 4)
                    return BitConverter.ToUInt32(raw, 0) / 1_073_741_824.0;
            }
        }
        catch { }
        // A missing class key, a registry error or no usable value all end here, which makes the
        // caller use the WMI figure.
        return null;
    }
}
