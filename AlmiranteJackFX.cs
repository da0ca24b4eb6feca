/*
 * Darkens a ship NPC's model and, on clients only, emits grey and black smoke puffs through the
 * shared world particle system. Update refreshes the tint every half second through AplicarTinte,
 * which also rebuilds the renderer cache _mallas. The smoke code reads that same cache to measure
 * the hull, so no smoke appears until a tint pass has found a model. Timed puffs alternate between
 * two points along the last movement direction, and a distance-based trail is added behind the
 * ship while it moves.
 */
using Mirror;
using UnityEngine;

/// <summary>
/// Almirante Jack exclusivo como jefe de evento: tinte oscuro y bocanadas
/// grises/negras desde la chimenea interior (no interfiere con otros barcos).
/// </summary>
public class AlmiranteJackFX : MonoBehaviour
{
    static readonly int IdBaseColor = Shader.PropertyToID("_BaseColor");
    static readonly int IdColor = Shader.PropertyToID("_Color");
    static readonly int IdBaseColorFactor = Shader.PropertyToID("baseColorFactor");
    /// <summary>
    /// Multiplied per channel into each material's own color, so the original hue survives but
    /// darker; alpha 1 leaves transparency unchanged.
    /// </summary>
    static readonly Color Tinte = new Color(0.30f, 0.27f, 0.31f, 1f);

    const float IntervaloTinte = 0.5f;
    const float IntervaloBocanada = 0.11f;
    const string CapaHumo = "Objects";
    const int OrdenHumo = 190;

    NPCBarco _npc;
    NpcDiseño _diseno;
    MaterialPropertyBlock _mpb;
    Renderer[] _mallas = new Renderer[0];
    GameObject _modeloTintado;
    Vector3 _ultimaDir = Vector3.right;
    float _tTinte;
    float _tBocanada;
    float _distAcum;
    /// <summary>
    /// int.MinValue means the layer has not been looked up yet; Bocanada resolves it once on first
    /// use.
    /// </summary>
    int _capaHumo = int.MinValue;
    /// <summary>
    /// Flips between 0 and 1 so consecutive timed puffs come from the forward and rear points in
    /// turn.
    /// </summary>
    int _chimenea;
    Vector3 _prev;
    bool _prevOk;

    void Awake()
    {
        _npc = GetComponent<NPCBarco>();
        _diseno = GetComponent<NpcDiseño>();
        _mpb = new MaterialPropertyBlock();
    }

    void Update()
    {
        if (!NetworkClient.active || _npc == null) return;
        if (_diseno == null) _diseno = GetComponent<NpcDiseño>();
        _tTinte -= Time.deltaTime;
        if (_tTinte <= 0f) { _tTinte = IntervaloTinte; AplicarTinte(); }
        // The tint keeps refreshing after hp reaches zero; only the smoke stops.
        if (_npc.hp <= 0) return;

        Renderer visible = MallaVisible();
        // Clearing _prevOk makes the next visible frame restart the delta at zero instead of
        // measuring one large jump across the hidden period.
        if (visible == null) { _prevOk = false; return; }
        Bounds b = visible.bounds;
        for (int i = 0; i < _mallas.Length; i++)
        {
            if (EsMalla(_mallas[i]) && _mallas[i].enabled && _mallas[i].gameObject.activeInHierarchy) b.Encapsulate(_mallas[i].bounds);
        }
        // tam is the larger half extent in x or y, floored at 0.1, and scales every offset, speed
        // and puff size below.
        float tam = Mathf.Max(0.1f, Mathf.Max(b.extents.x, b.extents.y));

        Vector3 pos = transform.position;
        if (!_prevOk) { _prev = pos; _prevOk = true; }
        Vector3 delta = pos - _prev;
        delta.z = 0f;
        _prev = pos;
        float dist = delta.magnitude;
        // A jump longer than six sizes in one frame produces no smoke; _prev is already updated,
        // so the next frame measures normally.
        if (dist > tam * 6f) return;
        bool navegando = dist > 0.0005f;
        if (navegando) _ultimaDir = delta / dist;

        _tBocanada -= Time.deltaTime;
        if (_tBocanada <= 0f)
        {
            _tBocanada = IntervaloBocanada * Random.Range(0.8f, 1.2f);
            _chimenea = 1 - _chimenea;
            // With tam 2 and direction right, the points lie 0.36 ahead of and 0.24 behind the
            // bounds center.
            Vector3 q = b.center + _ultimaDir * tam * (_chimenea == 0 ? 0.18f : -0.12f);
            Bocanada(q, tam, navegando);
        }

        if (navegando)
        {
            float paso = tam * 0.5f;
            _distAcum += dist;
            int guard = 3;
            // Each half size of travel adds one trail puff; guard caps this at three per frame.
            // With tam 2 (step 1) and 1.3 accumulated, one puff is emitted and 0.3 remains.
            while (_distAcum >= paso && guard-- > 0)
            {
                _distAcum -= paso;
                Bocanada(b.center - _ultimaDir * tam * 0.55f, tam * 0.85f, true);
            }
            // Any distance left after the guard runs out is clamped to one step so it cannot pile
            // up.
            _distAcum = Mathf.Min(_distAcum, paso);
        }
    }

