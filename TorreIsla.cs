using System.Collections;
using System.Collections.Generic;
using Mirror;
using TMPro;
using UnityEngine;

/// <summary>
/// Torre de defensa de una isla de clan: blanco de los jugadores (el daño por clan decide la
/// conquista), dispara a los jugadores enemigos en rango y muestra el GLB de su nivel en el mapa activo.
/// </summary>
public class TorreIsla : NetworkBehaviour, ISeleccionable
{
    static readonly List<TorreIsla> _todas = new List<TorreIsla>();
    public static IReadOnlyList<TorreIsla> Todas => _todas;

    [SyncVar] public string mapaActual = "";
    [SyncVar] public int slot;
    [SyncVar(hook = nameof(OnNivelCambiado))] public int nivel = 1;
    [SyncVar(hook = nameof(OnHpCambiada))] public int hp;
    [SyncVar] public int hpMax = 1;
    [SyncVar] public int clanIdDueño;
    [SyncVar] public string tagClan = "";
    [SyncVar] public int danio;
    [SyncVar] public float rango;
    /// <summary>Segundos entre disparos.</summary>
    [SyncVar] public float cadencia;

    public bool EstaViva => hp > 0;

    // Servidor: reparación en curso (la lleva el backend; aquí solo avanza la vida) y disparo.
    bool _reparando;
    int _repHpInicio, _repSegTotal;
    float _repDesde, _proximoDisparo;
    GameObject _prefabDisparo;

    // Cliente: modelo por nivel, placa con tag y barra de vida.
    Transform _visual, _placa, _barraFill;
    TextMeshPro _texto;
    int _visualNivel, _hpBarraForzada = -1;
    float _fill = 1f;
    GameObject _marco;
    static Sprite _sprBarra;

    static string MapaLocal() => JugadorDatos.localJugador != null ? JugadorDatos.localJugador.mapaActual : "";

    void Registrar()
    {
        if (!_todas.Contains(this)) _todas.Add(this);
    }

    public override void OnStartServer()
    {
        Registrar();
        IslaConquistaServicio.RegistrarTorre(this);
        _proximoDisparo = Time.time + Mathf.Max(0.3f, cadencia);
    }

    public override void OnStopServer() => IslaConquistaServicio.QuitarTorre(this);

    public override void OnStartClient()
    {
        Registrar();
        if (!DedicatedServerBootstrap.EsServidorDedicado)
            StartCoroutine(CoColocarEnCliente());
    }

    void OnDestroy() => _todas.Remove(this);

    IEnumerator CoColocarEnCliente()
    {
        // Como los monstruos: el cliente recibe la torre sin padre y la cuelga de su mapa.
        if (transform.parent == null)
            yield return MapasDesdeAdmin.AsignarPadreCuandoExista(transform, mapaActual, "TorreIsla");
        AlinearAlSlotPublico();
        RefrescarGlbPorMapaActivo(MapaLocal());
    }

    // -------------- estado (servidor) --------------

    public void Configurar(string mapa, int slot, int nivel, int hp, int clanId, string tag)
    {
        mapaActual = mapa ?? "";
        this.slot = slot;
        AplicarProgreso(nivel, hp, -1, -1, -1f, -1f, clanId, tag);
    }

    /// <summary>Valores &lt;= 0 = no enviados: se toman de IslaTorreStats para el nivel. hpMax nunca queda bajo hp.</summary>
    public void AplicarProgreso(int nivel, int hp, int hpMax, int danio, float rango, float cadencia, int clanId, string tag)
    {
        this.nivel = Mathf.Clamp(nivel, 1, IslaTorreStats.NivelMax);
        var s = IslaTorreStats.De(this.nivel);
        this.hp = Mathf.Max(0, hp);
        this.hpMax = Mathf.Max(this.hp, hpMax > 0 ? hpMax : s.hp);
        this.danio = danio > 0 ? danio : s.danio;
        this.rango = rango > 0f ? rango : s.rango;
        this.cadencia = cadencia > 0f ? cadencia : s.cadencia;
        clanIdDueño = Mathf.Max(0, clanId);
        tagClan = tag ?? "";
    }

    /// <summary>Reparación del backend: la vida sube en línea recta de hpInicio a hpMax en segTotal segundos.</summary>
    public void AplicarEstadoReparacion(bool reparando, int hpInicio, int segTotal, int segRestantes)
    {
        _reparando = reparando && segTotal > 0 && hp < hpMax;
        if (!_reparando) return;
        _repHpInicio = Mathf.Clamp(hpInicio, 0, hpMax);
        _repSegTotal = segTotal;
        _repDesde = Time.time - Mathf.Clamp(segTotal - segRestantes, 0, segTotal);
    }

    public void AlinearAlSlotPublico()
    {
        Transform raiz = MapasDesdeAdmin.Buscar(mapaActual);
        if (raiz == null) return;
        if (transform.parent != raiz) transform.SetParent(raiz, false);
        transform.localPosition = IslaLayout.PosSlotLocal(mapaActual, slot);
        transform.localRotation = Quaternion.identity;
    }

