using System;
using UnityEngine;

/// <summary>
/// Calidad gráfica 0–3 (Bajo, Medio, Alto, Ultra), guardada en PlayerPrefs: FPS objetivo, luces de los modelos
/// y post-FX de la cámara.
/// </summary>
public static class GraficaCalidad
{
    const string Pref = "grafica_calidad";
    const int NivelDefecto = 2;
    static readonly string[] Nombres = { "Bajo", "Medio", "Alto", "Ultra" };
    static readonly int[] Fps = { 30, 45, 60, 120 };
    static readonly float[] Principal = { 0.9f, 1f, 1.1f, 1.2f };
    static readonly float[] Relleno = { 0.25f, 0.35f, 0.4f, 0.45f };

    public static event Action Cambiada;

    public static int Nivel => Mathf.Clamp(PlayerPrefs.GetInt(Pref, NivelDefecto), 0, 3);
    public static int FpsObjetivo => Fps[Nivel];
    public static float LuzPrincipal => Principal[Nivel];
    public static float LuzRelleno => Relleno[Nivel];
    public static bool UsaPostFX => Nivel >= 2;
    public static bool UsaBloomFuerte => Nivel >= 3;

    public static string Nombre(int nivel) => Nombres[Mathf.Clamp(nivel, 0, 3)];

    public static Shader ShaderPost() => Shader.Find("Hidden/CamaraPostFX");

    public static void SetNivel(int nivel)
    {
        PlayerPrefs.SetInt(Pref, Mathf.Clamp(nivel, 0, 3));
        PlayerPrefs.Save();
        AplicarFps();
        EliteModels.RefrescarLucesCalidad();
        Cambiada?.Invoke();
    }

    /// <summary>El servidor dedicado (batch) se queda con el tope de Mirror.</summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void AlArrancar()
    {
        if (!Application.isBatchMode) AplicarFps();
    }

    static void AplicarFps()
    {
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = FpsObjetivo;
    }
}
