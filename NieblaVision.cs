/*
 * Holds the fog-of-war vision ellipse around the local player, plus tests for whether a world
 * position lies inside it. AplicarConfig clamps configured values, copies them to the minimap
 * radii and sets Radio to the larger axis. Each EstaEnVision variant divides the offset by the
 * semi-axes and accepts a sum of squares of at most 1. All of them return true when fog is off on
 * the current map, and false when there is no local player.
 */
using UnityEngine;

/// <summary>
/// Radio del círculo de visión (mundo) para NPCs y coleccionables.
/// Ajusta <c>Radio</c> si ves todo el mapa demasiado tiempo antes de que la niebla se dibuje.
/// </summary>
public static class NieblaVision
{
    public static float Radio = 18f;
    public static float RadioX = 18f;
    public static float RadioY = 12f;
    public static float RadioMinimapa = 18f;
    public static float RadioMinimapaX = 18f;
    public static float RadioMinimapaY = 12f;
    public static float Intensidad = 0.42f;
    public static float Difuminado = 0.55f;

    public static bool EfectoVisualActivo => HudPrefs.EfectoNiebla;
    /// <summary>
    /// Visual intensity drops to 0 when the HUD fog effect is turned off; gameplay checks ignore
    /// this.
    /// </summary>
    public static float IntensidadVisual => EfectoVisualActivo ? Intensidad : 0f;

    public static void AplicarConfig(float intensidad, float radioX, float radioY, float difuminado)
    {
        // Example: radioX 60 and radioY 2 become 50 and 4, so Radio and RadioMinimapa become 50.
        Intensidad = Mathf.Clamp(intensidad, 0.05f, 1f);
        RadioX = Mathf.Clamp(radioX, 4f, 50f);
        RadioY = Mathf.Clamp(radioY, 4f, 50f);
        Difuminado = Mathf.Clamp(difuminado, 0.15f, 0.9f);
        Radio = Mathf.Max(RadioX, RadioY);
        RadioMinimapaX = RadioX;
        RadioMinimapaY = RadioY;
        RadioMinimapa = Radio;
    }

    /// <summary>Tortuga / Bono: sin niebla; visibilidad completa.</summary>
    public static bool ActivaEnMapaActual()
    {
        var local = JugadorDatos.localJugador;
        if (local == null || string.IsNullOrEmpty(local.mapaActual)) return false;
        // Tortuga and bonus maps have no fog, so every actor there counts as in vision.
        if (MapaRutas.EsTortuga(local.mapaActual) || MapaRutas.EsMapaBono(local.mapaActual)) return false;
        return true;
    }

    public static bool MostrarOverlayEnMapaActual()
    {
        var local = JugadorDatos.localJugador;
        if (local == null || string.IsNullOrEmpty(local.mapaActual)) return false;
        // Unlike ActivaEnMapaActual, only Tortuga suppresses the overlay; bonus maps still show
        // it.
        if (MapaRutas.EsTortuga(local.mapaActual)) return false;
        return true;
    }

    public static bool TieneJugadorLocal(out Vector3 pos)
    {
        pos = Vector3.zero;
        var local = JugadorDatos.localJugador;
        if (local == null) return false;
        pos = local.transform.position;
        return true;
    }

    public static bool EstaEnVision(Vector3 mundoPos, float radio = -1f)
    {
        if (!ActivaEnMapaActual()) return true;
        if (!TieneJugadorLocal(out Vector3 playerPos)) return false;

        float rad = RadioX;
        float rady = RadioY;
        // A non-negative radio replaces both axes, turning the ellipse into a circle.
        if (radio >= 0f)
        {
            rad = radio;
            rady = radio;
        }

        // The 0.01 floor avoids dividing by zero when a radius is 0.
        float dx = (mundoPos.x - playerPos.x) / Mathf.Max(0.01f, rad);
        float dy = (mundoPos.y - playerPos.y) / Mathf.Max(0.01f, rady);
        // Example: with axes 18 and 12, an offset of (9, 6) gives 0.25 + 0.25 = 0.5, which is
        // inside.
        return dx * dx + dy * dy <= 1f;
    }

    /// <summary>Con histéresis: evita parpadeo al moverse cerca del borde del círculo.</summary>
    public static bool EstaEnVisionConHisteresis(Vector3 mundoPos, bool estabaVisible)
    {
        if (!ActivaEnMapaActual()) return true;
        if (!TieneJugadorLocal(out Vector3 playerPos)) return false;

        float rad = RadioX;
        float rady = RadioY;
        // A visible target stays visible out to 1.12 times the radii, while a hidden one needs to
        // come within 0.92 times. Along x with RadioX 18, that means hiding past 20.16 and showing
        // inside 16.56.
        float margen = estabaVisible ? 1.12f : 0.92f;
        float dx = (mundoPos.x - playerPos.x) / Mathf.Max(0.01f, rad * margen);
        float dy = (mundoPos.y - playerPos.y) / Mathf.Max(0.01f, rady * margen);
        return dx * dx + dy * dy <= 1f;
    }

    public static bool EstaEnVisionMinimapa(Vector3 mundoPos)
    {
        if (!ActivaEnMapaActual()) return true;
        if (!TieneJugadorLocal(out Vector3 playerPos)) return false;

        // Uses the minimap radii, which AplicarConfig keeps equal to the main ones.
        float dx = (mundoPos.x - playerPos.x) / Mathf.Max(0.01f, RadioMinimapaX);
        float dy = (mundoPos.y - playerPos.y) / Mathf.Max(0.01f, RadioMinimapaY);
        return dx * dx + dy * dy <= 1f;
    }
}
