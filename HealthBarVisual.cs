using UnityEngine;

/// <summary>
/// Animación suave de barras HP/EXP para que el fill no “salte” entre frames.
/// </summary>
public static class HealthBarVisual
{
    /// <summary>Velocidad de lerp del fill (1/s), ajustado por deltaTime.</summary>
    public const float VelocidadDefecto = 14f;

    public const float VelocidadTextoHp = 18f;

    /// <summary>Paso suave hacia el objetivo. Con <c>deltaTime &lt;= 0</c> salta al objetivo.</summary>
    public static float PasoFillHaciaObjetivo(float fillActual, float fillObjetivo, float deltaTime, float velocidad = VelocidadDefecto)
    {
        if (deltaTime <= 0f)
        {
            return fillObjetivo;
        }

        // Frame-rate independent smoothing: t = 1 - e^(-speed*dt). At speed 14 and dt 1/60, t is
        // about 0.208, so each frame closes about 21% of the gap.
        float t = 1f - Mathf.Exp(-velocidad * deltaTime);
        float next = Mathf.Lerp(fillActual, fillObjetivo, t);
        // Snap once within 0.0008 of the target so the exponential approach actually reaches it
        // and stops.
        if (Mathf.Abs(next - fillObjetivo) < 0.0008f)
        {
            return fillObjetivo;
        }

        return next;
    }
}
