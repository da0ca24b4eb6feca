using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading;
using Mirror;
using TMPro;
using UnityEngine;

/// <summary>A player at sea, as the program gets there: the in-process web service (its seed, with the test's
/// tweaks), an account, the start's login scene, the console typing and clicking, the mapa scene from the start's
/// builder, until the local ship is spawned.</summary>
public abstract class EnElMar : ConServicio
{
    protected readonly Consola consola = new Consola(TextReader.Null);
    protected readonly List<string> errores = new List<string>();

    protected EnElMar(Action<JsonNode> ajustar = null) : base(ajustar)
    {
        PirateRealmsApi.SetBaseUrl("");   // the login sets it, from the start's --api
        PirateRealmsApi.UrlServicio = backend.Urls.First();
        Debug.Escrito += Anotar;
    }

    void Anotar(string texto, LogType tipo)
    {
        if (tipo == LogType.Error || tipo == LogType.Exception) errores.Add(texto);
    }

    public override void Dispose()
    {
        Debug.Escrito -= Anotar;
        base.Dispose();
        Motor.DescargarEscena();
        GuardadoTemporal.idUsuario = GuardadoTemporal.elite = GuardadoTemporal.danioTotal = GuardadoTemporal.diseño = 0;
        GuardadoTemporal.vidaActual = GuardadoTemporal.vidaMaxElite = GuardadoTemporal.nivelDesbloqueado = GuardadoTemporal.pel = 0;
        GuardadoTemporal.usuario = GuardadoTemporal.mapa = null;
        PirateRealmsApi.UrlServicio = null;
    }

    /// <summary>Typed lines, one per frame as the console takes them.</summary>
    protected void Ordenes(params string[] lineas) { foreach (var l in lineas) { consola.Ejecutar(l); Motor.Cuadro(); } }

    protected static void Cuadros(int n) { for (int i = 0; i < n; i++) { Motor.Cuadro(); Thread.Sleep(5); } }

    protected static string Texto(string objeto) => GameObject.Find(objeto)?.GetComponent<TMP_Text>()?.text ?? "";

    protected static string[] Textos(string objeto) => UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None)
        .Where(t => t.gameObject.name == objeto && t.gameObject.activeInHierarchy).Select(t => t.text).ToArray();

    /// <summary>Logs in through the login scene and waits for the own ship at sea.</summary>
    protected JugadorDatos Entrar(string usuario = "pepe", bool crearCuenta = true)
    {
        if (crearCuenta) Cuenta(usuario);
        Program.Iniciar("login");
        Cuadros(2);
        Ordenes("borrar UsuarioInput", "borrar PasswordInput", "escribir UsuarioInput " + usuario, "escribir PasswordInput clave1", "clic BtnIniciar");
        // Until the server has put the ship in the water of its map (it hangs from the map's root then).
        Esperar(() => JugadorDatos.localJugador is JugadorDatos j && j.idUsuario > 0 && EnSuMapa(j));
        Cuadros(5);
        return JugadorDatos.localJugador;
    }

    /// <summary>Another player joins (a second connection); its ship carries what that player's client sends the
    /// server (id, map, name, clan). Messages to it stay in the connection's Recibidos.</summary>
    protected static NetworkConnectionToClient OtroJugador(int id, string usuario, string mapa, int clanId = 0, string tag = "")
    {
        NetworkConnectionToClient otro = NetworkClient.ConectarOtro();
        Cuadros(2);
        var datos = otro.identity.GetComponent<JugadorDatos>();
        datos.idUsuario = id;
        datos.mapaActual = mapa;
        MapaInterestManagement.NotificarCambioMapa(otro.identity, "", mapa);   // the server's map-change hook: others on that map see the ship
        var placa = otro.identity.GetComponent<MostrarNombreEnPrefab>();
        placa.nombreJugador = usuario;
        placa.clanId = clanId;
        placa.clanTag = tag;
        Cuadros(2);
        return otro;
    }
}
