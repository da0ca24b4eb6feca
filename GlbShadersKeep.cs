using UnityEngine;

/// <summary>
/// La compilación a veces descarta shaders que solo se buscan con <c>Shader.Find</c>.
/// Estos nombres deben seguir en Always Included Shaders (ProjectSettings → Graphics).
/// </summary>
public static class GlbShadersKeep
{
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    static void Precargar()
    {
        // Loading these materials keeps their shaders referenced in the build.
        Material[] mats = Resources.LoadAll<Material>("GlTFKeep");
        if (mats == null || mats.Length < 1)
            Debug.LogWarning("[GlbShadersKeep] Faltan Materials en Resources/GlTFKeep");

        // The results are discarded; the lookups run only before the first scene loads.
        Shader.Find("glTF/PbrMetallicRoughness");
        Shader.Find("glTF/PbrSpecularGlossiness");
        Shader.Find("glTF/Unlit");
    }
}
