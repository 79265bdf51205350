using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace KitRendimiento.Servicios;

/// <param name="FrecuenciasHz">Las frecuencias que el mouse ofrece.</param>
public record EstadoLogitech(string Nombre, int Dpi, int[] DpisPermitidos, int? FrecuenciaHz, int[] FrecuenciasHz);

/// <summary>
/// Lee y cambia el DPI y la tasa de sondeo del mouse Logitech, hablando HID++ 2.0 directamente por el
/// dispositivo HID dueño (sin pasar por G Hub).
///
/// Los pedidos pasan de uno en uno: cada uno espera su propia respuesta antes de seguir.
/// </summary>
public sealed class LogitechHidpp : IDisposable
{
    private readonly FileStream _hid;
    private readonly Dictionary<ushort, byte> _indices = [];

    private LogitechHidpp(FileStream hid) => _hid = hid;
    public void Dispose() => _hid.Dispose();

    #region Apertura: el dispositivo HID con control propio
    [DllImport("hid.dll")] static extern void HidD_GetHidGuid(out Guid guid);
    [DllImport("hid.dll")] static extern bool HidD_GetAttributes(SafeFileHandle h, ref HIDD_ATTRIBUTES a);
    [DllImport("hid.dll")] static extern bool HidD_GetPreparsedData(SafeFileHandle h, out nint datos);
    [DllImport("hid.dll")] static extern bool HidD_FreePreparsedData(nint datos);
    [DllImport("hid.dll")] static extern int HidP_GetCaps(nint datos, out HIDP_CAPS caps);
    [DllImport("setupapi.dll", SetLastError = true)] static extern nint SetupDiGetClassDevs(
        ref Guid g, nint e, nint h, int flags);
    [DllImport("setupapi.dll", SetLastError = true)] static extern bool SetupDiEnumDeviceInterfaces(
        nint set, nint info, ref Guid g, int i, ref SP_DEVICE_INTERFACE_DATA d);
    [DllImport("setupapi.dll", SetLastError = true, CharSet = CharSet.Unicode)] static extern bool SetupDiGetDeviceInterfaceDetail(
        nint set, ref SP_DEVICE_INTERFACE_DATA d, nint detalle, int largo, out int requerido, nint info);
    [DllImport("setupapi.dll")] static extern bool SetupDiDestroyDeviceInfoList(nint set);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern SafeFileHandle CreateFile(string nombre, uint acceso, uint compartir,
        nint seg, uint crear, uint flags, nint plantilla);

    /// <summary>Las rutas de los dispositivos HID conectados, todas.</summary>
    static IEnumerable<string> Rutas()
    {
        HidD_GetHidGuid(out Guid guid);
        // The flags are DIGCF_PRESENT | DIGCF_DEVICEINTERFACE, so only connected devices are
        // listed, by interface.
        nint set = SetupDiGetClassDevs(ref guid, 0, 0, 0x12);
        // INVALID_HANDLE_VALUE means no set was built; the sequence then ends empty.
        if (set == new nint(-1)) yield break;
        try
        {
            var d = new SP_DEVICE_INTERFACE_DATA { cbSize = Marshal.SizeOf<SP_DEVICE_INTERFACE_DATA>() };
            for (int i = 0; SetupDiEnumDeviceInterfaces(set, 0, ref guid, i, ref d); i++)
            {
                // This first call is expected to fail; it only reports the buffer size the detail
                // needs.
                SetupDiGetDeviceInterfaceDetail(set, ref d, 0, 0, out int necesario, 0);
                nint buffer = Marshal.AllocHGlobal(necesario);
                try
                {
                    // cbSize must be the fixed header size, 8 on 64-bit and 6 on 32-bit, not the
                    // buffer length, or the call rejects the buffer.
                    Marshal.WriteInt32(buffer, IntPtr.Size == 8 ? 8 : 6);   // tamaño de la cabecera
                    // The path string starts right after the 4-byte cbSize field.
                    if (SetupDiGetDeviceInterfaceDetail(set, ref d, buffer, necesario, out _, 0) &&
                        Marshal.PtrToStringUni(buffer + 4) is string ruta)
                        yield return ruta;
                }
                finally { Marshal.FreeHGlobal(buffer); }
            }
        }
        finally { SetupDiDestroyDeviceInfoList(set); }
    }

