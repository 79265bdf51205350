using System.Runtime.InteropServices;

namespace KitRendimiento.Servicios;

public static class Memoria
{
    const int SystemMemoryListInformation = 80;
    const int MemoryPurgeStandbyList = 4;

    [StructLayout(LayoutKind.Sequential)]
    struct MEMORYSTATUSEX
    {
        public uint dwLength;
        public uint dwMemoryLoad;
        public ulong ullTotalPhys;
        public ulong ullAvailPhys;
        public ulong ullTotalPageFile;
        public ulong ullAvailPageFile;
        public ulong ullTotalVirtual;
        public ulong ullAvailVirtual;
        public ulong ullAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX estado);

    [DllImport("psapi.dll", SetLastError = true)]
    static extern bool EmptyWorkingSet(nint proceso);

    [DllImport("ntdll.dll")]
    static extern int NtSetSystemInformation(int clase, ref int datos, int largo);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool OpenProcessToken(nint proceso, uint acceso, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool LookupPrivilegeValue(string? sistema, string nombre, out LUID luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    static extern bool AdjustTokenPrivileges(nint token, bool desactivarTodos,
        ref TOKEN_PRIVILEGES nuevo, int largo, nint previo, nint largoPrevio);

    [DllImport("kernel32.dll")]
    static extern bool CloseHandle(nint h);

    [StructLayout(LayoutKind.Sequential)]
    struct LUID { public uint Low; public int High; }

    [StructLayout(LayoutKind.Sequential)]
    struct TOKEN_PRIVILEGES { public uint Count; public LUID Luid; public uint Attributes; }

    /// <summary>
    /// Returns load percentage, total and available physical bytes; if the query fails all three
    /// are zero, so a load of zero can also mean failure.
    /// </summary>
    public static (double Porcentaje, long TotalBytes, long LibreBytes) Estado()
    {
        // The API rejects the structure unless dwLength holds its size, so it is set before the
        // call.
        var e = new MEMORYSTATUSEX { dwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        return GlobalMemoryStatusEx(ref e)
            ? (e.dwMemoryLoad, (long)e.ullTotalPhys, (long)e.ullAvailPhys)
            : (0, 0, 0);
    }

    static bool VaciarEnEspera()
    {
        int comando = MemoryPurgeStandbyList;
        return NtSetSystemInformation(SystemMemoryListInformation, ref comando, sizeof(int)) == 0;
    }

    static bool ActivarPrivilegio(string nombre)
    {
        if (!OpenProcessToken(System.Diagnostics.Process.GetCurrentProcess().Handle, 0x0028, out var token))
            return false;
        try
        {
            if (!LookupPrivilegeValue(null, nombre, out var luid))
                return false;
            var tp = new TOKEN_PRIVILEGES { Count = 1, Luid = luid, Attributes = 2 };
            // AdjustTokenPrivileges arroja ERROR_NOT_ALL_ASSIGNED (1300) cuando
            // la cuenta no posee el privilegio; no es un fallo, pero ese valor
            // es el indicador real de activación parcial.
            return AdjustTokenPrivileges(token, false, ref tp, 0, 0, 0) && Marshal.GetLastWin32Error() == 0;
        }
        finally { CloseHandle(token); }
    }

    /// <summary>
    /// Saca de la RAM lo que cada proceso no está usando (vuelve a cargarlo si lo necesita) y, como
    /// administrador, vacía la lista en espera. Mide la memoria disponible antes y después.
    /// </summary>
    public static Liberacion LiberarAhora()
    {
        var (_, total, antes) = Estado();
        int procesos = 0;
        foreach (var proceso in System.Diagnostics.Process.GetProcesses())
        {
            using var _ = proceso;
            // Los procesos del sistema y de otras cuentas no se dejan abrir; se saltan.
            try { if (EmptyWorkingSet(proceso.Handle)) procesos++; }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
        }
        // Vaciar la lista en espera pide este privilegio, que solo tiene un administrador.
        bool enEspera = ActivarPrivilegio("SeProfileSingleProcessPrivilege") && VaciarEnEspera();
        var (_, _, despues) = Estado();
        return new Liberacion(antes, despues, total, procesos, enEspera);
    }

    /// <summary>
    /// Lists at most 30 windowed user programs, largest working set first; an empty array when none
    /// qualify.
    /// </summary>
    public static AplicacionAbierta[] Leer()
    {
        using var actual = System.Diagnostics.Process.GetCurrentProcess();
        var apps = new List<AplicacionAbierta>();
        foreach (var proceso in System.Diagnostics.Process.GetProcesses())
        {
            // Disposes every enumerated process, including those skipped by continue.
            using var _ = proceso;
            try
            {
                if (!EsAplicacion(proceso, actual))
                    continue;
                apps.Add(new AplicacionAbierta(
                    proceso.Id,
                    proceso.StartTime,
                    proceso.MainWindowTitle,
                    proceso.WorkingSet64));
            }
            catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception)
            {
                // El proceso no expone tiempo de inicio o ya terminó entre la
                // enumeración y la lectura de sus atributos.
            }
        }
        return [.. apps.OrderByDescending(x => x.Bytes).Take(30)];
    }

    /// <summary>
    /// Excludes this tool, other sessions, processes without a titled main window or readable path,
    /// and anything under the Windows folder or this tool's folder.
    /// </summary>
    static bool EsAplicacion(System.Diagnostics.Process proceso, System.Diagnostics.Process actual)
    {
        if (proceso.Id == actual.Id
            || proceso.SessionId != actual.SessionId
            || proceso.MainWindowHandle == nint.Zero
            || string.IsNullOrWhiteSpace(proceso.MainWindowTitle))
            return false;

        var ruta = RutaProceso.De(proceso);
        // The trailing separator keeps a sibling folder from matching: C:\WindowsApps\x.exe is not
        // excluded by C:\Windows\.
        var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows)
            + System.IO.Path.DirectorySeparatorChar;
        return ruta is not null
            && !ruta.StartsWith(windows, StringComparison.OrdinalIgnoreCase)
            && !ruta.StartsWith(AppContext.BaseDirectory, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True means the process exited within five seconds or no process with that id exists.
    /// </summary>
    public static async Task<bool> SolicitarCierre(AplicacionAbierta aplicacion)
    {
        try
        {
            using var proceso = System.Diagnostics.Process.GetProcessById(aplicacion.Id);
            using var actual = System.Diagnostics.Process.GetCurrentProcess();
            // Matching the start time keeps a reused process id from closing another program; the
            // filter is rechecked because the window may have gone since listing.
            if (proceso.StartTime != aplicacion.Abierta
                || !EsAplicacion(proceso, actual)
                || !proceso.CloseMainWindow())
                return false;
            // CloseMainWindow only posts the request, so a program showing a save prompt can
            // outlast the wait, which then returns false.
            using var espera = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await proceso.WaitForExitAsync(espera.Token);
            return true;
        }
        catch (ArgumentException)
        {
            // Una aplicación ya terminada no necesita ajuste adicional.
            return true;
        }
        catch (Exception ex) when (ex is OperationCanceledException or InvalidOperationException or System.ComponentModel.Win32Exception)
        {
            // Si no existe ventana principal o no responde, la aplicación conserva su decisión de guardar.
            return false;
        }
    }
}
