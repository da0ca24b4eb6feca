using UnityEngine;

public static class CombateBalance
{
    /// <summary>Polvora negra: +15% danio.</summary>
    public const float BonusDanioPolvora = 0.15f;

    /// <summary>Placas: -20% dano recibido.</summary>
    public const float ReduccionDanioPlaca = 0.20f;

    public const float VariacionDanioPct = 0.05f;
    public const int DanioBaseCohete = 900;
    public const float MultDanioBalaFuegoYLuminosa = 1.2f; // Bala Luminosa y Bala de Fuego

    /// <summary>Enfriamiento del cohete, en segundos.</summary>
    public const int CooldownCoheteSegundos = 10;

    /// <summary>
    /// Same value as CooldownCoheteSegundos, since it is defined from it.
    /// </summary>
    public const int CdCoheteSegundos = CooldownCoheteSegundos;
    public const float MultPelRegistroLuminosa = 1.2f;
    public const float MultPelRegistroFuego = 2f;
    public const float MultPelRegistroCohete = 2f;

    /// <summary>Alcance de disparo del jugador en mar.</summary>
    public const float RangoDisparoJugador = 7.5f;

    /// <summary>Alcance de disparo de los NPC en mar; algo menor que el del jugador.</summary>
    public const float RangoDisparoNpc = 6f;
    /// <summary>Arpon = 45% del alcance de disparo normal.</summary>
    public const float MultRangoArpon = 0.45f;

    /// <summary>PvE: cantidad de NPCs enemigos iniciales por tipo por mapa.</summary>
    public const int NpcsPorTipoPorMapa = 6;

    /// <summary>Duracion base del vuelo de una bala (corta y constante, sin importar la distancia).</summary>
    public const float TiempoVueloBalaBase = 0.65f;
    /// <summary>Duracion minima del vuelo de una bala.</summary>
    public const float TiempoVueloBalaMinimo = 0.4f;
    /// <summary>Tiempo de recarga entre disparos del jugador, en segundos.</summary>
    public const float TiempoRecargaDisparo = 3f;

    /// <summary>Altura base del arco del cohete.</summary>
    public const float AlturaArcoCoheteBase = 1f;

    /// <summary>Cuanto sube mas el apice del arco por cada unidad extra de distancia.</summary>
    public const float AlturaArcoCoheteFactorDistancia = 0.12f;
    /// <summary>Tope MINIMO visual del arco del cohete.</summary>
    public const float AlturaArcoCoheteMin = 1.2f;
    /// <summary>Tope MAXIMO visual (sube con la distancia, pero nunca de mas).</summary>
    public const float AlturaArcoCoheteMax = 3.5f;

    /// <summary>Duracion del vuelo del cohete.</summary>
    public const float TiempoVueloCohete = 0.85f;

    public static readonly Color ColorPolvora = new Color(245f / 255f, 208f / 255f, 0f, 1f);
    public static readonly Color ColorCritico = new Color(1f, 0.82f, 0.2f, 1f);
    public static readonly Color ColorPlacas = new Color(0.55f, 0.78f, 0.95f, 1f);

    public static Color ColorConPolvora(Color baseColor, bool conPolvora)
    {
        if (!conPolvora) return baseColor;
        return Color.Lerp(baseColor, ColorPolvora, 0.92f);
    }

    public static Color ColorTextoDanio(bool conPolvora)
    {
        return conPolvora ? ColorPolvora : Color.red;
    }

    public static Color ColorTextoDanioCritico(bool conPolvora)
    {
        return conPolvora ? Color.Lerp(ColorPolvora, ColorCritico, 0.55f) : ColorCritico;
    }

    /// <summary>
    /// Daño tras las placas: 80 % del golpe, redondeado hacia abajo y minimo 1
    /// si habia daño.
    /// </summary>
    public static int DanioTrasPlacas(int danioBase)
    {
        // Zero or negative damage is never turned into 1. It returns 0.
        if (danioBase <= 0) return 0;
        // Hardcodes the 0.8 that comes from ReduccionDanioPlaca = 0.20, so changing the constant
        // does not change this. For example, 7 → floor(5.6) = 5, and 1 → 0 becomes 1 by the
        // minimum.
        return Mathf.Max(1, Mathf.FloorToInt(danioBase * 0.8f));
    }

