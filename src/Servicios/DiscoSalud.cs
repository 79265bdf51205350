using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Net.NetworkInformation;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace KitRendimiento.Servicios
{
    // ── Salud de los discos ────────────────────────────────────────────────
    // Windows Management Instrumentation entrega, para cada disco, las horas
    // de uso acumuladas, el desgaste y los errores, porque los fabricantes
    // guardan estos datos dentro del propio disco y la norma los expone en
    // lugar de obligarnos a leerlos en crudo (SMART) con herramientas de
    // pago.
    public static class DiscoSalud
    {
        public static List<Seccion> Leer()
        {
            var secciones = new List<Seccion>();
            try
            {
                using var buscador = new ManagementObjectSearcher("root\\Microsoft\\Windows\\Storage", "SELECT ObjectId, FriendlyName, MediaType, BusType, Size, HealthStatus FROM MSFT_PhysicalDisk");
                foreach (ManagementObject d in buscador.Get())
                {
                    var datos = new List<Dato>();
                    string tipo = (int)Numero(d, "MediaType") switch { 3 => "HDD (mecánico)", 4 => "SSD", 5 => "SCM", _ => "Disco" };
                    // Bus codes 9 and 10, and any unknown code, give an empty string; Trim then
                    // removes the trailing space from the type.
                    string tipoBus = (int)Numero(d, "BusType") switch { 11 => "SATA", 17 => "NVMe", 7 => "USB", 8 => "RAID", 9 or 10 => "", _ => "" };
                    datos.Add(new Dato("Tipo", (tipo + " " + tipoBus).Trim()));
                    // Capacity uses decimal gigabytes, as disk makers do: 512110190592 bytes shows
                    // as "512 GB".
                    datos.Add(new Dato("Capacidad", $"{Numero(d, "Size") / 1e9:0} GB"));
                    datos.Add(new Dato("Estado", (int)Numero(d, "HealthStatus") switch { 0 => "Sano", 1 => "Con advertencias", 2 => "Con fallas", _ => "Desconocido" }));

                    // El contador de fiabilidad aparece en colección vacía cuando
                    // Windows no lo entrega (discos USB sin soporte, máquinas virtuales),
                    // así que se revisa la colección y no se asume una propiedad.
                    var hubo = false;
                    // A failure while walking the related counters is swallowed so the basic type,
                    // capacity and state rows still appear; if it fails before the first item, the
                    // administrator hint follows.
                    try
                    {
                        foreach (ManagementObject r in d.GetRelated("MSFT_StorageReliabilityCounter"))
                        {
                            hubo = true;
                            if (r["PowerOnHours"] != null)
                            {
                                double horas = Numero(r, "PowerOnHours");
                                // Days are whole hours over 24: 8760 h shows as "365 días".
                                datos.Add(new Dato("Horas encendido", $"{horas.ToString("N0", System.Globalization.CultureInfo.CurrentCulture)} h ({horas / 24:0} días)"));
                            }
                            if (r["Wear"] != null)
                            {
                                double desgaste = Numero(r, "Wear");
                                // Remaining life is just 100 minus the wear, so a wear of 7 reads
                                // "le queda cerca de 93 %".
                                datos.Add(new Dato("Desgaste", $"{desgaste:0} % usado · le queda cerca de {100 - desgaste:0} % de vida útil"));
                            }
                            // A temperature of 0 is treated as not reported and is left out; the
                            // limit is only appended when it is also above zero.
                            if (r["Temperature"] != null && Numero(r, "Temperature") > 0)
                                datos.Add(new Dato("Temperatura", $"{Numero(r, "Temperature"):0} °C" + (r["TemperatureMax"] != null && Numero(r, "TemperatureMax") > 0 ? $" (límite {Numero(r, "TemperatureMax"):0} °C)" : "")));

                            double erroresGraves = Numero(r, "ReadErrorsUncorrected") + Numero(r, "WriteErrorsUncorrected");
                            double erroresTotales = Numero(r, "ReadErrorsTotal") + Numero(r, "WriteErrorsTotal");
                            // Both sums are computed even when the properties are null, since N
                            // turns missing values into 0; the row is only shown when a read
                            // counter exists, so absent counters never show "Ninguno".
                            if (r["ReadErrorsTotal"] != null || r["ReadErrorsUncorrected"] != null)
                                datos.Add(new Dato("Errores", erroresGraves > 0 ? $"{erroresGraves:0} sin corregir (de {erroresTotales:0}): respalda tus archivos" : erroresTotales > 0 ? $"{erroresTotales:0} corregidos, ninguno grave" : "Ninguno"));
                        }
                    }
                    catch { }
                    // An empty collection without administrator rights usually means hidden data,
                    // so the hint depends on App.EsAdmin.
                    if (!hubo)
                        datos.Add(new Dato("Detalle", App.EsAdmin ? "Este disco no entrega horas de uso ni desgaste a Windows." : "Abre el programa como administrador para ver horas de uso, desgaste y errores."));

                    secciones.Add(new Seccion { Titulo = Texto(d, "FriendlyName"), Datos = datos });
                }
            }
            catch (Exception x) { secciones.Add(new Seccion { Titulo = "Discos", Datos = { new Dato("No se pudo leer", x.Message) } }); }
            return secciones;
        }

        // ── Unidades del explorador ────────────────────────────────────────
        // Solo unidades fijas, listas y con más de 2 GB libres; las particiones
        // pequeñas del sistema no interesan en la lista de carpetas.
        public static List<string> Unidades()
        {
            // 2L << 30 is 2 GiB (2147483648 bytes). The trailing backslash is removed, so "C:\"
            // becomes "C:".
            return System.IO.DriveInfo.GetDrives()
                .Where(d => d.DriveType == System.IO.DriveType.Fixed && d.IsReady && d.AvailableFreeSpace > 2L << 30)
                .Select(d => d.Name.TrimEnd('\\'))
                .ToList();
        }

        private static string Texto(ManagementObject o, string p) => o[p]?.ToString()?.Trim() ?? "";
        /// <summary>
        /// Any missing or unconvertible property reads as 0, never an exception, so the callers'
        /// arithmetic and switch expressions always get a number.
        /// </summary>
        private static double Numero(ManagementObject o, string p) { try { return Convert.ToDouble(o[p] ?? 0, System.Globalization.CultureInfo.InvariantCulture); } catch { return 0; } }
    }

    /// <summary>Un equipo visto en la red local: IP, nombre, MAC, tipo y detalle.</summary>
    public record Dispositivo(string IP, string Nombre, string Mac, string Tipo, string Detalle);
}
