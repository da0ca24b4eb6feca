// The Resources prefabs (what the Unity project's Resources folder holds), built by code and registered by path,
// and the other prefabs the mapa scene's fields point at (player ship, NPC ship, chest, sparkle, combat HUD, shop row).
// They hang, active, from one inactive holder hidden like an asset (HideFlags.DontSave): never awake, never found by
// Find*, never spawned; an Instantiate copy is active.
using Mirror;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using static ArmadoEscena;

public static class Prefabs
{
    static GameObject _raiz;

    public static GameObject Jugador, BarcoNpc, CofrePrefab, BrilloPrefab, HudCombate, FilaTienda;

    public static void Registrar()
    {
        if (_raiz != null) return;
        _raiz = new GameObject("Prefabs");
        _raiz.SetActive(false);
        _raiz.hideFlags = HideFlags.HideAndDontSave;
        Object.DontDestroyOnLoad(_raiz);

        // Materials kept so their glTF shaders stay in the build (GlbShadersKeep loads them).
        foreach (string sombreador in new[] { "PbrMetallicRoughness", "PbrSpecularGlossiness", "Unlit" })
            Resources.Registrar("GlTFKeep/" + sombreador, new Material(Shader.Find("glTF/" + sombreador)));
        foreach (string bala in new[] { "BalaHueca", "BalaFuego", "BalaLuminosa", "Cohete", "DisparoNPC", "BalaNPC" })
            Resources.Registrar(bala, Red(bala, typeof(DisparoJugador)));
        Resources.Registrar("Monster", Cuerpo(Red("Monster", typeof(NetworkTransformUnreliable), typeof(Monster)), 1f, false));
        Resources.Registrar("TorreIsla", Cuerpo(Red("TorreIsla", typeof(TorreIsla)), 1f, false));

        CofrePrefab = Cuerpo(Red("Cofre", typeof(Cofre)), 0.6f, true);
        BrilloPrefab = Cuerpo(Red("Brillo", typeof(Brillo)), 0.6f, true);
        BarcoNpc = Barco(Red("BarcoNPC", typeof(NetworkTransformUnreliable), typeof(NPCBarco), typeof(NPCVisibilidad), typeof(MostrarNombreEnPrefab)));
        HudCombate = Objeto("CombatHUD", _raiz.transform, typeof(RectTransform), typeof(CombatHUD));
        FilaTienda = Fila();
        Jugador = JugadorPrefab();
    }

    /// <summary>A networked prefab with a placeholder sprite.</summary>
    static GameObject Red(string nombre, params System.Type[] tipos)
    {
        var go = Objeto(nombre, _raiz.transform, typeof(NetworkIdentity));
        foreach (var t in tipos) go.AddComponent(t);
        ConSprite(go, 5);
        return go;
    }

    /// <summary>A round collider (a trigger for loot that the player touches).</summary>
    static GameObject Cuerpo(GameObject go, float radio, bool trigger)
    {
        var c = go.AddComponent<CircleCollider2D>();
        c.radius = radio;
        c.isTrigger = trigger;
        return go;
    }

    /// <summary>A ship: box collider and a kinematic body (triggers need a body on one side).</summary>
    static GameObject Barco(GameObject go)
    {
        go.AddComponent<BoxCollider2D>().size = new Vector2(1.7f, 1.7f);
        var rb = go.AddComponent<Rigidbody2D>();
        rb.bodyType = RigidbodyType2D.Kinematic;
        rb.gravityScale = 0f;
        rb.freezeRotation = true;
        return go;
    }

    /// <summary>The player's ship (NetworkManager.playerPrefab): its data, combat, life, rewards, skills, decks, design, navigation and plate.</summary>
    static GameObject JugadorPrefab()
    {
        var go = Objeto("Jugador", _raiz.transform, typeof(NetworkIdentity), typeof(NetworkTransformUnreliable),
            typeof(JugadorDatos), typeof(JugadorCombate), typeof(JugadorVida), typeof(JugadorDisparo), typeof(JugadorRecompensas),
            typeof(JugadorHabilidades), typeof(JugadorCubiertas), typeof(JugadorDiseño), typeof(ClickHandler),
            typeof(JugadorSeleccionable), typeof(MostrarNombreEnPrefab));
        go.tag = "Player";
        Barco(go);
        var visual = Objeto("Visual", go.transform);
        var sr = ConSprite(visual, 10);

        var diseno = go.GetComponent<JugadorDiseño>();
        diseno.visual = visual;
        diseno.spriteRenderer = sr;
        go.GetComponent<JugadorVida>().visual = visual;
        var disparo = go.GetComponent<JugadorDisparo>();
        disparo.visual = visual;
        disparo.combateHUDPrefab = HudCombate;
        var combate = go.GetComponent<JugadorCombate>();
        combate.balaPrefab = Resources.Load<GameObject>("BalaHueca");
        combate.balaFuegoPrefab = Resources.Load<GameObject>("BalaFuego");
        combate.balaLuminosaPrefab = Resources.Load<GameObject>("BalaLuminosa");
        combate.cohetePrefab = Resources.Load<GameObject>("Cohete");
        return go;
    }

    /// <summary>One row of the resource shop (TiendaUI.itemPrefab): Nombre, Cantidad, Precio, Imagen, Boton.</summary>
    static GameObject Fila()
    {
        var go = Objeto("ItemTienda", _raiz.transform, typeof(RectTransform), typeof(Image), typeof(LayoutElement));
        go.GetComponent<LayoutElement>().preferredHeight = 60f;
        Texto(go.transform, "Nombre", "");
        Texto(go.transform, "Cantidad", "");
        Texto(go.transform, "Precio", "");
        Ui("Imagen", go.transform, 0f, 0f, 0.15f, 1f, typeof(Image));
        Boton(go.transform, "Boton", "", 0.8f, 0.1f, 0.98f, 0.9f);
        return go;
    }
}
