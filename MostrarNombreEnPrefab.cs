using System.Text;
using Mirror;
using TMPro;
using UnityEngine;

/// <summary>
/// Placa sobre el barco del jugador: "[TAG] Nombre" (color de ClanServicio.ColorTag) y debajo las
/// insignias de cubiertas. En el servidor es la fuente del nombre y del clan del jugador (chat, clan,
/// bonos de isla): el servidor solo sabe el id (CmdAsignarDatos); nombre y clan los manda el propio
/// cliente, que los tiene de su sesión y de ClanServicio.
/// </summary>
public class MostrarNombreEnPrefab : NetworkBehaviour
{
    [SyncVar(hook = nameof(OnTextoCambiado))] public string nombreJugador = "";
    [SyncVar(hook = nameof(OnTextoCambiado))] public string clanTag = "";
    [SyncVar(hook = nameof(OnNumeroCambiado))] public int clanId;
    [SyncVar(hook = nameof(OnNumeroCambiado))] public int idJugador;

    private GameObject _placa;
    private TextMeshPro _nombre;
    private TextMeshPro _cubiertas;
    private bool _hundido;

    void Start()
    {
        // El servidor dedicado no dibuja placas; un NPC la apaga antes (NPCBarco.OnStartClient).
        if (DedicatedServerBootstrap.EsServidorDedicado) return;
        float alto = UiAlturaBarco.TopeLocalY(transform) + 0.7f;
        _placa = new GameObject("Placa");
        _placa.transform.SetParent(transform, false);
        _placa.transform.localPosition = new Vector3(0f, alto, 0f);
        _nombre = CrearTexto("Nombre", 0f, 4f);
        _cubiertas = CrearTexto("Cubiertas", -0.7f, 3f);
        RefrescarTextoPublico();
        RefrescarCubiertasVisual();
    }

    TextMeshPro CrearTexto(string nombre, float y, float tam)
    {
        var go = new GameObject(nombre);
        go.transform.SetParent(_placa.transform, false);
        go.transform.localPosition = new Vector3(0f, y, 0f);
        var tm = go.AddComponent<TextMeshPro>();
        tm.fontSize = tam;
        tm.alignment = TextAlignmentOptions.Center;
        tm.rectTransform.sizeDelta = new Vector2(12f, 1f);
        tm.raycastTarget = false;
        return tm;
    }

    public override void OnStartLocalPlayer()
    {
        base.OnStartLocalPlayer();
        string nombre = SessionManager.instance != null && !string.IsNullOrEmpty(SessionManager.instance.usuario)
            ? SessionManager.instance.usuario
            : GuardadoTemporal.usuario;
        if (!string.IsNullOrEmpty(nombre)) CmdFijarNombre(nombre);
        ClanServicio cs = ClanServicio.Instance;
        if (cs != null) SincronizarClanLocal(cs.ClanId, cs.Tag);
    }

    [Command]
    void CmdFijarNombre(string nombre) { nombreJugador = nombre ?? ""; }

    [Command]
    void CmdFijarClan(int id, string tag)
    {
        clanId = Mathf.Max(0, id);
        clanTag = clanId > 0 ? (tag ?? "") : "";
    }

    /// <summary>Servidor (CmdAsignarDatos): el id de usuario del barco.</summary>
    public void ServidorSetId(int id) { idJugador = id; }

    /// <summary>Solo el jugador local: avisa al servidor de su clan para que los demás vean la sigla.</summary>
    public void SincronizarClanLocal(int clanId, string tag)
    {
        if (!isLocalPlayer) return;
        int id = Mathf.Max(0, clanId);
        string t = id > 0 ? (tag ?? "") : "";
        if (id == this.clanId && t == clanTag) return;
        CmdFijarClan(id, t);
    }

    void OnTextoCambiado(string _, string __) => RefrescarTextoPublico();
    void OnNumeroCambiado(int _, int __) => RefrescarTextoPublico();

    public void RefrescarTextoPublico()
    {
        if (_nombre == null) return;
        bool conTag = clanId > 0 && !string.IsNullOrEmpty(clanTag);
        string nombre = !string.IsNullOrEmpty(nombreJugador) ? nombreJugador : (idJugador > 0 ? "#" + idJugador : "");
        JugadorDatos jd = GetComponent<JugadorDatos>();
        if (jd != null && jd.ausentePorDesconexion) nombre += Loc.T("placa.ausente");
        _nombre.text = conTag ? "[" + clanTag + "] " + nombre : nombre;
        _nombre.color = conTag ? ClanServicio.ColorTag(clanId) : Color.white;
    }

    public void SetNameplateVisible(bool visible)
    {
        if (_placa != null) _placa.SetActive(visible && enabled);
    }

    /// <summary>No hay catálogo de rangos PB (RangoCatalogo está vacío): solo se repinta la placa.</summary>
    public void RefrescarRangoInmediato() => RefrescarTextoPublico();

    public void RefrescarTrasReaparecer()
    {
        _hundido = false;
        RefrescarTextoPublico();
        RefrescarCubiertasVisual();
    }

    /// <summary>Insignias: VIP, cubierta del caldero (♨), de huesos (☠) y las 8 cubiertas (★ oro, ◆ perla).</summary>
    public void RefrescarCubiertasVisual()
    {
        if (_cubiertas == null) return;
        JugadorDatos jd = GetComponent<JugadorDatos>();
        JugadorCubiertas cub = GetComponent<JugadorCubiertas>();
        var sb = new StringBuilder();
        if (jd != null && jd.vipActivo) sb.Append("VIP ");
        if (jd != null && jd.cubiertaCalderoActiva) sb.Append("♨ ");
        if (jd != null && jd.cubiertaHuesosActiva) sb.Append("☠ ");
        int pack = cub != null ? cub.PackActual : (jd != null ? jd.cubiertasPackSync : 0);
        for (int s = 0; s < 8; s++)
        {
            int tier = (pack >> (s * 2)) & 3;
            if (tier == 1) sb.Append('★');
            else if (tier == 2) sb.Append('◆');
        }
        _cubiertas.text = sb.ToString().Trim();
        _cubiertas.gameObject.SetActive(!_hundido && _cubiertas.text.Length > 0);
    }

    public void ForzarOcultarCubiertasHundido()
    {
        _hundido = true;
        if (_cubiertas != null) _cubiertas.gameObject.SetActive(false);
    }
}
