/*
 * Holds the tunable settings of one boss event (minions, boss, design raffle, event ammo, event
 * chests) as a Unity-serializable object that is saved to and loaded from JSON files in a folder
 * under the persistent data path. FromJson first fills the object with JsonUtility, then parses
 * the same text again with SimpleJSON and overlays fields that may arrive in camelCase or
 * snake_case. The overlay runs only when one of a few marker keys is present, and it creates a
 * default instance if JsonUtility failed. Saving assigns a GUID id when none is set and uses it as
 * the file name, which CargarDesdeArchivo and ListarIdsGuardados read back.
 */
using System;
using System.IO;
using UnityEngine;
using SimpleJSON;

/// <summary>
/// Definición completa de un evento jefe. Puede editarse en el inspector
/// o cargarse desde JSON (runtime, persistido en Application.persistentDataPath).
/// </summary>
[Serializable]
public class DefinicionEventoJefe
{
    // === Identificación ===
    public string id;
    public string nombreEvento = "Asalto al capitán";

    [Tooltip("Nombre del hijo bajo Mapas, o * / vacío = todos los mapas (un jefe por mapa tras los esbirros).")]
    public string mapa = "*";

    // === Tiempos ===
    public int duracionSegundos = 120;

    // === Esbirros (ayudantes) ===
    public int cantidadAyudantes = 8;
    public string nombreAyudante = "Esbirro";
    public int ayudanteHp = 120;
    public int ayudanteDanio = 40;
    [Tooltip("Segundos entre disparos del esbirro.")]
    public float ayudanteIntervaloSeg = 3f;
    [Tooltip("Velocidad de patrulla del esbirro. NPC normal ≈ 0.65.")]
    public float ayudanteVelocidad = 0.65f;
    public int ayudanteOroMin = 15;
    public int ayudanteOroMax = 35;
    public int ayudanteExp = 3;
    public int ayudantePel;
    public int ayudantePerlasMin;
    public int ayudantePerlasMax;

    // === Jefe ===
    [Tooltip("Hundidos acumulados en el mapa para que salga el jefe.")]
    public int esbirrosParaJefe = 100;
    public string nombreJefe = "Capitán Jefe";
    public int jefeHp = 5000;
    public int jefeDanio = 80;
    [Tooltip("Segundos entre disparos del jefe.")]
    public float jefeIntervaloSeg = 2f;
    [Tooltip("Velocidad de patrulla del jefe. NPC normal ≈ 0.65.")]
    public float jefeVelocidad = 0.65f;
    public int jefeOroMin = 300;
    public int jefeOroMax = 600;
    public int jefeExp = 80;
    public int jefePel;
    public int jefePerlasMin;
    public int jefePerlasMax;

    // === Sorteo de diseño visual al morir el jefe (opcional, por evento) ===
    [Tooltip("Jefes de evento muertos en la sesión del servidor antes de poder tirar el sorteo de diseño.")]
    public int jefesMuertosMinimosParaSorteoDiseño = 1;
    [Tooltip("1 = en cada jefe elegible; 2 = cada 2 jefes; 3 = cada 3… (tras el mínimo).")]
    public int cadaXJefesSorteoDiseño = 1;
    [Tooltip("0 = sin sorteo de diseño. 1–5 = ID visual élite (astillero).")]
    public int eliteVisualSorteoId = 0;
    [Range(0f, 100f)]
    public float probabilidadDiseñoUltimoGolpePct = 0f;
    [Range(0f, 100f)]
    public float probabilidadDiseñoMayorDanioPct = 0f;

    // === NPC ayudante y jefe del evento ===
    [Tooltip("ID de tipos_bala. 0 = ninguna (el extra no se aplica por munición).")]
    public int balaEventoTipoId = 0;
    [Tooltip("Solo si el jugador dispara la bala de evento (balaEventoTipoId): multiplicador extra de daño contra NPC del evento (ayudante/jefe).")]
    public float multiplicadorBalaVsNpcEvento = 2f;
    public int ayudanteNpcId;
    public int jefeNpcId;

    // === URLs de modelo / visual de NPCs del evento ===
    public string ayudanteSpriteUrl = "";
    public string jefeSpriteUrl = "";
    // URL del modelo del esbirro.
    public string ayudanteModeloUrl = "";
    // URL del modelo del jefe.
    public string jefeModeloUrl = "";
    // Fechas (string para simplicidad de JSON)
    public string inicioEn = "";
    public string finEn = "";

