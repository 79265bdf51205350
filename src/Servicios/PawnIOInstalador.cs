using System;
using System.Diagnostics;
using System.IO;

namespace KitRendimiento.Servicios;

/// <summary>Instala el driver PawnIO en modo silencioso.</summary>
public static class PawnIOInstalador
{
    /// <param name="Reiniciar">True si Windows pide reiniciar para dejarlo activo (código 3010).</param>
    public record Resultado(bool Ok, bool Reiniciar, string Mensaje);

    /// <summary>Extrae el instalador embebido y lo ejecuta en silencio ("-install -silent").</summary>
    public static Resultado Instalar()
    {
        // Checked before anything is extracted, so a non-admin run leaves nothing in the temp
        // folder.
        if (!App.EsAdmin)
            return new Resultado(false, false, "Para instalar el driver hay que abrir el programa como administrador.");

        string dir = Path.Combine(Path.GetTempPath(), "NexCore");
        string exe = Path.Combine(dir, "PawnIO_setup.exe");
        try
        {
            Directory.CreateDirectory(dir);
            using (Stream? s = typeof(PawnIOInstalador).Assembly.GetManifestResourceStream("PawnIO_setup.exe"))
            {
                if (s is null)
                    return new Resultado(false, false, "El instalador del driver no viene en esta versión del programa.");
                // FileMode.Create truncates any copy left behind by an earlier run that could not
                // delete it.
                using var f = new FileStream(exe, FileMode.Create, FileAccess.Write);
                s.CopyTo(f);
            }

            var psi = new ProcessStartInfo(exe, "-install -silent") { UseShellExecute = false, CreateNoWindow = true };
            using Process? p = Process.Start(psi);
            if (p is null)
                return new Resultado(false, false, "No se pudo iniciar el instalador del driver.");
            // 180_000 ms is 3 minutes, matching the timeout message.
            if (!p.WaitForExit(180_000))
            {
                try { p.Kill(); } catch { /* ya había terminado o no se deja cortar */ }
                return new Resultado(false, false, "El instalador del driver no respondió en 3 minutos.");
            }

            // Exit code 3010 counts as success; only the restart flag differs from code 0.
            return p.ExitCode switch
            {
                0    => new Resultado(true, false, "Driver PawnIO instalado."),
                3010 => new Resultado(true, true, "Driver PawnIO instalado. Reinicia el PC para terminar."),
                _    => new Resultado(false, false, $"El instalador del driver terminó con el código {p.ExitCode}."),
            };
        }
        catch (Exception ex)
        {
            // Every failure becomes a Resultado, so callers never receive an exception from this
            // method.
            return new Resultado(false, false, "No se pudo instalar el driver: " + ex.Message);
        }
        finally
        {
            // This also runs on the early returns, including when the resource is missing and no
            // file was written.
            try { File.Delete(exe); } catch { /* limpieza: si Windows todavía sostiene el archivo, queda en %TEMP% */ }
        }
    }
}
