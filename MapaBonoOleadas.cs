using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Servidor: oleadas de enemigos en la instancia bono de cada jugador. Cada oleada sale cuando la
/// anterior está hundida; tras la última, botín (oro y exp guardados con recompensa.php).
/// </summary>
public class MapaBonoOleadas : MonoBehaviour
{
    const int MaxOleadas = 3;
    const int RolOleada = 50;
    const float PausaEntreOleadas = 3f;
    const int BotinOro = 300, BotinExp = 200;

    static MapaBonoOleadas _instancia;

    class Sala
    {
        public JugadorDatos jugador;
        public string mapa;
        public int oleada;
        // Momento de la siguiente oleada; 0 mientras hay una en curso.
        public float proxima;
        public readonly List<GameObject> vivos = new List<GameObject>();
    }

    readonly Dictionary<int, Sala> _salas = new Dictionary<int, Sala>();

    /// <summary>Solo existe en el servidor; en un cliente devuelve null.</summary>
    public static MapaBonoOleadas Asegurar()
    {
        if (!NetworkServer.active) return null;
        if (_instancia == null)
        {
            var go = new GameObject("MapaBonoOleadas");
            DontDestroyOnLoad(go);
            _instancia = go.AddComponent<MapaBonoOleadas>();
        }
        return _instancia;
    }

    /// <summary>Empieza la primera oleada si el jugador sigue en su instancia y no tiene ya una partida.</summary>
    public void ServidorEmpezarSiJugadorPresente(JugadorDatos jugador, Transform mapaBono)
    {
        if (jugador == null || mapaBono == null || jugador.idUsuario <= 0) return;
        if (!MapaRutas.MismoCodigo(jugador.mapaActual, mapaBono.name) || _salas.ContainsKey(jugador.idUsuario)) return;
        var sala = new Sala { jugador = jugador, mapa = mapaBono.name };
        _salas[jugador.idUsuario] = sala;
        SiguienteOleada(jugador.idUsuario, sala);
    }

    /// <summary>Salida, hundimiento o desconexión: se retiran sus enemigos y se apaga su HUD.</summary>
    public void ServidorJugadorSalio(JugadorDatos jugador)
    {
        if (jugador == null || !_salas.TryGetValue(jugador.idUsuario, out Sala sala)) return;
        Terminar(jugador.idUsuario, sala);
        if (jugador.connectionToClient != null)
            jugador.TargetMapaBonoHud(jugador.connectionToClient, 0, 0, false, "");
    }

    void Update()
    {
        if (!NetworkServer.active) return;
        foreach (var kv in new List<KeyValuePair<int, Sala>>(_salas))
        {
            Sala s = kv.Value;
            if (s.jugador == null || !MapaRutas.MismoCodigo(s.jugador.mapaActual, s.mapa))
            {
                Terminar(kv.Key, s);
                continue;
            }
            if (s.proxima > 0f)
            {
                if (Time.time >= s.proxima) SiguienteOleada(kv.Key, s);
                continue;
            }
            int antes = s.vivos.Count;
            s.vivos.RemoveAll(go => go == null || !(go.GetComponent<NPCBarco>() is NPCBarco npc) || npc.hp <= 0);
            if (s.vivos.Count == 0) OleadaSuperada(kv.Key, s);
            else if (s.vivos.Count != antes) Hud(s, Loc.Tf("bono.left", s.vivos.Count));
        }
    }

    void SiguienteOleada(int idUsuario, Sala s)
    {
        s.oleada++;
        s.proxima = 0f;
        var spawner = FindFirstObjectByType<NPCSpawner>();
        // Una oleada más grande y dura cada vez: 2, 3, 4 barcos.
        for (int i = 0; spawner != null && i < s.oleada + 1; i++)
        {
            GameObject go = spawner.SpawnNpcEvento(s.mapa, "Pirata de la oleada " + s.oleada, 200 + 150 * s.oleada,
                20 * s.oleada, 40 * s.oleada, 30 * s.oleada, RolOleada, bonoDueñoUsuarioId: idUsuario);
            if (go != null) s.vivos.Add(go);
        }
        // Sin enemigos no hay oleada que superar: se corta sin botín.
        if (s.vivos.Count == 0)
        {
            Debug.LogWarning($"[MapaBono] No se pudo generar la oleada {s.oleada} en {s.mapa}.");
            Terminar(idUsuario, s);
            return;
        }
        Hud(s, Loc.Tf("bono.left", s.vivos.Count));
    }

    void OleadaSuperada(int idUsuario, Sala s)
    {
        if (s.oleada < MaxOleadas)
        {
            s.proxima = Time.time + PausaEntreOleadas;
            Hud(s, Loc.T("bono.next"));
            return;
        }
        _salas.Remove(idUsuario);
        (EnviarRecompensa.instancia != null ? EnviarRecompensa.instancia : gameObject.AddComponent<EnviarRecompensa>())
            .Enviar(idUsuario, BotinOro, BotinExp);
        if (s.jugador.connectionToClient != null)
            s.jugador.TargetMapaBonoLoot(s.jugador.connectionToClient, s.oleada, BotinOro, BotinExp, 0, 0, 0, Loc.T("bono.done"), true);
    }

    void Hud(Sala s, string estado)
    {
        if (s.jugador.connectionToClient != null)
            s.jugador.TargetMapaBonoHud(s.jugador.connectionToClient, s.oleada, MaxOleadas, s.oleada >= MaxOleadas, estado);
    }

    void Terminar(int idUsuario, Sala s)
    {
        _salas.Remove(idUsuario);
        var spawner = FindFirstObjectByType<NPCSpawner>();
        foreach (GameObject go in s.vivos)
        {
            if (go == null) continue;
            if (spawner != null) spawner.DestruirNpcDeLista(go);
            else NetworkServer.Destroy(go);
        }
        s.vivos.Clear();
    }
}
