/*
 * Sails the local ship with console commands in the mapa scene and checks where it ends up. ClicEn
 * turns a world point into a "mar x y" line. Esperar and Cuadros run frames until a condition
 * holds or a time passes. Aviso reads whatever notice is on screen. Several tests raise
 * Time.timeScale so that boosts, cooldowns and long voyages finish inside Esperar's time limit.
 */
using System.Globalization;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>In the mapa scene: click-to-sail and targets, the speed boost, sailing round an island, the minimap.</summary>
public class NavegacionTests : MundoBase
{
    /// <summary>
    /// Invariant culture writes 1.5 as "1.5"; a comma-decimal locale would put "1,5" into the
    /// console line.
    /// </summary>
    static string Num(float f) => f.ToString(CultureInfo.InvariantCulture);
    void ClicEn(Vector2 mundo) => consola.Ejecutar("mar " + Num(mundo.x) + " " + Num(mundo.y));
    /// <summary>
    /// Empty when no notification panel exists, so a missing notice fails the string assertions
    /// instead of throwing.
    /// </summary>
    static string Aviso => GameObject.Find("PanelNotificacion") != null ? GameObject.Find("TextoNotificacion").GetComponent<TMP_Text>().text : "";

    [Fact]
    public void ClicEnElMarNavegaEnUnBarcoALaVistaLoApuntaYElClicDerechoLoSuelta()
    {
        Zarpar(50);
        Yo.transform.position = Libre();
        Vector2 inicio = Yo.transform.position;
        ClicEn(inicio + new Vector2(0f, 5f));
        // A gain of more than 1 unit northward shows the ship is sailing toward the point 5 units
        // up.
        Esperar(() => ((Vector2)Yo.transform.position - inicio).y > 1f);

        NPCBarco npc = Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None).First(n => n.mapaActual == "Mapa_1_1");
        npc.transform.position = Yo.transform.position + new Vector3(4f, 0f, 0f);
        var combate = Yo.GetComponent<JugadorCombate>();
        // The click is repeated on each pass because the NPC may drift: each pass clicks its
        // current position, then gives one frame for the target to be set.
        Esperar(() => { ClicEn(npc.transform.position); Cuadros(1); return combate.objetivoActual == npc.gameObject; });

        consola.Ejecutar("tecla Mouse1");
        Cuadros(2);
        Assert.Null(combate.objetivoActual);
    }

    [Fact]
    public void ElImpulsoGastaUnoMultiplicaLaVelocidadYHastaQuePasaLaEsperaNoSeRepite()
    {
        Entrar("veloz");
        var nav = Yo.GetComponent<ClickHandler>();
        float velocidadBase = nav.speed;
        int antes = SessionManager.instance.velocidad;

        consola.Ejecutar("clic BtnVelocidad");
        Assert.Equal(velocidadBase * 1.5f, nav.speed, 3);
        Assert.Equal(antes - 1, SessionManager.instance.velocidad);
        Esperar(() => Post("get_recursos.php", ("id_usuario", Yo.idUsuario.ToString())).Contains("\"velocidad\":" + (antes - 1)));

        consola.Ejecutar("clic BtnVelocidad");
        Assert.StartsWith("Velocidad en cooldown", Aviso);
        Assert.Equal(antes - 1, SessionManager.instance.velocidad);

        // At ten times speed the boost and its cooldown run out in a tenth of the real time; the
        // boost ends first, and only later does the cooldown reach zero.
        Time.timeScale = 10f;
        Esperar(() => !nav.BoostVelocidadActivo);
        Assert.Equal(velocidadBase, nav.speed);
        Esperar(() => nav.CdVelocidadSegundos == 0);
        Time.timeScale = 1f;
        consola.Ejecutar("clic BtnVelocidad");
        Assert.Equal(antes - 2, SessionManager.instance.velocidad);
    }

    [Fact]
    public void EnUnMapaConIslaElClicEnTierraNoNavegaYElBarcoLaRodeaSinPisarla()
    {
        Zarpar(52, "Mapa_5_1", 5);
        Transform mapa = Yo.transform.parent;
        Vector2 c = IslaLayout.CentroLocalDeMapa("Mapa_5_1");
        // Island positions are local to the map the ship hangs from, but ClicEn needs world
        // points.
        Vector2 Mundo(Vector2 local) => mapa.TransformPoint(local);

        Yo.transform.localPosition = c + new Vector2(1f, 15f);
        Cuadros(2);
        ClicEn(Mundo(c + new Vector2(IslaLayout.RadioAnillo, 0f)));   // the land ring, east of the lagoon
        Cuadros(5);
        Assert.Equal("Debes darle click en el mar", Aviso);
        Assert.Equal(c + new Vector2(1f, 15f), (Vector2)Yo.transform.localPosition);

        Time.timeScale = 2f;
        bool pisoTierra = false;
        foreach (var destino in new[] { c + new Vector2(-2f, -15f), c + new Vector2(1f, 15f) })   // right across the island, and back from the south
        {
            ClicEn(Mundo(destino));
            Esperar(() =>
            {
                // Checked every frame and or-ed in, so a single frame on blocked ground on either
                // leg fails the test.
                pisoTierra |= IslaLayout.EsBloqueoJugador("Mapa_5_1", Yo.transform.localPosition);
                return Vector2.Distance(Yo.transform.localPosition, destino) < 0.5f;
            });
        }
        Assert.False(pisoTierra);
    }

    [Fact]
    public void UnClicEnElMinimapaLlevaElBarcoAEsePuntoDelMapa()
    {
        Zarpar(53);
        Yo.transform.localPosition = new Vector3(-30f, 20f, 0f);
        Cuadros(2);
        consola.Ejecutar("clic MiniMapa");   // its middle: the middle of the map
        Time.timeScale = 6f;
        // A local magnitude under 0.5 means the ship reached the map's local origin, which is
        // where a click on the minimap's middle leads.
        Esperar(() => ((Vector2)Yo.transform.localPosition).magnitude < 0.5f);
    }
}