    void AplicarTinte()
    {
        GameObject modelo = _diseno != null ? _diseno.ModeloInstancia : null;
        if (modelo == null) { _mallas = new Renderer[0]; _modeloTintado = null; return; }
        // Inactive children are included, and the list is rebuilt only when the model instance
        // changes or the list is empty.
        if (modelo != _modeloTintado || _mallas.Length == 0)
        {
            _modeloTintado = modelo;
            _mallas = modelo.GetComponentsInChildren<Renderer>(true);
        }
        for (int i = 0; i < _mallas.Length; i++)
        {
            Renderer r = _mallas[i];
            if (!EsMalla(r)) continue;
            Material[] mats = r.sharedMaterials;
            for (int m = 0; m < mats.Length; m++)
            {
                Material mat = mats[m];
                if (mat == null) continue;
                // The base colors come from the materials themselves, not from the block, so
                // repeated passes never compound the tint.
                _mpb.Clear();
                if (mat.HasProperty(IdBaseColor)) _mpb.SetColor(IdBaseColor, mat.GetColor(IdBaseColor) * Tinte);
                if (mat.HasProperty(IdColor)) _mpb.SetColor(IdColor, mat.GetColor(IdColor) * Tinte);
                if (mat.HasProperty(IdBaseColorFactor)) _mpb.SetColor(IdBaseColorFactor, mat.GetColor(IdBaseColorFactor) * Tinte);
                r.SetPropertyBlock(_mpb, m);
            }
        }
    }

    static bool EsMalla(Renderer r)
    {
        return r != null && (r is MeshRenderer || r is SkinnedMeshRenderer);
    }

    Renderer MallaVisible()
    {
        for (int i = 0; i < _mallas.Length; i++)
        {
            Renderer r = _mallas[i];
            if (EsMalla(r) && r.enabled && r.gameObject.activeInHierarchy) return r;
        }
        return null;
    }

    void Bocanada(Vector3 posMundo, float tam, bool navegando)
    {
        if (_capaHumo == int.MinValue) _capaHumo = FxParticulasMundo.CapaPorNombre(CapaHumo);
        // A 30% chance gives black smoke, which rises faster, lives shorter and is drawn one
        // sorting order above grey.
        bool negro = Random.value < 0.3f;
        Vector2 disp = Random.insideUnitCircle * tam * 0.08f;
        Vector3 origen = new Vector3(posMundo.x + disp.x, posMundo.y + disp.y, transform.position.z - 0.5f);

        Color color;
        if (negro)
        {
            float v = Random.Range(0.10f, 0.24f);
            color = new Color(v, v * 0.97f, v * 0.95f, 0.72f);
        }
        else
        {
            float v = Random.Range(0.62f, 0.78f);
            color = new Color(v, v, v * 1.03f, 0.55f);
        }

        Vector3 velInicial = (Vector3)(Random.insideUnitCircle * tam * 0.06f)
                             + Vector3.up * (tam * (negro ? 0.7f : 0.5f));
        // While moving, the puff is pushed backward against the heading so the smoke trails
        // behind.
        if (navegando) velInicial -= _ultimaDir * tam * 0.35f;
        float vida = negro ? Random.Range(1.2f, 1.6f) : Random.Range(2.0f, 2.8f);
        float escala0 = tam * (negro ? Random.Range(0.4f, 0.55f) : Random.Range(0.45f, 0.65f));
        FxParticulasMundo.Emitir(negro ? FxParticulasMundo.Tipo.Humo : FxParticulasMundo.Tipo.VaporDenso,
            origen, velInicial, escala0, vida, color, _capaHumo, OrdenHumo + (negro ? 1 : 0));
    }
}