    /// <summary>
    /// Servidor: resta vida (como mucho la que queda), corta la reparación, suma el daño al clan
    /// atacante, lo persiste y avisa al clan dueño. Al caer resuelve la isla si ya no queda ninguna.
    /// </summary>
    [Server]
    public int RecibirDanioDeJugador(int danio, GameObject atacante)
    {
        if (!NetworkServer.active || hp <= 0 || danio <= 0) return 0;
        int aplicado = Mathf.Min(danio, hp);
        hp -= aplicado;
        _reparando = false;

        int clanAtk = IslaBeneficios.ClanIdDe(atacante);
        IslaConquistaServicio.SumarDanioLocal(mapaActual, clanAtk, aplicado);
        IslaConquistaServicio.PersistirHp(mapaActual, slot, hp, clanAtk, aplicado);
        IslaConquistaServicio.AvisarIslaBajoAtaque(mapaActual, clanIdDueño, clanAtk);
        if (hp <= 0)
        {
            IslaConquistaServicio.OnTorreDestruida(mapaActual);
            Invoke(nameof(DestruirEnServidor), 1.5f);
        }
        return aplicado;
    }

    void DestruirEnServidor()
    {
        if (NetworkServer.active) NetworkServer.Destroy(gameObject);
    }

    void Update()
    {
        if (isServer && hp > 0)
        {
            TickReparacion();
            TickDisparo();
        }
        if (isClient && _barraFill != null) RefrescarBarra(false);
    }

    void TickReparacion()
    {
        if (!_reparando) return;
        float f = Mathf.Clamp01((Time.time - _repDesde) / _repSegTotal);
        int objetivo = _repHpInicio + Mathf.FloorToInt((hpMax - _repHpInicio) * f);
        if (objetivo > hp) hp = Mathf.Min(hpMax, objetivo);
        if (f >= 1f) _reparando = false;
    }

    void TickDisparo()
    {
        if (danio <= 0 || Time.time < _proximoDisparo) return;
        JugadorDisparo objetivo = BuscarEnemigoEnRango();
        if (objetivo == null) return;
        _proximoDisparo = Time.time + Mathf.Max(0.3f, cadencia);
        DispararA(objetivo);
    }

    /// <summary>Jugador vivo más cercano del mismo mapa dentro del rango que no sea del clan dueño.</summary>
    JugadorDisparo BuscarEnemigoEnRango()
    {
        JugadorDatos.AsegurarListaServidor();
        JugadorDisparo mejor = null;
        float mejorDist = Mathf.Max(1f, rango);
        foreach (var jd in JugadorDatos.todosLosJugadores)
        {
            if (jd == null || !MapaRutas.MismoCodigo(jd.MapaEfectivo(), mapaActual)) continue;
            if (clanIdDueño > 0 && IslaBeneficios.ClanIdDe(jd.gameObject) == clanIdDueño) continue;
            var vida = jd.GetComponent<JugadorVida>();
            if (vida == null || vida.EstaHundido) continue;
            var disp = jd.GetComponent<JugadorDisparo>();
            if (disp == null) continue;
            float d = MapaRutas.DistanciaCombate(transform, jd.transform);
            if (d <= mejorDist)
            {
                mejorDist = d;
                mejor = disp;
            }
        }
        return mejor;
    }

    /// <summary>Como NPCBarco.DispararAJugador: daño inmediato y bala DisparoNPC solo visual.</summary>
    void DispararA(JugadorDisparo jugador)
    {
        var vida = jugador.GetComponent<JugadorVida>();
        vida.RecibirDanio(danio, gameObject, false);
        int real = vida.UltimoDanioAplicado;
        if (real <= 0) return;

        if (_prefabDisparo == null)
            _prefabDisparo = Resources.Load<GameObject>("DisparoNPC") ?? Resources.Load<GameObject>("BalaNPC");
        if (_prefabDisparo == null) return;

        Vector3 origen = transform.position;
        GameObject go = Instantiate(_prefabDisparo, origen, Quaternion.identity);
        var bala = go.GetComponent<DisparoJugador>();
        if (bala == null)
        {
            Destroy(go);
            return;
        }
        bala.mapaOrigen = mapaActual;
        bala.Inicializar(origen, jugador.transform.position, jugador.connectionToClient, jugador.gameObject, real,
            0, false, true, CombateBalance.TiempoVueloBalaActual(), fuenteDanio: gameObject);
        bala.ConfigurarTextoImpacto(real, false, vida.UltimoGolpeUsoPlacas, false);
        go.transform.localScale = Vector3.one * 0.1f;
        NetworkServer.Spawn(go);
        var nid = go.GetComponent<NetworkIdentity>();
        if (nid != null) MapaInterestManagement.NotificarCambioMapa(nid, "", mapaActual);
    }

    // -------------- visual (cliente) --------------

    void OnNivelCambiado(int _, int __) => RefrescarGlbPorMapaActivo(MapaLocal());

    void OnHpCambiada(int _, int nueva)
    {
        if (_hpBarraForzada >= 0 && nueva <= _hpBarraForzada) _hpBarraForzada = -1;
        if (nueva <= 0) RefrescarGlbPorMapaActivo(MapaLocal());
    }

