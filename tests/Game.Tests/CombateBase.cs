using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Mirror;
using UnityEngine;
using Xunit;

/// <summary>Combat at sea as a player meets it (EnElMar's login through the start's scenes): the seed's NPC ships crawl
/// (velocidad 0.05) so the ship can be put beside one and click it with `mar X Y`; the account has no chest key, so no
/// loot mixes into the counts; what the game writes with Debug.Log is kept.</summary>
public abstract class CombateBase : EnElMar
{
    /// <summary>Everything the game wrote with Debug.Log* (its standard output).</summary>
    protected readonly List<string> salida = new List<string>();

    protected CombateBase(Action<JsonNode> ajustar = null) : base(d =>
    {
        foreach (var npc in d["npcs"].AsArray()) npc["velocidad"] = 0.05;
        d["cuenta_inicial"]["llaves"] = 0;
        ajustar?.Invoke(d);
    }) => Debug.Escrito += Anotar;

    void Anotar(string texto, LogType tipo) { lock (salida) salida.Add(texto); }

    public override void Dispose()
    {
        Debug.Escrito -= Anotar;
        Time.timeScale = 1f;
        base.Dispose();
        GameNetworkManager.OlvidarPosicionUsuario(1);
    }

    protected static GameObject Yo => NetworkClient.localPlayer != null ? NetworkClient.localPlayer.gameObject : null;
    protected static JugadorCombate Combate => Yo.GetComponent<JugadorCombate>();

    /// <summary>Signs up pepe (id 1), with its saved map and hull as given, and logs in through the login scene until the
    /// ship is at sea with the curtain gone.</summary>
    protected GameObject Zarpar(string mapa = null, int vida = 0, Action antesDelLogin = null)
    {
        Cuenta("pepe");
        antesDelLogin?.Invoke();
        if (mapa != null) Post("actualizar_mapa.php", ("id_usuario", "1"), ("mapa", mapa));
        if (vida > 0) Post("actualizar_vida_jugador.php", ("id_usuario", "1"), ("vida_actual", vida.ToString()));
        Entrar("pepe", crearCuenta: false);
        Esperar(() => !CargaMundoUI.Bloqueando);
        return Yo;
    }

    /// <summary>pepe's resource as the web service holds it.</summary>
    protected int Recurso(string nombre) => Recurso(1, nombre);

    /// <summary>pepe's stock of one bullet type as the web service holds it (-1: none yet).</summary>
    protected int Stock(int tipo) => (int?)Post("get_recursos.php", ("id_usuario", "1"))["stock_balas"]?[tipo.ToString()] ?? -1;

    /// <summary>A cannonball's damage: base × multiplier with its ±5 % spread, or twice that on a critical hit.</summary>
    protected static void Golpe(int danio, int min, int max) =>
        Assert.True(danio >= min && danio <= max || danio >= 2 * min && danio <= 2 * max, $"daño {danio} fuera de {min}–{max} (o crítico)");

    static string Num(float f) => f.ToString(CultureInfo.InvariantCulture);

    /// <summary>The first NPC ship of the player's map, once the spawner has put them at sea.</summary>
    protected static NPCBarco Npc()
    {
        string mapa = Yo.GetComponent<JugadorDatos>().mapaActual;
        NPCBarco n = null;
        Esperar(() => (n = UnityEngine.Object.FindObjectsByType<NPCBarco>(FindObjectsSortMode.None)
            .FirstOrDefault(x => x.mapaActual == mapa && x.hp > 0 && x.rolEventoNpc == 0 && !x.esTrasladador)) != null);
        return n;
    }

    /// <summary>Puts the ship beside the target (as if it had sailed there) and clicks the target on the map, as `ver`
    /// lists it and `mar X Y` clicks, until it is the ship's target (a HUD button pressed just before swallows map clicks
    /// for a moment, and the target comes out of the fog first).</summary>
    protected void ApuntarA(Transform objetivo, float distancia = 1.5f)
    {
        Yo.transform.position = objetivo.position + new Vector3(distancia, 0f, 0f);
        Esperar(() =>
        {
            if (Combate.objetivoActual == objetivo.gameObject) return true;
            Yo.transform.position = objetivo.position + new Vector3(distancia, 0f, 0f);
            Ordenes("mar " + Num(objetivo.position.x) + " " + Num(objetivo.position.y));
            return Combate.objetivoActual == objetivo.gameObject;
        });
    }
}