    // Tipo visual custom para esbirro y jefe del evento
    [Tooltip("tipoNPC visual del esbirro. 0 = default.")]
    public int ayudanteTipoVisual = 1;
    [Tooltip("tipoNPC visual del jefe.")]
    public int jefeTipoVisual = 2;

    // === Cofres de evento (sprite + reemplazo de cofres normales/brillos en el mapa) ===
    [Tooltip("Fracción de cofres normales que se sustituyen por cofres de evento (0 = ninguno).")]
    [Range(0f, 1f)]
    public float porcentajeCofresEvento = 0f;
    [Tooltip("Fracción de brillos que se quitan para poner cofres de evento en su lugar.")]
    [Range(0f, 1f)]
    public float porcentajeBrillosEvento = 0f;
    public string cofreEventoSpriteUrl = "";

    [Tooltip("Fracción de NPC normales del mapa que se eliminan al iniciar (0 = ninguno, 1 = todos los normales).")]
    [Range(0f, 1f)]
    public float porcentajeReducirNormales = 0.35f;

    // === Serialización ===
    public string ToJson() => JsonUtility.ToJson(this, true);

    /// <summary>
    /// Returns null for blank text, or when JsonUtility throws and no marker key is found. For
    /// example, {"cantidad_ayudantes": 12} leaves cantidadAyudantes at 8 after JsonUtility, because
    /// it matches field names only, and the overlay then sets it to 12.
    /// </summary>
    public static DefinicionEventoJefe FromJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;
        DefinicionEventoJefe cfg = null;
        // The exception is swallowed so that malformed or partial text can still be read by
        // SimpleJSON below.
        try { cfg = JsonUtility.FromJson<DefinicionEventoJefe>(json); } catch { cfg = null; }

