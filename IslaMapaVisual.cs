using UnityEngine;

/// <summary>
/// Isla en la raíz de un mapa con isla: el PNG (isla_u.png) es arte y máscara de tierra, el GLB se
/// pone encima en el cliente cuando el mapa está activo. Registra el obstáculo y el NavMesh del mapa.
/// </summary>
public class IslaMapaVisual : MonoBehaviour
{
    const string RootName = "IslaVisualRoot_v24FitPng";
    const string GlbHoldName = "IslaGlbHold";

    Transform _root, _glbHold;
    SpriteRenderer _png;
    bool _glbPedido;

    void Start()
    {
        if (!IslaBeneficios.MapaTieneIsla(name)) return;

        _root = transform.Find(RootName);
        if (_root == null)
        {
            _root = new GameObject(RootName).transform;
            _root.SetParent(transform, false);
        }
        _root.localPosition = IslaLayout.PosCentroLocal(name);

        float diametro = IslaLayout.DiametroArteIsla;
        Sprite spr = IslaLocalAssets.ExisteSpriteIsla()
            ? IslaLocalAssets.CargarSpritePng(IslaLocalAssets.IslaSpritePng, 256f)
            : null;
        if (spr != null)
        {
            var go = new GameObject("IslaPng");
            go.transform.SetParent(_root, false);
            // El arte se ajusta al diámetro de la isla, que también usa la máscara.
            float ancho = spr.bounds.size.x;
            go.transform.localScale = Vector3.one * (ancho > 0.01f ? diametro / ancho : 1f);
            _png = go.AddComponent<SpriteRenderer>();
            _png.sprite = spr;
            _png.sortingOrder = -10;
            IslaLayout.RegistrarObstaculoArte(name, null, spr, _root, diametro);
        }
        else if (IslaLocalAssets.ExisteIsla())
            IslaLayout.RegistrarObstaculoArte(name, null, null, _root, diametro, true);

        IslaNavMesh.AsegurarEnMapa(transform);
        RefrescarGlbPorMapaActivo(JugadorDatos.localJugador != null ? JugadorDatos.localJugador.mapaActual : "");
    }

    /// <summary>El GLB se pide la primera vez que este mapa es el activo y se oculta en los demás.</summary>
    public void RefrescarGlbPorMapaActivo(string mapaActivo)
    {
        if (_root == null || DedicatedServerBootstrap.EsServidorDedicado) return;
        bool activo = MapaRutas.MismoCodigo(name, mapaActivo);
        if (_glbHold != null) _glbHold.gameObject.SetActive(activo);
        if (!activo || _glbPedido || !IslaLocalAssets.ExisteIsla()) return;

        _glbPedido = true;
        _glbHold = new GameObject(GlbHoldName).transform;
        _glbHold.SetParent(_root, false);
        IslaLocalAssets.PedirInstancia(IslaLocalAssets.IslaGlb, _glbHold, 1f, new Vector3(-90f, 0f, 0f), go =>
        {
            // Con el modelo puesto, el PNG queda solo como máscara.
            if (go != null && _png != null) _png.enabled = false;
        });
    }
}
