namespace KitRendimiento.Servicios;

/// <summary>Textos cortos en español para tamaños, duraciones y lecturas de sensores.</summary>
public static class Formato
{
    /// <summary>1536 da "1.5 KB": unidades de 1024, como las muestra Windows.</summary>
    public static string Bytes(long bytes)
    {
        string[] unidades = ["B", "KB", "MB", "GB", "TB"];
        double valor = bytes;
        var i = 0;
        while (Math.Abs(valor) >= 1024 && i < unidades.Length - 1) { valor /= 1024; i++; }
        return i == 0 ? $"{bytes} B" : $"{valor:0.#} {unidades[i]}";
    }

    /// <summary>45.2 da "45.2 s" y 95 da "1 min 35 s": desde un minuto se redondea al segundo antes de separar.</summary>
    public static string Duracion(double segundos)
    {
        if (segundos < 60) return $"{segundos:0.#} s";
        var enteros = (long)Math.Round(segundos);
        return $"{enteros / 60} min {enteros % 60} s";
    }

    /// <summary>Tiempos largos, como el encendido: "2 días 3 h", "3 h 20 min", "12 min".</summary>
    public static string Duracion(TimeSpan t)
        => t.TotalDays >= 1 ? $"{t.Days} {(t.Days == 1 ? "día" : "días")} {t.Hours} h"
         : t.TotalHours >= 1 ? $"{t.Hours} h {t.Minutes} min"
         : $"{t.Minutes} min";

    /// <summary>El valor de un sensor con la unidad de su tipo; sin lectura, "—".</summary>
    public static string Valor(string tipo, float? v) => v is not { } x ? "—" : tipo switch
    {
        "Temperature" => $"{x:0}°C",
        "Load" or "Control" or "Level" => $"{x:0} %",
        "Power" => $"{x:0.0} W",
        "Clock" => $"{x:0} MHz",
        "Fan" => $"{x:0} RPM",
        "Voltage" => $"{x:0.000} V",
        "Current" => $"{x:0.00} A",
        "Frequency" => $"{x:0} Hz",
        "Flow" => $"{x:0} L/h",
        "Data" => $"{x:0.0} GB",
        "SmallData" => $"{x:0} MB",
        "Throughput" => Bytes((long)x) + "/s",
        _ => $"{x:0.##}",
    };

    static readonly string[] OrdenTipos = ["Temperature", "Load", "Clock", "Power", "Fan", "Control", "Voltage",
        "Current", "Data", "SmallData", "Throughput", "Level", "Frequency", "Flow", "Factor"];

    /// <summary>Orden de los tipos dentro de un grupo: temperaturas primero; lo desconocido al final.</summary>
    public static int Orden(string tipo) => Array.IndexOf(OrdenTipos, tipo) is var i and >= 0 ? i : OrdenTipos.Length;

    public static string Tipo(string tipo) => tipo switch
    {
        "Temperature" => "Temperatura",
        "Load" => "Uso",
        "Clock" or "Frequency" => "Frecuencia",
        "Power" => "Consumo",
        "Fan" => "Ventilador",
        "Control" => "Control de ventilador",
        "Voltage" => "Voltaje",
        "Current" => "Corriente",
        "Data" or "SmallData" => "Datos",
        "Throughput" => "Transferencia",
        "Level" => "Nivel",
        "Flow" => "Caudal",
        _ => tipo,
    };

    /// <summary>El nombre del grupo que usa GrupoSensores.Icono para elegir el icono.</summary>
    public static string Hardware(string? tipo) => tipo switch
    {
        "Cpu" => "Procesador",
        "Memory" => "Memoria",
        "Storage" => "Disco",
        "Battery" => "Batería",
        "Psu" => "Fuente de poder",
        "Network" => "Red",
        "Cooler" => "Refrigeración",
        "Motherboard" => "Placa madre",
        "SuperIO" => "Placa madre (sensores)",
        "EmbeddedController" => "Controlador del notebook",
        "GpuNvidia" or "GpuAmd" or "GpuIntel" => "Tarjeta de video",
        _ => "Otros",
    };
}
