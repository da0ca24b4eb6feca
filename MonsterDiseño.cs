/*
 * Loads a 3D GLB model for a monster, but only when the monster is on the local player's map, and
 * captures a portrait sprite from that model. IntentarCargarSiMapaLocal picks a source in this
 * order: a local file for the id, then the given URL, then a baked alias. It turns the source into
 * a key, skips a key it has already requested, clears the previous model and stamps the new
 * request with an incrementing counter. The load callback Instalar compares that stamp, so results
 * from superseded requests or from a destroyed component are thrown away. After a model is
 * installed, a coroutine captures the portrait two frames later. Callers use
 * DebeMostrarSpritePlaceholder to keep the placeholder sprite visible until a model exists.
 */
using System;
using System.Collections;
using UnityEngine;

/// <summary>
/// Visual del monstruo: modelo GLB (Monsters/{id}.glb, su url de modelo o el alias horneado) solo
/// en el mapa del jugador local, y su retrato. Sin modelo se ve el sprite placeholder.
/// </summary>
public class MonsterDiseño : MonoBehaviour
{
    /// <summary>Igual que NPC y jugador: tumbar el GLB para la vista desde arriba.</summary>
    static readonly Vector3 RotacionBaseModelo = new Vector3(-90f, 0f, 0f);

    /// <summary>
    /// Raised at the end of Instalar, once the model is parented and its visibility set; the
    /// portrait is not ready yet because it is captured two frames later.
    /// </summary>
    public event Action OnModeloListo;

    Transform _visual;
    GameObject _modelo;
    /// <summary>Archivo o url pedido; no se vuelve a pedir el mismo, tampoco si falló.</summary>
    string _clave = "";
    /// <summary>
    /// Raised on every new request and in OnDestroy, so a callback that carries an older number is
    /// rejected in Instalar.
    /// </summary>
    int _pedido;
    Sprite _retrato;
    /// <summary>
    /// The running portrait capture; it is stopped before a new capture starts or when the model is
    /// cleared, so an old capture cannot overwrite the portrait.
    /// </summary>
    Coroutine _captura;

    public static MonsterDiseño Asegurar(GameObject monstruo)
    {
        if (monstruo == null) return null;
        var d = monstruo.GetComponent<MonsterDiseño>();
        // Reuses an existing component, so repeated calls never stack several visuals on one
        // monster.
        return d != null ? d : monstruo.AddComponent<MonsterDiseño>();
    }

    public Sprite SpriteRetratoGlb() => _retrato;

    /// <summary>
    /// Stays true until Instalar stores a model; a failed load leaves it null, so the placeholder
    /// sprite remains.
    /// </summary>
    public bool DebeMostrarSpritePlaceholder() => _modelo == null;

    public void SetModeloActivo(bool activo)
    {
        if (_modelo != null && _modelo.activeSelf != activo) _modelo.SetActive(activo);
    }

    public void IntentarCargarSiMapaLocal(int monsterId, string modeloUrl)
    {
        // The this == null check catches a Unity object that has already been destroyed; ids below
        // 1 and monsters off the local map request nothing.
        if (this == null || monsterId < 1 || !DebeMostrarModeloLocal()) return;
        int idArchivo = MonsterLocalAssets.ExisteGlb(monsterId) ? monsterId : 0;
        string url = idArchivo > 0 ? "" : UrlAbsoluta(modeloUrl);
        // Falls back to the baked alias only when there is no local file and no URL; if the alias
        // is also 0, the key is empty and the method returns.
        if (idArchivo == 0 && url.Length == 0) idArchivo = MonsterLocalAssets.AliasHorneado(monsterId);
        // File keys carry the "monsterfile:" prefix and forward slashes, so the same disk path
        // always produces the same key and never matches a URL key.
        string clave = idArchivo > 0 ? "monsterfile:" + MonsterLocalAssets.RutaDisco(idArchivo).Replace('\\', '/') : url;
        if (clave.Length == 0) return;
        // A repeated key only re-shows the current model. This also holds after a failed load,
        // because _clave stays set, so a failed source is never requested again.
        if (clave == _clave)
        {
            SetModeloActivo(true);
            return;
        }
        LimpiarModelo();
        _clave = clave;
        // A local copy of the counter is captured by the callback, so Instalar can tell whether
        // this request is still the latest one.
        int pedido = ++_pedido;
        // The "Visual" container is created once and kept; only the model under it is replaced.
        if (_visual == null)
        {
            _visual = new GameObject("Visual").transform;
            _visual.SetParent(transform, false);
        }
        Action<GameObject> alCargar = go => Instalar(go, pedido, clave);
        if (idArchivo > 0)
            EliteModels.Asegurar().PedirInstanciaDesdeUrlOArchivoPublico(clave, MonsterLocalAssets.RutaDisco(idArchivo),
                MonsterLocalAssets.UrlGlb(idArchivo), _visual, alCargar);
        else
            EliteModels.Asegurar().PedirInstanciaDesdeUrl(url, _visual, alCargar);
    }