        // Campos opcionales del servidor desde el mismo JSON (SimpleJSON).
        JSONNode n = null;
        try { n = JSON.Parse(json); } catch { n = null; }
        if (n != null && !n.IsNull)
        {
            // Only these keys trigger the overlay. A JSON carrying only, say, ayudante_modelo_url
            // or esbirros_para_jefe skips it, so snake_case values like those are not applied.
            bool hayCamposNpcEvento = n["nombreEvento"] != null || n["cantidadAyudantes"] != null
                || n["cantidad_ayudantes"] != null || n["balaEventoTipoId"] != null
                || n["bala_evento_tipo_id"] != null || n["multiplicadorBalaVsNpcEvento"] != null
                || n["porcentajeCofresEvento"] != null || n["porcentaje_cofres_evento"] != null;
            if (hayCamposNpcEvento)
            {
                // When JsonUtility failed, every field not overlaid keeps its declared default.
                if (cfg == null)
                    cfg = new DefinicionEventoJefe();
                OverlaySimpleJson(cfg, n);
            }
        }
        return cfg;
    }

    /// <summary>Campos del evento jefe que suelen usar camelCase o snake_case.</summary>
    private static void OverlaySimpleJson(DefinicionEventoJefe cfg, JSONNode n)
    {
        // Each field changes only when its key is present, and the camelCase key wins over the
        // snake_case one.
        if (cfg == null || n == null || n.IsNull) return;
        if (n["balaEventoTipoId"] != null || n["bala_evento_tipo_id"] != null)
            cfg.balaEventoTipoId = LeerIntJson(n, "balaEventoTipoId", "bala_evento_tipo_id");
        // A missing key gives NaN and is skipped. Values at or below 0.01 are ignored, and
        // anything else is raised to at least 1, so 0.5 becomes 1 and 3 stays 3.
        float mult = LeerFloatJson(n, "multiplicadorBalaVsNpcEvento", "multiplicador_bala_vs_evento");
        if (!float.IsNaN(mult) && mult > 0.01f)
            cfg.multiplicadorBalaVsNpcEvento = Mathf.Max(1f, mult);
        if (n["ayudanteVelocidad"] != null) cfg.ayudanteVelocidad = n["ayudanteVelocidad"].AsFloat;
        if (n["jefeVelocidad"] != null) cfg.jefeVelocidad = n["jefeVelocidad"].AsFloat;
        if (n["ayudanteDanio"] != null) cfg.ayudanteDanio = n["ayudanteDanio"].AsInt;
        if (n["ayudanteIntervaloSeg"] != null) cfg.ayudanteIntervaloSeg = n["ayudanteIntervaloSeg"].AsFloat;
        if (n["jefeDanio"] != null) cfg.jefeDanio = n["jefeDanio"].AsInt;
        if (n["jefeIntervaloSeg"] != null) cfg.jefeIntervaloSeg = n["jefeIntervaloSeg"].AsFloat;
        if (n["esbirrosParaJefe"] != null) cfg.esbirrosParaJefe = n["esbirrosParaJefe"].AsInt;
        else if (n["esbirros_para_jefe"] != null) cfg.esbirrosParaJefe = n["esbirros_para_jefe"].AsInt;
        // A result of 0 means absent or zero, and negatives are also skipped, so the count can
        // only be replaced by a positive number.
        int cantEsbirros = LeerIntJson(n, "cantidadAyudantes", "cantidad_ayudantes");
        if (cantEsbirros > 0) cfg.cantidadAyudantes = cantEsbirros;
        float pctCofres = LeerFloatJson(n, "porcentajeCofresEvento", "porcentaje_cofres_evento");
        // Range limits only the inspector, so a value from JSON such as 1.5 is stored as given.
        if (!float.IsNaN(pctCofres)) cfg.porcentajeCofresEvento = pctCofres;
        float pctBrillos = LeerFloatJson(n, "porcentajeBrillosEvento", "porcentaje_brillos_evento");
        if (!float.IsNaN(pctBrillos)) cfg.porcentajeBrillosEvento = pctBrillos;
        // The ?? "" keeps the field non-null even if Value yields null.
        if (n["ayudanteModeloUrl"] != null) cfg.ayudanteModeloUrl = n["ayudanteModeloUrl"].Value ?? "";
        else if (n["ayudante_modelo_url"] != null) cfg.ayudanteModeloUrl = n["ayudante_modelo_url"].Value ?? "";
        if (n["jefeModeloUrl"] != null) cfg.jefeModeloUrl = n["jefeModeloUrl"].Value ?? "";
        else if (n["jefe_modelo_url"] != null) cfg.jefeModeloUrl = n["jefe_modelo_url"].Value ?? "";
    }

    /// <summary>
    /// Returns 0 when neither key exists, which callers cannot tell apart from an explicit 0. That
    /// is why the bala id checks key presence before calling.
    /// </summary>
    private static int LeerIntJson(JSONNode n, string camel, string snake)
    {
        if (n == null) return 0;
        if (n[camel] != null) return n[camel].AsInt;
        if (n[snake] != null) return n[snake].AsInt;
        return 0;
    }

    /// <summary>
    /// NaN serves as the "not present" result, because 0 is a valid percentage.
    /// </summary>
    private static float LeerFloatJson(JSONNode n, string camel, string snake)
    {
        if (n == null) return float.NaN;
        if (n[camel] != null) return n[camel].AsFloat;
        if (n[snake] != null) return n[snake].AsFloat;
        return float.NaN;
    }

    // === Persistencia en disco ===
    public static string CarpetaGuardado()
    {
        // The folder is created if missing on every call, so callers always receive an existing
        // path.
        string ruta = Path.Combine(Application.persistentDataPath, "eventos_jefe");
        if (!Directory.Exists(ruta)) Directory.CreateDirectory(ruta);
        return ruta;
    }

    public void AsegurarId()
    {
        // The "N" format gives 32 hex digits without hyphens, which is usable directly as a file
        // name.
        if (string.IsNullOrEmpty(id))
            id = Guid.NewGuid().ToString("N");
    }

    /// <summary>
    /// Overwrites any existing file with the same id. IO exceptions are not caught here.
    /// </summary>
    public void GuardarEnArchivo()
    {
        AsegurarId();
        string ruta = Path.Combine(CarpetaGuardado(), id + ".json");
        File.WriteAllText(ruta, ToJson());
    }

    /// <summary>
    /// idArchivo is the file name without ".json". A missing file returns null, while read errors
    /// propagate to the caller.
    /// </summary>
    public static DefinicionEventoJefe CargarDesdeArchivo(string idArchivo)
    {
        if (string.IsNullOrEmpty(idArchivo)) return null;
        string ruta = Path.Combine(CarpetaGuardado(), idArchivo + ".json");
        if (!File.Exists(ruta)) return null;
        string json = File.ReadAllText(ruta);
        return FromJson(json);
    }

    public static string[] ListarIdsGuardados()
    {
        string ruta = CarpetaGuardado();
        // Usually already true, since CarpetaGuardado creates the folder.
        if (!Directory.Exists(ruta)) return Array.Empty<string>();
        string[] archivos = Directory.GetFiles(ruta, "*.json");
        var ids = new string[archivos.Length];
        for (int i = 0; i < archivos.Length; i++)
            ids[i] = Path.GetFileNameWithoutExtension(archivos[i]);
        return ids;
    }
}