    /// <summary>Muestra el modelo (y la placa) solo si la torre vive en el mapa activo; recarga al cambiar de nivel.</summary>
    public void RefrescarGlbPorMapaActivo(string mapaActivo)
    {
        if (DedicatedServerBootstrap.EsServidorDedicado) return;
        bool ver = hp > 0 && MapaRutas.MismoCodigo(mapaActual, mapaActivo);
        if (ver && (_visual == null || _visualNivel != nivel)) CargarVisual();
        if (_visual != null) _visual.gameObject.SetActive(ver);
        if (ver) AsegurarPlaca();
        if (_placa != null) _placa.gameObject.SetActive(ver);
        if (ver) RefrescarBarra(true);
    }

    void CargarVisual()
    {
        if (_visual != null) Destroy(_visual.gameObject);
        _visualNivel = nivel;
        var hold = new GameObject("TorreVisual").transform;
        hold.SetParent(transform, false);
        _visual = hold;

        string glb = IslaLocalAssets.ArchivoTorre(nivel);
        if (IslaLocalAssets.Existe(glb))
        {
            IslaLocalAssets.PedirInstancia(glb, hold, 1f, new Vector3(-90f, 0f, 0f), go =>
            {
                // Si el nivel cambió mientras cargaba, el contenedor ya no existe.
                if (go != null && hold == null) Destroy(go);
            });
            return;
        }

        var sr = hold.gameObject.AddComponent<SpriteRenderer>();
        sr.sortingOrder = 5;
        IslaLocalAssets.PedirSpritePng(IslaLocalAssets.TorreSpritePng, 256f, sp =>
        {
            if (sr != null) sr.sprite = sp;
        });
    }

    void AsegurarPlaca()
    {
        if (_placa != null) return;
        _placa = new GameObject("PlacaTorre").transform;
        _placa.SetParent(transform, false);

        var txt = new GameObject("Texto").transform;
        txt.SetParent(_placa, false);
        txt.localPosition = new Vector3(0f, 1.6f, 0f);
        _texto = txt.gameObject.AddComponent<TextMeshPro>();
        _texto.fontSize = 3f;
        _texto.alignment = TextAlignmentOptions.Center;
        _texto.raycastTarget = false;

        // Barra: fondo oscuro de 1.6 × 0.16 bajo la torre y relleno que encoge desde la derecha.
        var fondo = CrearQuad("HpBar", _placa, new Color(0.1f, 0.1f, 0.1f, 0.85f), 40);
        fondo.localPosition = new Vector3(-0.8f, -1.3f, 0f);
        fondo.localScale = new Vector3(1.6f, 0.16f, 1f);
        _barraFill = CrearQuad("Fill", fondo, new Color(0.35f, 0.9f, 0.25f, 1f), 41);
    }

    static Transform CrearQuad(string nombre, Transform padre, Color color, int orden)
    {
        if (_sprBarra == null)
        {
            var tex = Texture2D.whiteTexture;
            // Pivote a la izquierda y un píxel por unidad de ancho: la escala X es el largo.
            _sprBarra = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0f, 0.5f), tex.width);
        }
        var go = new GameObject(nombre);
        go.transform.SetParent(padre, false);
        var sr = go.AddComponent<SpriteRenderer>();
        sr.sprite = _sprBarra;
        sr.color = color;
        sr.sortingOrder = orden;
        return go.transform;
    }

    void RefrescarBarra(bool inmediato)
    {
        if (_barraFill == null) return;
        if (_hpBarraForzada >= 0 && hp <= _hpBarraForzada) _hpBarraForzada = -1;
        float objetivo = Mathf.Clamp01((_hpBarraForzada >= 0 ? _hpBarraForzada : hp) / (float)Mathf.Max(1, hpMax));
        _fill = inmediato ? objetivo : HealthBarVisual.PasoFillHaciaObjetivo(_fill, objetivo, Time.deltaTime);
        _barraFill.localScale = new Vector3(_fill, 1f, 1f);
        string etiqueta = (clanIdDueño > 0 && !string.IsNullOrEmpty(tagClan) ? "[" + tagClan + "]" : "[MOD]") + " Nv" + nivel;
        if (_texto.text != etiqueta) _texto.text = etiqueta;
    }

    /// <summary>La barra muestra la vida del impacto hasta que el SyncVar llegue a ese valor o menos.</summary>
    public void ForzarHpBarraCliente(int hpServidor)
    {
        if (!isClient || DedicatedServerBootstrap.EsServidorDedicado) return;
        _hpBarraForzada = Mathf.Max(0, hpServidor);
        RefrescarBarra(true);
    }

    // -------------- selección --------------

    public void AlSeleccionar()
    {
        if (_marco == null) _marco = MarcoSeleccionVisual.Crear(transform, -1f);
        MarcoSeleccionVisual.AjustarEscalaMundo(_marco, transform, -1f);
        _marco.SetActive(true);
    }

    public void AlDeseleccionar()
    {
        if (_marco != null) _marco.SetActive(false);
    }

    public Transform ObtenerTransform() => transform;
}
