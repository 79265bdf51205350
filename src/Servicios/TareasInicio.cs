/*
 * Lists the Windows Task Scheduler tasks that start at boot or logon, and lets an administrator
 * enable or disable those judged to belong to installed non-Microsoft software. Leer connects
 * through the Schedule.Service COM object and walks the folder tree from the root with Visitar.
 * LeerTarea turns each task's XML into a TareaInicio and drops tasks without an enabled boot or
 * logon trigger. Cambiar reconnects and rereads the same task, and flips Enabled only if it still
 * matches the caller's snapshot. Every COM object obtained is released in a finally block.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Linq;

namespace KitRendimiento.Servicios;

/// <summary>
/// Lee las tareas programadas de arranque mediante Task Scheduler 2.0 y
/// conmuta sólo las de aplicaciones instaladas ajenas a Windows. Nunca crea tareas ni
/// cambia su autor.
/// </summary>
public static partial class TareasInicio
{
    public static List<TareaInicio> Leer()
    {
        dynamic servicio = Conectar();
        try
        {
            var tareas = new List<TareaInicio>();
            Visitar(servicio.GetFolder("\\"), tareas);
            // Tasks that can be changed come first; within each group, names are sorted
            // case-insensitively in the current culture.
            return tareas.OrderByDescending(t => t.PuedeCambiar)
                .ThenBy(t => t.Nombre, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
        finally { Marshal.FinalReleaseComObject(servicio); }
    }

    public static void Cambiar(TareaInicio original, bool activa)
    {
        // The admin check runs before any COM object is created, so a refused call allocates
        // nothing.
        if (!App.EsAdmin) throw new InvalidOperationException("Se requieren permisos de administrador.");

        dynamic servicio = Conectar();
        try
        {
            // Splits the stored path at its last backslash: "\Vendor\Updater" gives 7, so folder
            // "\Vendor" and task "Updater". A root task "\Updater" gives 0, so the folder must be
            // "\" itself rather than an empty string.
            int separador = original.Ruta.LastIndexOf(Path.DirectorySeparatorChar);
            dynamic carpeta = servicio.GetFolder(separador == 0 ? "\\" : original.Ruta[..separador]);
            try
            {
                dynamic tarea = carpeta.GetTask(original.Ruta[(separador + 1)..]);
                try
                {
                    TareaInicio? actual = LeerTarea(tarea);
                    // The task is reread and compared with the list entry by full XML and by
                    // enabled state. Any edit made since Leer, or a task that no longer qualifies,
                    // aborts the change instead of toggling something the user never saw.
                    if (actual is null || !actual.PuedeCambiar || actual.Definicion != original.Definicion || actual.Activa != original.Activa)
                        throw new InvalidOperationException("La tarea cambió o está protegida. Actualiza la lista.");
                    tarea.Enabled = activa;
                    // Reads Enabled back, so a write that Windows silently ignored is reported as
                    // a failure.
                    if ((bool)tarea.Enabled != activa) throw new InvalidOperationException("Windows no confirmó el cambio.");
                }
                finally { Marshal.FinalReleaseComObject(tarea); }
            }
            finally { Marshal.FinalReleaseComObject(carpeta); }
        }
        finally { Marshal.FinalReleaseComObject(servicio); }
    }

    /// <summary>
    /// Lee las tareas de una carpeta del Programador y de sus subcarpetas. Suelta cada objeto COM
    /// al terminar con él, también la carpeta recibida.
    /// </summary>
    private static void Visitar(dynamic carpeta, List<TareaInicio> tareas)
    {
        try
        {
            // 1 = TASK_ENUM_HIDDEN: hidden tasks can start with Windows too. The collections are
            // 1-based.
            dynamic lista = carpeta.GetTasks(1);
            try
            {
                // Count is read on every pass and cast because the collection comes through
                // dynamic.
                for (int i = 1; i <= (int)lista.Count; i++)
                {
                    dynamic tarea = lista[i];
                    // A task Windows won't let this user read is skipped; the rest are still listed.
                    try { if (LeerTarea(tarea) is TareaInicio leida) tareas.Add(leida); }
                    catch (Exception e) when (e is COMException or UnauthorizedAccessException or System.Xml.XmlException) { }
                    finally { Marshal.FinalReleaseComObject(tarea); }
                }
            }
            finally { Marshal.FinalReleaseComObject(lista); }

            // Subfolders are recursed into one by one; a folder that cannot be opened skips only
            // its own branch.
            dynamic subcarpetas = carpeta.GetFolders(0);
            try
            {
                for (int i = 1; i <= (int)subcarpetas.Count; i++)
                {
                    // Visitar releases the subfolder itself.
                    try { Visitar(subcarpetas[i], tareas); }
                    catch (Exception e) when (e is COMException or UnauthorizedAccessException) { }
                }
            }
            finally { Marshal.FinalReleaseComObject(subcarpetas); }
        }
        finally { Marshal.FinalReleaseComObject(carpeta); }
    }

    private static dynamic Conectar()
    {
        // With throwOnError true, a missing ProgID throws here, so tipo is non-null below.
        Type? tipo = Type.GetTypeFromProgID("Schedule.Service", throwOnError: true);
        dynamic servicio = Activator.CreateInstance(tipo!)!;
        // If Connect fails, the new instance is released before rethrowing, because the caller
        // never receives it to release.
        try { servicio.Connect(); return servicio; }
        catch { Marshal.FinalReleaseComObject(servicio); throw; }
    }

    private static TareaInicio? LeerTarea(dynamic tarea)
    {
        var xml = XElement.Parse((string)tarea.Xml);
        XNamespace ns = xml.Name.Namespace;
        // A trigger counts unless its Enabled child is "false" or "0"; a missing Enabled counts as
        // enabled, and a missing Triggers element yields an empty list.
        var desencadenadores = xml.Element(ns + "Triggers")?.Elements()
            .Where(e => (string?)e.Element(ns + "Enabled") is not ("false" or "0")).ToList() ?? [];
        bool arranque = desencadenadores.Any(e => e.Name.LocalName == "BootTrigger");
        bool inicioSesion = desencadenadores.Any(e => e.Name.LocalName == "LogonTrigger");
        if (!arranque && !inicioSesion) return null;

        string desencadenadorNombre = arranque && inicioSesion ? "Al arrancar Windows y al iniciar sesión"
            : arranque ? "Al arrancar Windows" : "Al iniciar sesión";
        // Other trigger kinds and any Delay element only add notes to the label; they do not
        // exclude the task.
        if (desencadenadores.Any(e => e.Name.LocalName is not ("BootTrigger" or "LogonTrigger")))
            desencadenadorNombre += " · tiene otros desencadenadores";
        if (desencadenadores.Any(e => e.Element(ns + "Delay") is not null))
            desencadenadorNombre += " · con retraso configurado";

        XElement? infoRegistro = xml.Element(ns + "RegistrationInfo");
        string autor = (string?)infoRegistro?.Element(ns + "Author") ?? "";
        List<XElement> acciones = xml.Element(ns + "Actions")?.Elements().ToList() ?? [];
        // Actions without a Command get a fixed label, one for ComHandler and another for the
        // rest, so every action appears in the joined text.
        var ejecutables = acciones.Select(a => (string?)a.Element(ns + "Command") ??
            (a.Name.LocalName == "ComHandler" ? "Componente de Windows o de una aplicación" : "Acción sin ejecutable visible"));
        string comando = string.Join(" · ", ejecutables);
        string ruta = (string)tarea.Path;
        // The executable's company is looked up only when the sole action is Exec; with several
        // actions, editorEjecutable stays null and the task is read-only.
        string? editorEjecutable = acciones.Count == 1 && acciones[0].Name.LocalName == "Exec"
            ? EmpresaInstalada(comando) : null;
        // Writable needs all four checks to pass. Any task under \Microsoft\, with a Microsoft
        // author, with no identifiable company, or with a Microsoft company stays read-only.
        bool escribible = !ruta.StartsWith(
            @"\Microsoft\", StringComparison.OrdinalIgnoreCase) &&
            !autor.Contains("Microsoft", StringComparison.OrdinalIgnoreCase) &&
            editorEjecutable is not null &&
            !editorEjecutable.Contains("Microsoft", StringComparison.OrdinalIgnoreCase);
        string motivo = !escribible ? "Solo lectura · tarea del sistema o de origen no identificado"
            : App.EsAdmin ? "" : "Necesita administrador para cambiar";
        // An author starting with "$(" is treated as unresolved and shown as "no indicado", as is
        // an empty one.
        string editor = autor.Length == 0 || autor.StartsWith("$(", StringComparison.Ordinal)
            ? "no indicado" : autor;
        string editorDetalle = $"Autor de la tarea: {editor}";
        if (editorEjecutable is not null) editorDetalle += $" · Empresa indicada por el ejecutable: {editorEjecutable}";
        string descripcion = (string?)infoRegistro?.Element(ns + "Description") ?? "";
        if (descripcion.StartsWith("$(", StringComparison.Ordinal)) descripcion = "";

        // PuedeCambiar needs both a writable task and admin rights. The compact XML serves as the
        // snapshot that Cambiar compares.
        return new TareaInicio(
            ruta,
            (string)tarea.Name,
            editorDetalle,
            comando,
            desencadenadorNombre,
            descripcion,
            (bool)tarea.Enabled,
            motivo,
            escribible && App.EsAdmin,
            xml.ToString(SaveOptions.DisableFormatting));
    }

    private static string? EmpresaInstalada(string comando)
    {
        string ruta = Environment.ExpandEnvironmentVariables(comando).Trim('"');
        // Empty folder paths are filtered out so that an empty root cannot turn into a bare
        // separator prefix.
        IEnumerable<string> raices = new[]
        {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86),
        }.Where(p => p.Length > 0);
        // Only fully qualified paths ending in .exe, after variable expansion and quote trimming,
        // are considered.
        if (!Path.IsPathFullyQualified(ruta) || !ruta.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return null;
        try
        {
            // GetFullPath collapses ".." segments, so "C:\Program Files\..\Temp\x.exe" fails the
            // root test. Appending the separator keeps a sibling such as "C:\Program Files Extra"
            // from matching.
            ruta = Path.GetFullPath(ruta);
            if (!raices.Any(p => ruta.StartsWith(p + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))) return null;
            string? empresa = FileVersionInfo.GetVersionInfo(ruta).CompanyName;
            // A blank company name gives null, which makes the task read-only.
            return string.IsNullOrWhiteSpace(empresa) ? null : empresa;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException) { return null; }
    }
}
