/*
 * Scans a local folder for duplicate files in known categories, and lists installed programs not
 * used for over ninety days. Duplicados enumerates files up to a count cap, then groups them by
 * size and then by SHA-256 hash under a total byte budget. It marks the result incomplete whenever
 * a limit, a vanished file or an access error cuts the work short. Programas reads per-user launch
 * times from the registry into a map from path to date. It then matches each installed application
 * against that map, by its icon executable or by its install folder.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;

namespace KitRendimiento.Servicios;
public static class RevisionEspacio
{
  /// <summary>
  /// Category names mapped to the extensions they cover; each extension must appear only once,
  /// because Duplicados inverts this into a dictionary that throws on a repeated key.
  /// </summary>
  private static readonly Dictionary<string, string[]> Tipos = new()
  {
    ["Excel"] = [".xlsx", ".xls", ".xlsm", ".csv", ".ods"],
    ["Word"] = [".docx", ".doc", ".docm", ".odt", ".rtf"],
    ["Documentos"] = [".pdf", ".txt", ".pptx", ".ppt", ".odf"],
    ["Videos"] = [".mp4", ".mkv", ".webm", ".mov", ".avi", ".wmv", ".m4v"],
    ["Imágenes"] = [".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".heic", ".tiff"],
    ["Programas e instaladores"] = [".exe", ".msi", ".msix", ".appx"],
    ["Comprimidos"] = [".zip", ".rar", ".7z", ".gz", ".tar", ".bz2"]
  };

  public static RevisionDuplicados Duplicados(string carpeta, CancellationToken cancelar)
  {
    var raiz = new DirectoryInfo(carpeta);
    // Rejects network paths that start with two backslashes, and any drive that is not fixed, such
    // as a removable or network drive.
    if (raiz.FullName.StartsWith(@"\\", StringComparison.Ordinal) || new DriveInfo(raiz.Root.FullName).DriveType != DriveType.Fixed)
      throw new InvalidOperationException("Elige una carpeta en una unidad local.");
    // Walks from the chosen folder up to its root, so a link or offline folder anywhere in the
    // ancestry is refused, not just at the leaf.
    for (var parte = raiz; parte is not null; parte = parte.Parent)
      if ((parte.Attributes & (FileAttributes.ReparsePoint | FileAttributes.Offline)) != 0)
        throw new InvalidOperationException("Elige una carpeta local que no sea un enlace ni esté sin conexión.");
    var buscadas = Tipos.SelectMany(t => t.Value.Select(e => (e, t.Key))).ToDictionary(t => t.e, t => t.Key, StringComparer.OrdinalIgnoreCase);
    var candidatos = new List<ArchivoDuplicado>();
    // Skips hidden, system, link and offline entries during the walk, and passes over folders it
    // cannot open without failing.
    var opciones = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MaxRecursionDepth = 30, AttributesToSkip = FileAttributes.Hidden | FileAttributes.System | FileAttributes.ReparsePoint | FileAttributes.Offline };
    var leidos = 0; var incompleto = false;
    foreach (var archivo in raiz.EnumerateFiles("*", opciones))
    {
      cancelar.ThrowIfCancellationRequested();
      // Stops after 50,000 files; the count is clamped back so the reported number equals the cap
      // rather than one more.
      if (++leidos > 50000) { leidos = 50000; incompleto = true; break; }
      // Empty files are ignored, so zero-byte files never form a duplicate group; reading Length
      // can fail if the file vanished after enumeration.
      try { if (buscadas.TryGetValue(archivo.Extension, out var tipo) && archivo.Length > 0) candidatos.Add(new ArchivoDuplicado(archivo.FullName, tipo, archivo.Length)); }
      catch (Exception e) when (e is IOException or UnauthorizedAccessException) { incompleto = true; }
    }
    var grupos = new List<ArchivoDuplicado[]>();
    long bytesLeidos = 0;
    // Only sizes shared by at least two files can hold duplicates; the smallest sizes go first, so
    // the byte budget covers as many groups as possible.
    foreach (var porTamaño in candidatos.GroupBy(f => f.Bytes).Where(g => g.Skip(1).Any()).OrderBy(g => g.Key))
    {
      var porHash = new Dictionary<string, List<ArchivoDuplicado>>();
      foreach (var f in porTamaño)
      {
        cancelar.ThrowIfCancellationRequested();
        // Budget of 20 GiB hashed in total, written as a subtraction so the sum cannot overflow;
        // with 19 GiB already read, a 2 GiB file exceeds the remaining 1 GiB and ends this size
        // group.
        if (f.Bytes > 20L * 1024 * 1024 * 1024 - bytesLeidos) { incompleto = true; break; }
        try
        {
          using var flujo = new FileStream(f.Ruta, FileMode.Open, FileAccess.Read, FileShare.Read);
          // A file whose length changed since enumeration is skipped, because it no longer belongs
          // to its size group.
          if (flujo.Length != f.Bytes) { incompleto = true; continue; } bytesLeidos += f.Bytes;
          // Blocks on the async hash so the method stays synchronous while still honouring
          // cancellation.
          var hash = Convert.ToHexString(SHA256.HashDataAsync(flujo, cancelar).AsTask().GetAwaiter().GetResult());
          if (!porHash.TryGetValue(hash, out var g)) porHash[hash] = g = [];
          g.Add(f);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { incompleto = true; }
      }
      // Keeps only hashes shared by two or more files of the same size.
      grupos.AddRange(porHash.Values.Where(g => g.Count > 1).Select(g => g.ToArray()));
    }
    // Largest files come first, and groups are numbered from 1 in that order.
    return new(grupos.OrderByDescending(g => g[0].Bytes).Select((g, i) => new GrupoDuplicado(i + 1, g)).ToArray(), leidos, incompleto);
  }

  public static UsoPrograma[] Programas()
  {
    var uso = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
    using var explorer = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\UserAssist");
    foreach (var clave in explorer?.GetSubKeyNames() ?? [])
    {
      using var conteo = explorer.OpenSubKey(clave + @"\Count");
      foreach (var codificado in conteo?.GetValueNames() ?? [])
        if (conteo.GetValue(codificado) is byte[] valor && valor.Length >= 72)
        {
          // Value names have their letters rotated 13 places to give a path, and then a leading
          // known-folder identifier is expanded.
          var ruta = ResolverCarpetaConocida(new string(codificado.Select(ch => ch is >= 'A' and <= 'Z' ? (char)('A' + (ch - 'A' + 13) % 26) : ch is >= 'a' and <= 'z' ? (char)('a' + (ch - 'a' + 13) % 26) : ch).ToArray()));
          if (!Path.IsPathFullyQualified(ruta) || !ruta.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) continue;
          // Reads an 8-byte little-endian FILETIME at offset 60, which the 72-byte minimum
          // guarantees is present; zero, negative and future times are dropped.
          var filetime = BinaryPrimitives.ReadInt64LittleEndian(valor.AsSpan(60, 8));
          if (filetime <= 0 || filetime > DateTime.UtcNow.ToFileTimeUtc()) continue;
          var fecha = DateTime.FromFileTimeUtc(filetime);
          // Keeps the latest time when several entries resolve to the same path.
          if (!uso.TryGetValue(ruta, out var anterior) || fecha > anterior) uso[ruta] = fecha;
        }
    }
    // Keeps applications never seen, or last seen more than 90 days ago. Dated ones are listed
    // oldest first, then undated ones, with ties broken by name.
    return Aplicaciones.Leer().Select(app =>
    {
      var ruta = Environment.ExpandEnvironmentVariables(app.Carpeta).Trim().Trim('"').TrimEnd(Path.DirectorySeparatorChar);
      // Takes the executable from the registered icon, optionally quoted and followed by an icon
      // index; for "C:\App\a.exe",0 the captured group is C:\App\a.exe.
      var propio = Regex.Match(Environment.ExpandEnvironmentVariables(app.IconoRegistrado ?? "").Trim(), @"^""?([^""]+?\.exe)""?(?:,\s*-?\d+)?$", RegexOptions.IgnoreCase);
      var exacto = propio.Success && uso.TryGetValue(propio.Groups[1].Value, out var registroExacto) ? registroExacto : (DateTime?)null;
      // Without a usable install folder, or when that folder is the Program Files root itself,
      // only the exact match counts, because a prefix search would credit every program under that
      // root.
      if (string.IsNullOrWhiteSpace(Path.GetFileName(ruta)) || !Path.IsPathFullyQualified(ruta) || ruta.Equals(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), StringComparison.OrdinalIgnoreCase) || ruta.Equals(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), StringComparison.OrdinalIgnoreCase)) return new UsoPrograma(app, exacto);
      // Latest time of any executable beneath the folder; null when none match.
      var aproximado = uso.Where(p => p.Key.StartsWith(ruta + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)).Select(p => (DateTime?)p.Value).Max();
      // Uses the later of the two times; a comparison with null is false, so a missing approximate
      // time yields the exact one and vice versa.
      return new UsoPrograma(app, aproximado > exacto || exacto is null ? aproximado : exacto);
    }).Where(p => !p.UltimoRegistro.HasValue || p.UltimoRegistro < DateTime.UtcNow.AddDays(-90))
      .OrderBy(p => !p.UltimoRegistro.HasValue).ThenBy(p => p.UltimoRegistro)
      .ThenBy(p => p.Aplicacion.Nombre, StringComparer.CurrentCultureIgnoreCase).ToArray();
  }

  private static string ResolverCarpetaConocida(string ruta)
  {
    // Only paths that begin with a braced 38-character identifier followed by a backslash are
    // candidates; others come back unchanged.
    if (ruta.Length < 39 || ruta[0] != '{' || ruta[38] != '\\') return ruta;
    Environment.SpecialFolder? carpeta = ruta[..38].ToUpperInvariant() switch
    {
      "{905E63B6-C1BF-494E-B29C-65B732D3D21A}" => Environment.SpecialFolder.ProgramFiles,
      "{7C5A40EF-A0FB-4BFC-874A-C0F2E0B9FA8E}" => Environment.SpecialFolder.ProgramFilesX86,
      "{F1B32785-6FBA-4FCF-9D55-7B8E7F157091}" => Environment.SpecialFolder.LocalApplicationData,
      "{B4BFCC3A-DB2C-424C-B029-7FE99A87C641}" => Environment.SpecialFolder.DesktopDirectory,
      _ => null
    };
    // Replaces the identifier with that folder's current path, so identifier\App\x.exe becomes the
    // mapped folder joined with App\x.exe; unknown identifiers leave the path as it is.
    return carpeta is null ? ruta : Path.Combine(Environment.GetFolderPath(carpeta.Value), ruta[39..]);
  }
}