    /// <summary>
    /// Classes 1, 2 and 4 have their own multiplier. Any other value, including 3, returns 1.
    /// </summary>
    public static float MultPelRegistroPorClase(int claseMunicion)
    {
        switch (claseMunicion)
        {
            case 1:
                return MultPelRegistroCohete;
            case 2:
                return MultPelRegistroLuminosa;
            case 4:
                return MultPelRegistroFuego;
            default:
                return 1f;
        }
    }

    /// <summary>Distancia del arpon relativa al alcance de disparo dado (o a <see cref="RangoDisparoJugador"/> si no hay).</summary>
    public static float RangoArponDe(float rangoDisparoNormal)
    {
        // Values of 0.1 or less are treated as "no range" and the player's range is used. For
        // example, 7.5 × 0.45 = 3.375, and 4 × 0.45 = 1.8, which rises to the 2.5 minimum.
        float baseRango = rangoDisparoNormal > 0.1f ? rangoDisparoNormal : RangoDisparoJugador;
        return Mathf.Max(2.5f, baseRango * MultRangoArpon);
    }

    /// <summary>Tiempo de vuelo de una bala: la duracion base.</summary>
    public static float TiempoVueloBalaActual()
    {
        return TiempoVueloBalaBase;
    }

    /// <summary>
    /// Altura del apice del arco, en funcion solo de la distancia entre origen y
    /// <paramref name="b"/> sin contar Z, limitada entre el minimo y el maximo.
    /// </summary>
    public static float AlturaArcoCohete(Vector3 a, Vector3 b)
    {
        Vector3 ba = b - a;
        // Distance is measured only in X/Y, so differences in Z do not raise the arc.
        ba.z = 0f;
        // For example, a distance of 10 gives 1 + 1.2 = 2.2. Up to about 1.67 of distance the
        // minimum 1.2 applies, and from about 20.8 the maximum 3.5 applies.
        return Mathf.Clamp(
            AlturaArcoCoheteBase + ba.magnitude * AlturaArcoCoheteFactorDistancia,
            AlturaArcoCoheteMin,
            AlturaArcoCoheteMax);
    }

    /// <summary>
    /// Punto de control de la curva cuadratica del cohete: a mitad de la recta
    /// origen-objetivo y hacia arriba.
    /// </summary>
    public static Vector3 ControlArcoCohete(Vector3 a, Vector3 b)
    {
        // The control point goes twice as high because the apex of a quadratic Bezier at t = 0.5
        // only reaches half the control point's height. The curve then peaks at AlturaArcoCohete.
        return (a + b) * 0.5f + Vector3.up * (AlturaArcoCohete(a, b) * 2f);
    }

    /// <summary>Origen del proyectil un poco mas ADELANTADO respecto del tile de
    /// origen (hacia el objetivo). Asi el efecto empieza cerca de la proa del
    /// barco del emisor en vez de salir de su centro. La Z se deja igual al tile
    /// de origen.</summary>
    public static Vector3 OrigenCohete(Vector3 desde, Vector3 hacia)
    {
        Vector3 dir = hacia - desde;
        dir.z = 0f;
        // Under 0.2 units of distance there is no reliable direction to normalise, so the origin
        // stays unchanged.
        if (dir.sqrMagnitude < 0.04f) return desde;
        return desde + dir.normalized * 0.55f;
    }

    /// <summary>Punto sobre una curva Bezier cuadratica.</summary>
    public static Vector3 BezierCuadratica(Vector3 a, Vector3 c, Vector3 b, float t)
    {
        float u = 1f - t;
        // With t = 0 the result is a, and with t = 1 it is b. Values outside 0..1 extrapolate
        // beyond the curve.
        return u * u * a + 2f * u * t * c + t * t * b;
    }
}
