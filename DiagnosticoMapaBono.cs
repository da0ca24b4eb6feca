using UnityEngine;

/// <summary>
/// Diagnóstico de combate en mapas bono / instancias: por qué se bloquea un disparo o un daño.
/// Log solo escribe con Activo; LogSiempre siempre; ToastLocal también lo enseña en el HUD con Activo.
/// </summary>
public static class DiagnosticoMapaBono
{
    /// <summary>Encender para depurar el bug de NPCs "invulnerables" en el bono.</summary>
    public static bool Activo;

    public static void Log(string texto)
    {
        if (Activo) LogSiempre(texto);
    }

    public static void LogSiempre(string texto)
    {
        Debug.LogWarning("[DiagBono] " + texto);
    }

    public static void ToastLocal(string texto)
    {
        LogSiempre(texto);
        if (Activo) NotificationManager.instance?.ShowMessage(texto);
    }

    /// <summary>Quién contra quién: mapa de cada uno, padre en la jerarquía y distancia.</summary>
    public static string ResumenCombate(GameObject atacante, GameObject objetivo)
    {
        string d = atacante != null && objetivo != null
            ? Vector2.Distance(atacante.transform.position, objetivo.transform.position).ToString("0.0")
            : "?";
        return Describir(atacante) + " -> " + Describir(objetivo) + " dist=" + d
            + " mismoMapa=" + MapaRutas.MismoMapaCombate(atacante, objetivo);
    }

    static string Describir(GameObject go)
    {
        if (go == null) return "(nada)";
        var jd = go.GetComponentInParent<JugadorDatos>();
        var npc = go.GetComponentInParent<NPCBarco>();
        string mapa = jd != null ? jd.MapaEfectivo() : MapaRutas.CodigoMapaDe(go.transform);
        string s = go.name + "[mapa=" + mapa + " padre=" + (go.transform.parent != null ? go.transform.parent.name : "-");
        if (jd != null) s += " id=" + jd.idUsuario;
        if (npc != null) s += " rol=" + npc.rolEventoNpc + " dueño=" + npc.bonoDueñoUsuarioId;
        return s + "]";
    }
}