    static string UrlAbsoluta(string rel)
    {
        // A null or empty path gives "", which makes the caller fall back to the baked alias.
        if (string.IsNullOrEmpty(rel)) return "";
        if (rel.StartsWith("http", StringComparison.OrdinalIgnoreCase) || rel.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
            return rel;
        return PirateRealmsApi.Url(rel.TrimStart('/'));
    }

    void Instalar(GameObject go, int pedido, string clave)
    {
        // Un pedido viejo o un componente destruido solo descarta su instancia.
        if (this == null || pedido != _pedido || _visual == null)
        {
            // A late instance belongs to a request that no longer counts, so it is destroyed
            // instead of installed.
            if (go != null) Destroy(go);
            return;
        }
        if (go == null)
        {
            // The key stays recorded, so this source is not retried.
            Debug.LogWarning("[MonsterDiseño] No se pudo cargar GLB: " + clave);
            return;
        }
        _modelo = go;
        go.transform.SetParent(_visual, false);
        go.transform.localPosition = Vector3.zero;
        EliteModels.QuitarFisicaDelModelo(go);
        EliteModels.NormalizarOrientacionHorneada(go);
        go.transform.localRotation = EliteModels.RotacionWrapperTopDown(go, RotacionBaseModelo);
        // Visibility is checked again here because the player may have changed map while the model
        // was loading.
        go.SetActive(DebeMostrarModeloLocal());
        EliteModels.ReproducirAnimacionesGlb(go);
        if (_captura != null) StopCoroutine(_captura);
        _captura = StartCoroutine(CapturarRetrato(go));
        OnModeloListo?.Invoke();
    }

    IEnumerator CapturarRetrato(GameObject go)
    {
        // Waits two frames after Instalar; the check that follows drops the capture if the model
        // was replaced or destroyed in the meantime.
        yield return null;
        yield return null;
        if (this == null || go == null || go != _modelo) yield break;
        // The previous portrait is freed before it is replaced.
        GlbRetrato.Liberar(_retrato);
        _retrato = GlbRetrato.Capturar(go, 128, GlbRetrato.Vista.Superior);
        _captura = null;
    }

    /// <summary>Mismo mapa que el jugador local: misma raíz de mapa o mismo código.</summary>
    bool DebeMostrarModeloLocal()
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) return false;
        var local = JugadorDatos.localJugador;
        if (local == null) return false;
        Transform raizJugador = SpawnZonaMapa.RaizMapaDe(local.transform);
        // The fast path: the player and the monster share the same map root. Otherwise the map
        // codes are compared, and both codes must be non-empty.
        if (raizJugador != null && raizJugador == SpawnZonaMapa.RaizMapaDe(transform)) return true;
        var m = GetComponent<Monster>();
        string miMapa = local.MapaEfectivo();
        return m != null && !string.IsNullOrEmpty(m.mapaActual) && !string.IsNullOrEmpty(miMapa)
            && MapaRutas.MismoCodigo(miMapa, m.mapaActual);
    }

    void LimpiarModelo()
    {
        if (_captura != null)
        {
            StopCoroutine(_captura);
            _captura = null;
        }
        GlbRetrato.Liberar(_retrato);
        _retrato = null;
        if (_modelo != null) Destroy(_modelo);
        _modelo = null;
    }

    void OnDestroy()
    {
        // Raising the counter makes Instalar destroy any instance that arrives after this
        // component is gone.
        _pedido++;
        LimpiarModelo();
    }
}