    /// <summary>
    /// Abre el dispositivo HID hermano del mouse, el que responde al protocolo del receptor.
    /// El mouse se identifica por su PID; el dispositivo dueño se reconoce por la página vendor
    /// y el informe largo de 20 bytes.
    /// </summary>
    public static LogitechHidpp? Abrir(string? pid = null)
    {
        foreach (string ruta in Rutas().Where(r => r.Contains("vid_046d", StringComparison.OrdinalIgnoreCase) &&
                  (pid == null || r.Contains("pid_" + pid, StringComparison.OrdinalIgnoreCase))))
        {
            // Read and write access with shared read/write, opening an existing device; overlapped
            // mode is required for the async FileStream below.
            var h = CreateFile(ruta, 0xC0000000, 3 /*LEER|ESCRIBIR*/, 0, 3, 0x40000000 /*OVERLAPPED*/, 0);
            if (h.IsInvalid) continue;
            // A handle that gives no preparsed data is closed and skipped so it does not leak.
            if (!HidD_GetPreparsedData(h, out nint datos)) { h.Dispose(); continue; }
            HidP_GetCaps(datos, out HIDP_CAPS caps);
            HidD_FreePreparsedData(datos);
            // El dispositivo de control: la página vendor y los 20 bytes del protocolo largo.
            if (caps.UsagePage == 0xFF00 && caps.OutputReportByteLength == 20)
                return new LogitechHidpp(new FileStream(h, FileAccess.ReadWrite, 20, isAsync: true));
            h.Dispose();
        }
        return null;
    }
    #endregion

    #region Protocolo
    const byte Largo = 0x11;   // los pedidos viajan en el informe de 20 bytes
    const byte Todos = 0xFF;   // destino: el receptor
    const byte Firma = 0x0A;   // distingue nuestras respuestas de las espontáneas

    const ushort Raiz = 0x0000, NombreDispositivo = 0x0005, DpiAjustable = 0x2201,
                 FrecuenciaReporte = 0x8060, EstadoBateria = 0x1000, BateriaUnificada = 0x1004;

    /// <summary>Un pedido y la respuesta del mouse, las dos de un golpe.</summary>
    async Task<byte[]> Llamar(byte indice, byte funcion, params byte[] parametros)
    {
        var pedido = new byte[20];
        pedido[0] = Largo; pedido[1] = Todos; pedido[2] = indice;
        // The high nibble carries the function and the low nibble a fixed tag, so the reply can be
        // matched to this request.
        pedido[3] = (byte)((funcion << 4) | Firma);
        // Parameters past 16 bytes are dropped silently, since the report has room for only 16
        // after the 4-byte header.
        Array.Copy(parametros, 0, pedido, 4, Math.Min(parametros.Length, 16));

        // One timeout covers both the write and every read, so a mouse that never answers cancels
        // the call after 1.5 s.
        using var paciencia = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        await _hid.WriteAsync(pedido, paciencia.Token);

        var respuesta = new byte[20];
        while (true)   // tolera interrupciones y eventos espontáneos de teclado/mouse
        {
            int n = await _hid.ReadAsync(respuesta, paciencia.Token);
            // Short reads and reports of another length id are ignored rather than treated as
            // errors.
            if (n < 5 || respuesta[0] != Largo) continue;
            // An error reply carries 0xFF where the index goes and the request index in the next
            // byte; the error code is at byte 5.
            if (respuesta[2] == Todos && respuesta[3] == indice)
                throw new InvalidOperationException($"El mouse rechazó la orden (error {respuesta[5]}).");
            if (respuesta[2] == indice && respuesta[3] == pedido[3])
                return respuesta[4..];
        }
    }

    /// <summary>El índice bajo el que el mouse guarda un servicio (pedirla una vez y recordarla).</summary>
    async Task<byte?> Indice(ushort funcion)
    {
        // Indices are cached per instance, so each service costs one root query at most.
        if (_indices.TryGetValue(funcion, out byte guardado)) return guardado;
        // Function 0 of the root feature takes the feature id high byte first and returns its
        // index.
        var r = await Llamar(0, 0x0, (byte)(funcion >> 8), (byte)funcion);
        if (r[0] == 0) return null;   // el servicio no existe en este mouse
        _indices[funcion] = r[0];
        return r[0];
    }
    #endregion

    #region Operaciones
    /// <summary>El nivel de batería, en porcentaje o por nivel.</summary>
    public async Task<string?> LeerBateria()
    {
        // Dos servicios: primero el unificado (porcentaje o nivel); si no, el antiguo, en porcentaje.
        if (await Indice(BateriaUnificada) is byte u)
        {
            var r = await Llamar(u, 0x1);
            // A value from 1 to 100 is a percentage; 0 means the device reports only a level in
            // the next byte.
            if (r[0] is > 0 and <= 100) return $"{r[0]} %";
            if (r[0] is 0) return r[1] switch { 1 => "crítica", 2 => "baja", 4 => "buena", 8 => "llena", _ => null };
        }
        if (await Indice(EstadoBateria) is byte e)
        {
            var r = await Llamar(e, 0x0);
            if (r[0] is > 0 and <= 100) return $"{r[0]} %";
        }
        return null;
    }

