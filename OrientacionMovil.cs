/*
 * On mobile platforms, locks the screen to landscape and stops it from sleeping, running
 * automatically before the first scene loads. Other platforms are left untouched.
 */
using UnityEngine;

public static class OrientacionMovil
{
    /// <summary>Editor: simular HUD de móvil en Play Mode sin compilar APK.</summary>
    public const string PrefPreviewEditor = "pow.preview_hud_movil";

    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    private static void Aplicar()
    {
        if (!EsDispositivoMovil())
            return;

        // Only the two landscape orientations may autorotate, and LandscapeLeft is forced as the
        // starting orientation.
        Screen.autorotateToPortrait = false;
        Screen.autorotateToPortraitUpsideDown = false;
        Screen.autorotateToLandscapeLeft = true;
        Screen.autorotateToLandscapeRight = true;
        Screen.orientation = ScreenOrientation.LandscapeLeft;
        Screen.sleepTimeout = SleepTimeout.NeverSleep;
    }

    public static bool EsDispositivoMovil()
    {
        return Application.isMobilePlatform;
    }
}
