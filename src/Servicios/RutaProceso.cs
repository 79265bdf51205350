/*
 * Gets a process's full executable path through kernel32, opening the process with limited query
 * rights and closing the handle afterwards; returns null when the process cannot be opened or the
 * query fails.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
namespace KitRendimiento.Servicios;
public static class RutaProceso
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(uint acceso, bool heredar, int pid);
    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern bool QueryFullProcessImageName(nint h, int flags, StringBuilder ruta, ref int largo);
    public static string? De(int pid)
    {
        var h = OpenProcess(0x1000, false, pid); // solo consulta
        if (h == 0) return null;
        try
        {
            // The size goes in as the buffer capacity and comes back as the number of characters
            // written.
            var sb = new StringBuilder(1024); int n = sb.Capacity;
            return QueryFullProcessImageName(h, 0, sb, ref n) ? sb.ToString() : null;
        }
        finally { CloseHandle(h); }
    }
    public static string? De(Process p) => De(p.Id);
}