    public async Task<EstadoLogitech> Leer()
    {
        // Nombre del modelo, letra a letra.
        string nombre = "Mouse Logitech";
        if (await Indice(NombreDispositivo) is byte n)
        {
            var primera = await Llamar(n, 0x0);
            int largo = primera[0];
            var texto = new List<byte>();
            // Each call returns a chunk from the given offset; copying stops at a zero byte or at
            // the declared length.
            while (texto.Count < largo)
            {
                var r = await Llamar(n, 0x1, (byte)texto.Count);
                texto.AddRange(r.TakeWhile(b => b != 0).Take(largo - texto.Count));
            }
            nombre = Encoding.ASCII.GetString(texto.ToArray());
        }

        // DPI actual y la lista de DPIs que el sensor admite.
        int dpi = 0;
        int[] dpis = [];
        if (await Indice(DpiAjustable) is byte d)
        {
            var actual = await Llamar(d, 0x2, 0);
            // The DPI is big-endian in bytes 1 and 2, after the sensor number in byte 0.
            dpi = (actual[1] << 8) | actual[2];
            var lista = await Llamar(d, 0x1, 0);
            dpis = ListaDpi(lista);
        }

        // Frecuencia de sondeo actual y las que admite.
        int? hz = null;
        int[] frecuencias = [];
        if (await Indice(FrecuenciaReporte) is byte f)
        {
            int mascara = (await Llamar(f, 0x0))[0];
            // Bit n of the mask means a period of n+1 ms is supported; bit 0 gives 1000 Hz and bit
            // 7 gives 125 Hz.
            frecuencias = Enumerable.Range(1, 8).Where(ms => (mascara & (1 << (ms - 1))) != 0)
                                                .Select(ms => 1000 / ms).ToArray();
            byte ms = (await Llamar(f, 0x1))[0];
            // A zero period would divide by zero, so it leaves the rate unknown.
            hz = ms > 0 ? 1000 / ms : null;
        }

        return new EstadoLogitech(nombre, dpi, dpis, hz, frecuencias);
    }

    /// <summary>La lista de DPIs se manda codificada: a veces con pasos de un valor, y a veces,
    /// cuando el paso es constante, con un "paso" en el lugar de dos valores cualesquiera.</summary>
    static int[] ListaDpi(byte[] r)
    {
        var lista = new List<int>();
        // Values are big-endian pairs from byte 1; a zero value ends the list.
        for (int i = 1; i + 1 < r.Length; i += 2)
        {
            int valor = (r[i] << 8) | r[i + 1];
            if (valor == 0) break;
            // A value with the top three bits set is a step marker; the pair after it is the upper
            // limit, counted from the last listed value.
            if ((valor & 0xE000) == 0xE000 && lista.Count > 0 && i + 3 < r.Length)
            {
                int paso = valor & 0x1FFF;
                int hasta = (r[i + 2] << 8) | r[i + 3];
                // Example: 400 then step 0xE064 and limit 800 add 500, 600, 700 and 800. A zero
                // step adds nothing, which avoids an endless loop.
                for (int intermedio = lista[^1] + paso; intermedio <= hasta && paso > 0; intermedio += paso) lista.Add(intermedio);
                // Skips the limit pair, which has already been used.
                i += 2;
            }
            else lista.Add(valor);
        }
        // Duplicates and order are normalized, since a range limit may repeat a listed value.
        return lista.Distinct().Order().ToArray();
    }

    public async Task CambiarDpi(int dpi)
    {
        if (await Indice(DpiAjustable) is not byte d) throw new InvalidOperationException("Este mouse no permite cambiar el DPI.");
        // Sensor 0, then the DPI big-endian, matching the layout read back in Leer.
        await Llamar(d, 0x3, 0, (byte)(dpi >> 8), (byte)dpi);
    }

    public async Task CambiarFrecuencia(int hz)
    {
        if (await Indice(FrecuenciaReporte) is not byte f) throw new InvalidOperationException("Este mouse no permite cambiar la frecuencia.");
        // The rate is sent as a period in whole ms, so 1000 Hz gives 1 and 500 Hz gives 2; hz of 0
        // throws DivideByZeroException.
        await Llamar(f, 0x2, (byte)(1000 / hz));
    }
    #endregion

    #region Estructuras y firmas del sistema
    [StructLayout(LayoutKind.Sequential)]
    struct SP_DEVICE_INTERFACE_DATA { public int cbSize; public Guid InterfaceClassGuid; public int Flags; public nint Reserved; }

    [StructLayout(LayoutKind.Sequential)]
    struct HIDD_ATTRIBUTES { public int Size; public ushort VendorID, ProductID, VersionNumber; }

    [StructLayout(LayoutKind.Sequential)]
    struct HIDP_CAPS
    {
        public ushort Usage, UsagePage,
            InputReportByteLength, OutputReportByteLength, FeatureReportByteLength;
        /// <summary>
        /// The reserved block must stay exactly 17 ushorts so the following counts line up with the
        /// native struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 17)] public ushort[] Reserved;
        public ushort NumberLinkCollectionNodes,
            NumberInputButtonCaps, NumberInputValueCaps, NumberInputDataIndices,
            NumberOutputButtonCaps, NumberOutputValueCaps, NumberOutputDataIndices,
            NumberFeatureButtonCaps, NumberFeatureValueCaps, NumberFeatureDataIndices;
    }
    #endregion
}
