// Sustituto de LibreHardwareMonitor (LibreHardwareMonitor.Hardware), que NuGet no sirve aquí.
// La biblioteca real lee los sensores con un driver de kernel; este sustituto no lee hardware:
// Computer.Hardware queda vacío y las vistas de sensores y ventiladores lo dicen con su propio código.
// Solo tiene los miembros que llama src/Servicios/Sensores.cs.
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware;

public enum HardwareType { Motherboard, SuperIO, Cpu, Memory, GpuNvidia, GpuAmd, GpuIntel, Storage, Network, Cooler, EmbeddedController, Psu, Battery }

public enum SensorType { Voltage, Current, Power, Clock, Temperature, Load, Frequency, Fan, Flow, Control, Level, Factor, Data, SmallData, Throughput }

public enum ControlMode { Undefined, Software, Default }

public class Identifier
{
    private readonly string _ruta;
    public Identifier(params string[] partes) => _ruta = "/" + string.Join("/", partes);
    public override string ToString() => _ruta;
}

public interface IControl
{
    ControlMode ControlMode { get; }
    float MinSoftwareValue { get; }
    float MaxSoftwareValue { get; }
    void SetSoftware(float valor);
    void SetDefault();
}

public interface ISensor
{
    string Name { get; }
    SensorType SensorType { get; }
    float? Value { get; }
    float? Min { get; }
    float? Max { get; }
    Identifier Identifier { get; }
    IControl? Control { get; }
}

public interface IHardware
{
    string Name { get; }
    HardwareType HardwareType { get; }
    ISensor[] Sensors { get; }
    IHardware[] SubHardware { get; }
    void Update();
}

public class Computer
{
    public bool IsCpuEnabled { get; set; }
    public bool IsGpuEnabled { get; set; }
    public bool IsMemoryEnabled { get; set; }
    public bool IsMotherboardEnabled { get; set; }
    public bool IsStorageEnabled { get; set; }
    public bool IsControllerEnabled { get; set; }
    public bool IsBatteryEnabled { get; set; }

    /// <summary>El hardware encontrado: sin driver de sensores no hay ninguno.</summary>
    public IList<IHardware> Hardware { get; } = new List<IHardware>();

    public void Open() { }
    public void Close() => Hardware.Clear();
}
