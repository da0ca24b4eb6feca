using UnityEngine;

/// <summary>
/// PostFX de la cámara principal: bloom, contraste, saturación y viñeta.
/// Por ahora el componente se mantiene apagado y la cámara queda sin MSAA ni HDR.
/// </summary>
[DisallowMultipleComponent]
[RequireComponent(typeof(Camera))]
public class CamaraPostFX : MonoBehaviour
{
    Material _mat;

    /// <summary>
    /// Añade el componente a la cámara si aún no lo tiene y lo refresca.
    /// No hace nada en un servidor dedicado.
    /// </summary>
    public static void AsegurarEnCamara(Camera cam)
    {
        if (cam == null || DedicatedServerBootstrap.EsServidorDedicado) return;
        var postFx = cam.GetComponent<CamaraPostFX>();
        if (postFx == null) postFx = cam.gameObject.AddComponent<CamaraPostFX>();
        postFx.Refrescar();
    }

    void Awake()
    {
        // The subscription is removed in OnDestroy, so a destroyed camera is not refreshed when
        // the quality setting changes.
        GraficaCalidad.Cambiada += Refrescar;
        Refrescar();
    }

    void OnDestroy()
    {
        GraficaCalidad.Cambiada -= Refrescar;
        // The material is created with HideAndDontSave, so it is not cleaned up with the scene and
        // must be destroyed here.
        if (_mat != null) Destroy(_mat);
    }

    /// <summary>Se mantiene apagado en todas las cámaras para evitar artefactos compartidos.</summary>
    public void Refrescar()
    {
        // Refrescar always disables the component, so OnRenderImage does not run and the camera
        // output is left untouched; AsegurarMat and AplicarParams are never called from here.
        enabled = false;
        // Además del componente, se apagan MSAA y HDR de la cámara.
        var cam = GetComponent<Camera>();
        if (cam != null) { cam.allowMSAA = false; cam.allowHDR = false; }
    }

    void AsegurarMat()
    {
        if (_mat != null) return;
        Shader sh = GraficaCalidad.ShaderPost();
        // If no post shader is available, the component turns itself off instead of blitting with
        // a null material.
        if (sh == null) { enabled = false; return; }
        _mat = new Material(sh) { name = "CamaraPostFXMat", hideFlags = HideFlags.HideAndDontSave };
    }

    void AplicarParams()
    {
        if (_mat == null) return;
        bool fuerte = GraficaCalidad.UsaBloomFuerte;
        // Strong bloom doubles bloom and vignette (0.03 to 0.06) and raises saturation from 1.02
        // to 1.04.
        _mat.SetFloat("_Bloom",      fuerte ? 0.06f : 0.03f);
        _mat.SetFloat("_Contraste",  1.02f);
        _mat.SetFloat("_Saturacion", fuerte ? 1.04f : 1.02f);
        _mat.SetFloat("_Vignette",   fuerte ? 0.06f : 0.03f);
        _mat.SetFloat("_Teal",       0.0f);
        _mat.SetFloat("_Warm",       0.0f);
    }

    void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        // The pass still copies src to dst when it has no effect, because an OnRenderImage that
        // never writes dst would leave the camera image empty.
        if (_mat == null || !GraficaCalidad.UsaPostFX) { Graphics.Blit(src, dst); return; }
        Graphics.Blit(src, dst, _mat);
    }
}
