/*
 * Locates NPC GLB models under StreamingAssets/Npcs, either loose on disk or through
 * ModelosEmpaquetados, and packs the chosen file into one int. ResolverIdGlb picks that int, and
 * UrlDesdeIdArchivo or RutaDesdeIdArchivo turn it back into a URL or a disk path. A positive value
 * means {id}.glb, a negative one tipo_{n}.glb, IdArchivoDefault means default.glb, int.MinValue
 * means tipo_0.glb, and 0 means nothing was found. A sorted list of numeric ids is built lazily
 * and kept for the whole run, alongside a map from type to the last id resolved for it.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Modelos 3D de NPCs desde StreamingAssets.
/// Archivo: StreamingAssets/Npcs/{id_npc}.glb (ej. 7.glb).
/// </summary>
public static class NpcLocalAssets
{
    public const string Carpeta = "Npcs";
    public const string ArchivoDefault = "default.glb";
    /// <summary>
    /// Marker for default.glb; it is negative so it fits in the same int as the encoded tipo files.
    /// </summary>
    public const int IdArchivoDefault = -100000;

    /// <summary>
    /// Ruta en disco dentro de StreamingAssets/Npcs.
    /// </summary>
    public static string RutaDisco(string nombreArchivo)
    {
        return Path.Combine(Application.streamingAssetsPath, Carpeta, nombreArchivo);
    }

    /// <summary>
    /// URL file:// para UnityWebRequest.
    /// </summary>
    public static string UrlArchivo(string nombreArchivo)
    {
        string ruta = RutaDisco(nombreArchivo).Replace('\\', '/');
        if (ruta.Contains("://"))
            return ruta;
        return "file:///" + ruta.TrimStart('/');
    }

    public static string UrlGlb(int id)
    {
        return UrlArchivo(id + ".glb");
    }

    /// <summary>Existe {id}.glb en disco o empaquetado.</summary>
    public static bool ExisteGlb(int id)
    {
        // Ids below 1 never name a file, so no lookup is made for them.
        if (id < 1) return false;
        // The packaged set is checked before the loose file on disk.
        if (ModelosEmpaquetados.Existe(Carpeta, id + ".glb")) return true;
        return File.Exists(RutaDisco(id + ".glb"));
    }

    /// <summary>Busca un archivo exacto en Npcs/.</summary>
    public static bool ExisteArchivo(string nombreArchivo)
    {
        if (string.IsNullOrEmpty(nombreArchivo)) return false;
        if (ModelosEmpaquetados.Existe(Carpeta, nombreArchivo.Replace('\\', '/'))) return true;
        return File.Exists(RutaDisco(nombreArchivo));
    }

    /// <summary>
    /// Resuelve el GLB de un NPC: propio, por tipo_npc o, si no hay ninguno, el predeterminado.
    /// </summary>
    public static int ResolverIdGlb(int npcId, int tipoNpc)
    {
        // The cached list must exist before the fallbacks below index into it.
        AsegurarListaGlbs();
        if (npcId > 0 && ExisteGlb(npcId))
        {
            if (tipoNpc > 0)
            {
                // Remembers this id for the type, so a later NPC of the same type without its own
                // file can reuse it.
                _glbPorTipo[tipoNpc] = npcId;
            }

            return npcId;
        }

        if (tipoNpc > 0)
        {
            // A type-specific file wins over the remembered mapping and comes back as the negated
            // type.
            if (ExisteArchivo($"tipo_{tipoNpc}.glb")) return -tipoNpc;
            if (_glbPorTipo.TryGetValue(tipoNpc, out int mapped) && mapped > 0 && ExisteGlb(mapped))
                return mapped;

            // Positional fallback: type n takes the n-th smallest id, e.g. ids [3,7,9] with tipo 2
            // gives 7. A type larger than the count drops to the default.
            if (_idsGlb != null && tipoNpc <= _idsGlb.Count)
                return _idsGlb[tipoNpc - 1];
        }

        return ResolverGlbPredeterminado();
    }

    public static int ResolverGlbPredeterminado()
    {
        AsegurarListaGlbs();
        if (ExisteArchivo(ArchivoDefault)) return IdArchivoDefault;
        // int.MinValue stands for tipo_0.glb, because the negation of 0 would be 0, which means
        // none.
        if (ExisteArchivo("tipo_0.glb")) return int.MinValue;
        if (_idsGlb != null && _idsGlb.Count > 0) return _idsGlb[0];
        return 0;
    }

    public static bool TieneGlbPara(int npcId, int tipoNpc)
    {
        // Zero is the only result meaning no model was found.
        return ResolverIdGlb(npcId, tipoNpc) != 0;
    }

    public static string UrlGlbResuelto(int npcId, int tipoNpc)
    {
        return UrlDesdeIdArchivo(ResolverIdGlb(npcId, tipoNpc));
    }

    public static string RutaDiscoGlbResuelto(int npcId, int tipoNpc)
    {
        return RutaDesdeIdArchivo(ResolverIdGlb(npcId, tipoNpc));
    }

    public static string UrlDesdeIdArchivo(int id)
    {
        // The two special markers must be tested before the general negative case; negating
        // int.MinValue would overflow.
        if (id == IdArchivoDefault)
            return UrlArchivo(ArchivoDefault);
        if (id == int.MinValue)
            return UrlArchivo("tipo_0.glb");
        if (id < 0)
            return UrlArchivo($"tipo_{(-id)}.glb");
        if (id > 0)
            return UrlGlb(id);
        // An empty string signals that no file was resolved.
        return "";
    }

    public static string RutaDesdeIdArchivo(int id)
    {
        if (id == IdArchivoDefault)
            return RutaDisco(ArchivoDefault);
        if (id == int.MinValue)
            return RutaDisco("tipo_0.glb");
        if (id < 0)
            return RutaDisco($"tipo_{(-id)}.glb");
        if (id > 0)
            return RutaDisco(id + ".glb");
        return "";
    }

    /// <summary>Lista ids NPC con archivo {id}.glb en Npcs (disco o empaquetado).</summary>
    public static List<int> ListarIdsGlb()
    {
        AsegurarListaGlbs();
        // Returns a copy, so callers cannot change the shared cache.
        return _idsGlb != null ? new List<int>(_idsGlb) : new List<int>();
    }

    /// <summary>Lista tipos con archivo tipo_{n}.glb en la carpeta Npcs.</summary>
    public static List<int> ListarTiposGlb()
    {
        var tipos = new List<int>();
        string dir = Path.Combine(Application.streamingAssetsPath, Carpeta);
        if (Directory.Exists(dir))
        {
            foreach (string archivo in Directory.GetFiles(dir, "tipo_*.glb"))
            {
                string nombre = Path.GetFileNameWithoutExtension(archivo);
                if (!nombre.StartsWith("tipo_", System.StringComparison.OrdinalIgnoreCase)) continue;
                // Substring(5) skips the tipo_ prefix, and a type found both on disk and in the
                // package is added only once.
                if (int.TryParse(nombre.Substring(5), out int tipo) && tipo > 0 && !tipos.Contains(tipo))
                    tipos.Add(tipo);
            }
        }

        foreach (string nombre in ModelosEmpaquetados.ListarArchivos(Carpeta))
        {
            string baseName = Path.GetFileNameWithoutExtension(nombre);
            if (!baseName.StartsWith("tipo_", System.StringComparison.OrdinalIgnoreCase)) continue;
            if (int.TryParse(baseName.Substring(5), out int tipo) && tipo > 0 && !tipos.Contains(tipo))
                tipos.Add(tipo);
        }

        tipos.Sort();
        return tipos;
    }

    private static readonly Dictionary<int, int> _glbPorTipo = new Dictionary<int, int>();
    private static List<int> _idsGlb;
    private static bool _listaGlbLista;

    private static void AsegurarListaGlbs()
    {
        // The list is built once per run, so files added afterwards are not seen.
        if (_listaGlbLista && _idsGlb != null)
            return;

        _listaGlbLista = true;
        _idsGlb = new List<int>();
        string dir = Path.Combine(Application.streamingAssetsPath, Carpeta);
        if (Directory.Exists(dir))
        {
            foreach (string archivo in Directory.GetFiles(dir, "*.glb"))
            {
                string nombre = Path.GetFileNameWithoutExtension(archivo);
                // Tipo files are skipped, so only purely numeric names count as NPC ids.
                if (nombre.StartsWith("tipo_", System.StringComparison.OrdinalIgnoreCase)) continue;
                if (int.TryParse(nombre, out int id) && id > 0 && !_idsGlb.Contains(id))
                    _idsGlb.Add(id);
            }
        }

        foreach (string archivo in ModelosEmpaquetados.ListarArchivos(Carpeta))
        {
            string nombre = Path.GetFileNameWithoutExtension(archivo);
            if (nombre.StartsWith("tipo_", System.StringComparison.OrdinalIgnoreCase)) continue;
            if (int.TryParse(nombre, out int id) && id > 0 && !_idsGlb.Contains(id))
                _idsGlb.Add(id);
        }

        // Sorting fixes the order that the positional fallback and the default choice rely on.
        _idsGlb.Sort();
    }
}
