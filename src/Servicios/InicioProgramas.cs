/*
 * Gathers the programs that run at sign-in and switches them on or off. It reads the per-user and
 * machine-wide Run registry keys, the 32-bit view on 64-bit systems, the two startup folders and
 * the startup tasks of packaged apps. Each registry or folder entry is paired with a binary
 * approval value under the StartupApproved key in the same hive, in a subkey named after the
 * entry's category. Agregar reads that value and Cambiar writes it, so both must agree on how its
 * first byte is laid out. Package tasks instead carry a State DWORD under the current user's app
 * data key. Describir turns each raw command into a readable name and purpose.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace KitRendimiento.Servicios;

public static partial class Inicio
{
    /// <summary>
    /// Shared prefix for the Run keys and for the approvals key below.
    /// </summary>
    private const string Windows = @"Software\Microsoft\Windows\CurrentVersion";
    /// <summary>
    /// Approval values live under this key plus a category subkey (Run, Run32 or StartupFolder), in
    /// the same hive as the entry they describe.
    /// </summary>
    private const string Aprobaciones = Windows + @"\Explorer\StartupApproved";
    /// <summary>
    /// Opened only under HKEY_CURRENT_USER, both when reading and when writing, so package tasks
    /// are listed as per-user.
    /// </summary>
    private const string Paquetes = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";

    public static List<ProgramaInicio> Leer()
    {
        var programas = new List<ProgramaInicio>();
        // The same path is read from both hives and paraTodos picks which one. With category Run,
        // the approvals are looked up under StartupApproved\Run of that same hive.
        LeerRegistro(Windows + @"\Run", "Run", false, "Tu usuario", programas);
        LeerRegistro(Windows + @"\Run", "Run", true, "Todos los usuarios", programas);

        // On a 64-bit OS, AbrirRaiz opens the 64-bit view, so 32-bit entries have to be read
        // through their WOW6432Node path explicitly. They get their own approvals category, Run32.
        if (Environment.Is64BitOperatingSystem)
            LeerRegistro(@"Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Run",
                "Run32", true, "Todos los usuarios (32 bits)", programas);

        LeerCarpeta(Environment.SpecialFolder.Startup, false, "Inicio de tu usuario", programas);
        LeerCarpeta(Environment.SpecialFolder.CommonStartup, true, "Inicio de todos los usuarios", programas);
        LeerPaquetes(programas);

        // Sources are merged without removing duplicates, then sorted by name, ignoring case under
        // the current culture.
        return [.. programas.OrderBy(p => p.Nombre, StringComparer.CurrentCultureIgnoreCase)];
    }

    public static void Cambiar(ProgramaInicio programa, bool activo)
    {
        // Entries marked as not changeable are refused, with their own restriction text as the
        // exception message.
        if (!programa.PuedeCambiar)
            throw new InvalidOperationException(programa.Restriccion);

        if (programa.Categoria == "Paquete")
        {
            // The entry name is the family\task pair built in LeerPaquetes, so it reopens exactly
            // that subkey. A task removed since the read throws instead of being recreated.
            using var paquete = Registry.CurrentUser.OpenSubKey(Paquetes + @"\" + programa.Nombre, true)
                ?? throw new InvalidOperationException("La app ya no tiene esa tarea de inicio.");
            // Writes 2 to enable and 1 to disable; LeerPaquetes reads both as set by the user, not
            // imposed by policy.
            paquete.SetValue("State", activo ? 2 : 1, RegistryValueKind.DWord);
            return;
        }

        using var raiz = AbrirRaiz(programa.ParaTodos);
        // CreateSubKey creates the category key when it does not exist yet, so the first change in
        // a category still succeeds.
        using var aprobaciones = raiz.CreateSubKey(Aprobaciones + @"\" + programa.Categoria);
        // Twelve-byte approval record: byte 0 holds the state and bytes 4 to 11 hold a timestamp.
        // Agregar only tests bit 0 of byte 0, so 2 (even) reads back as enabled and 3 (odd) as
        // disabled.
        var datos = new byte[12];
        datos[0] = activo ? (byte)2 : (byte)3;
        // Only disabling stamps the current UTC time, as a little-endian FILETIME at offset 4;
        // enabling leaves those bytes unset.
        if (!activo)
            BinaryPrimitives.WriteInt64LittleEndian(datos.AsSpan(4), DateTime.UtcNow.ToFileTimeUtc());
        // The value is named after the entry (the value name for Run keys, the file name for
        // startup folders), replacing any earlier record.
        aprobaciones.SetValue(programa.Nombre, datos, RegistryValueKind.Binary);
    }

    /// <summary>
    /// Forcing the 64-bit view on a 64-bit OS keeps a 32-bit process from being redirected to
    /// WOW6432Node. Callers dispose the returned key.
    /// </summary>
    private static RegistryKey AbrirRaiz(bool paraTodos) => RegistryKey.OpenBaseKey(
        paraTodos ? RegistryHive.LocalMachine : RegistryHive.CurrentUser,
        Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Default);


    private static void LeerRegistro(string ruta, string categoria, bool paraTodos,
        string origen, List<ProgramaInicio> programas)
    {
        using var raiz = AbrirRaiz(paraTodos);
        using var entrada = raiz.OpenSubKey(ruta);
        // A missing Run key adds nothing instead of failing.
        if (entrada == null) return;
        // Skips the unnamed default value. Environment variables stay unexpanded here because
        // Describir expands them later. Values that are not strings arrive as a null command.
        Agregar(
            from n in entrada.GetValueNames()
            where n.Length > 0
            select (n, entrada.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string),
            categoria, paraTodos, origen, programas);
    }

    /// <summary>
    /// Tareas de inicio de las apps de la Tienda: cada una es una subclave
    /// &lt;familia&gt;\&lt;TaskId&gt; con su DWORD State (0 y 1 apagada, 2 encendida, 3 y 4 impuestas
    /// por directiva), la misma que Cambiar escribe.
    /// </summary>
    private static void LeerPaquetes(List<ProgramaInicio> programas)
    {
        using var raiz = Registry.CurrentUser.OpenSubKey(Paquetes);
        if (raiz == null) return;
        // Created lazily, on the first task that has a State, so a user with no package tasks
        // never creates a package manager.
        PackageManager? gestor = null;
        foreach (var familia in raiz.GetSubKeyNames())
        {
            using var paquete = raiz.OpenSubKey(familia);
            foreach (var tarea in paquete?.GetSubKeyNames() ?? [])
            {
                using var clave = paquete!.OpenSubKey(tarea);
                // Other subkeys of the package hold no State and are not startup tasks.
                if (clave?.GetValue("State") is not int estado) continue;
                gestor ??= new PackageManager();
                var (titulo, archivo) = DatosPaquete(gestor, familia, tarea);
                // The family\task name is what Cambiar reopens. State 2 or 4 counts as running at
                // sign-in, and 3 or 4 marks the task as set by policy. Package tasks are always
                // listed as per-user.
                programas.Add(new ProgramaInicio(familia + @"\" + tarea, "Apps de la Tienda", estado is 2 or 4, false,
                    "Paquete", titulo, "", archivo) { PorDirectiva = estado is 3 or 4 });
            }
        }
    }

    /// <summary>
    /// Builds a display name and executable file name for a package task in fallback steps; any
    /// failure keeps whatever was gathered so far.
    /// </summary>
    private static (string Nombre, string Descripcion) DatosPaquete(
        PackageManager gestor, string familia, string tarea)
    {
        // Fallback name taken from the family string: the text before the first underscore, then
        // the part after its last dot. For example, Vendor.Tool_abc123 gives Vendor.Tool and then
        // Tool.
        var candidato = familia.Split('_')[0];
        var nombre = candidato.Contains('.')
            ? candidato[(candidato.LastIndexOf('.') + 1)..] : candidato;
        var descripcion = "";
        try
        {
            // Takes the first installed package of that family. If there is none, the fallback
            // name and an empty description are returned.
            var paquete = gestor.FindPackagesForUser("", familia).FirstOrDefault();
            if (paquete == null) return (nombre, descripcion);
            // A failing DisplayName read is ignored so the manifest can still supply the
            // executable.
            try { if (!string.IsNullOrWhiteSpace(paquete.DisplayName)) nombre = paquete.DisplayName; }
            catch (Exception ex) when (ex is COMException or ArgumentException) { }

            var manifiesto = Path.Combine(paquete.InstalledLocation.Path, "AppxManifest.xml");
            if (File.Exists(manifiesto))
            {
                var documento = XDocument.Load(manifiesto);
                // Matches by local name, so the manifest's XML namespaces do not matter. The
                // TaskId must equal the registry subkey name.
                var declaracion = documento.Descendants().FirstOrDefault(e =>
                    e.Name.LocalName == "StartupTask" &&
                    (string?)e.Attribute("TaskId") == tarea);
                // The executable comes from the task's parent element, or else from the nearest
                // enclosing Application element; only its file name is kept.
                var ejecutable = (string?)declaracion?.Parent?.Attribute("Executable")
                    ?? (string?)declaracion?.Ancestors()
                        .FirstOrDefault(e => e.Name.LocalName == "Application")?.Attribute("Executable");
                if (ejecutable != null) descripcion = Path.GetFileName(ejecutable);
            }
        }
        catch (Exception ex) when (ex is COMException or IOException or
            UnauthorizedAccessException or XmlException or ArgumentException) { }
        return (nombre, descripcion);
    }
    private static void LeerCarpeta(Environment.SpecialFolder especial, bool paraTodos,
        string origen, List<ProgramaInicio> programas)
    {
        var carpeta = Environment.GetFolderPath(especial);
        // A startup folder that does not exist adds nothing.
        if (!Directory.Exists(carpeta)) return;
        // Skips hidden and system files, including desktop.ini. Each file's name keys its approval
        // value, and its full path stands in as the command.
        Agregar(
            new DirectoryInfo(carpeta).EnumerateFiles()
                .Where(f => (f.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0 &&
                    !f.Name.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase))
                .Select(f => (f.Name, f.FullName)),
            "StartupFolder", paraTodos, origen, programas);
    }

    private static void Agregar(
        IEnumerable<(string Nombre, string? Comando)> entradas, string categoria,
        bool paraTodos, string origen, List<ProgramaInicio> programas)
    {
        using var raiz = AbrirRaiz(paraTodos);
        // Null when the category key is missing; every entry is then treated as enabled.
        using var aprobaciones = raiz.OpenSubKey(Aprobaciones + @"\" + categoria);
        foreach (var (nombre, comando) in entradas)
        {
            // Enabled unless the approval value is a non-empty byte array with bit 0 of byte 0
            // set. A first byte of 02 means enabled, 03 means disabled, and a missing or empty
            // value counts as enabled.
            var activo = aprobaciones?.GetValue(nombre) is not byte[] datos ||
                datos.Length == 0 || (datos[0] & 1) == 0;
            var (descripcion, funcion, ejecutable) = Describir(nombre, comando, categoria);
            programas.Add(new ProgramaInicio(
                nombre, origen, activo, paraTodos, categoria, descripcion, funcion, ejecutable));
        }
    }

    private static (string Descripcion, string Funcion, string Ejecutable) Describir(
        string nombre, string? comando, string categoria)
    {
        // A null command becomes empty, so the checks below simply find no executable.
        var objetivo = Environment.ExpandEnvironmentVariables(comando ?? "").Trim();
        // Run values are command lines and need parsing; startup-folder entries are already a file
        // path.
        if (categoria != "StartupFolder")
        {
            // Takes a quoted path ending in .exe, or an unquoted one up to the first .exe followed
            // by whitespace or the end. For "C:\App Dir\tool.exe" -min, group 1 holds C:\App
            // Dir\tool.exe; for C:\Tools\tool.exe /s, group 2 holds C:\Tools\tool.exe.
            var coincidencia = Regex.Match(objetivo,
                @"^(?:""([^""]+\.exe)""|(.+?\.exe)(?=\s|$))",
                RegexOptions.IgnoreCase);
            // Only one group can match, so joining both yields the path. With no .exe the target
            // becomes empty and no executable name is reported.
            objetivo = coincidencia.Success
                ? coincidencia.Groups[1].Value + coincidencia.Groups[2].Value
                : "";
        }

        var ejecutable = Path.GetFileName(objetivo);
        // Fixed descriptions for a few entries, keyed by the lower-cased value name or executable
        // file name. The empty pair means nothing matched.
        var conocido = (nombre.ToLowerInvariant(), ejecutable.ToLowerInvariant()) switch
        {
            ("securityhealth", _) => ("Seguridad de Windows",
                "Muestra el estado y las alertas de seguridad en la barra de tareas."),
            ("battle.net", _) => ("Battle.net",
                "Abre el cliente de Blizzard al iniciar sesión. Puedes abrirlo manualmente para jugar o actualizar."),
            ("discord", _) => ("Discord",
                "Abre Discord en segundo plano para recibir mensajes y notificaciones al iniciar sesión."),
            ("lghub", _) or (_, "lghub.exe") => ("Logitech G HUB",
                "Carga la configuración de periféricos Logitech. Los perfiles por aplicación pueden depender de que G HUB esté abierto."),
            ("intel® graphics software", _) => ("Intel Graphics Software",
                "Abre la utilidad de gráficos de Intel. Puede dejar de mostrar su icono o sus avisos si desactivas el inicio."),
            (_, "chrome.exe") when nombre.StartsWith("GoogleChromeAutoLaunch",
                StringComparison.OrdinalIgnoreCase) => ("Google Chrome",
                "Permite que Chrome se ejecute en segundo plano al iniciar sesión."),
            (_, "onedrive.exe") => ("Microsoft OneDrive",
                "Inicia la sincronización de archivos. Si lo desactivas aquí, la sincronización puede esperar hasta que abras OneDrive."),
            _ => ("", ""),
        };

        if (conocido.Item1.Length > 0) return (conocido.Item1, conocido.Item2, ejecutable);
        try
        {
            // File metadata is read only for an existing .exe given as an absolute path on a fixed
            // local drive. Relative, network and removable targets, and startup-folder shortcuts,
            // go straight to the generic text.
            if (objetivo.Length >= 3 && char.IsAsciiLetter(objetivo[0]) && objetivo[1] == ':' &&
                objetivo[2] == '\\' &&
                new DriveInfo(objetivo[..3]).DriveType == DriveType.Fixed &&
                File.Exists(objetivo) &&
                string.Equals(Path.GetExtension(objetivo), ".exe", StringComparison.OrdinalIgnoreCase))
            {
                var info = FileVersionInfo.GetVersionInfo(objetivo);
                // The product name falls back to the entry name, and the reported publisher is
                // appended to the description when present.
                var producto = string.IsNullOrWhiteSpace(info.ProductName) ? nombre : info.ProductName.Trim();
                var descripcion = string.IsNullOrWhiteSpace(info.FileDescription)
                    ? "El archivo no informa su función." : info.FileDescription.Trim();
                if (!string.IsNullOrWhiteSpace(info.CompanyName))
                    descripcion += " · Editor informado: " + info.CompanyName.Trim();
                return (producto, descripcion, ejecutable);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or
            ArgumentException or Win32Exception) { }
        // Reached when nothing identified the target or reading its metadata failed.
        return (nombre,
            "Función sin identificar. Revisa el nombre y el archivo antes de desactivar este programa.",
            ejecutable);
    }
}
