/*
 * Keeps a shared event feed over Mirror. On the server, each Publicar call cleans its strings,
 * puts the message at the front of a server list capped at MaxLineas, and broadcasts it. Each
 * client keeps its own capped list, newest first, and raises OnCambioCliente after every change. A
 * client that joins late gets the whole server list packed into one tab-and-newline string, which
 * replaces its local list. RegistrarCliente must run before messages arrive, or they have no
 * handler. All static state is reset at subsystem registration, before the first scene loads.
 */
using System;
using System.Collections.Generic;
using Mirror;
using UnityEngine;

/// <summary>
/// Feed del tablero visible para todos: kills, subidas de nivel y diseños.
/// El servidor guarda las ultimas lineas; cada jugador conectado recibe el historial al
/// entrar y los eventos nuevos en vivo.
/// </summary>
public static class TableroEventosRed
{
    public const byte TipoKill = 0;
    public const byte TipoLevelUp = 1;
    public const byte TipoDiseno = 2;

    /// <summary>Limite de lineas guardadas.</summary>
    public const int MaxLineas = 20;

    /// <summary>
    /// Statics can outlive a play session when the domain is not reloaded, so both lists and the
    /// event's subscribers are cleared here.
    /// </summary>
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    private static void ResetStatics()
    {
        _servidor.Clear();
        _cliente.Clear();
        OnCambioCliente = null;
    }

    private static readonly List<TableroEventoMessage> _servidor = new List<TableroEventoMessage>(MaxLineas);
    private static readonly List<TableroEventoMessage> _cliente = new List<TableroEventoMessage>(MaxLineas);

    public static event Action OnCambioCliente;

    public static IReadOnlyList<TableroEventoMessage> LineasCliente => _cliente;

    public static void RegistrarServidor()
    {
        _servidor.Clear();
    }

    public static void RegistrarCliente()
    {
        // The false argument lets these messages be handled without connection authentication, and
        // replacing keeps one handler if this is called again.
        NetworkClient.ReplaceHandler<TableroEventoMessage>(OnClienteEvento, false);
        NetworkClient.ReplaceHandler<TableroHistorialMessage>(OnClienteHistorial, false);
    }

    public static void PublicarKill(string agresor, string victima)
    {
        Publicar(TipoKill, agresor, victima);
    }

    public static void PublicarLevelUp(string jugador, int nivel)
    {
        // A level of zero or less becomes an empty extra; FormatoRich does not show extra for
        // level-up lines anyway.
        Publicar(TipoLevelUp, jugador, nivel > 0 ? nivel.ToString() : "");
    }

    public static void PublicarDiseno(string jugador, string nombreDiseno)
    {
        Publicar(TipoDiseno, jugador, nombreDiseno ?? "");
    }

    private static void Publicar(byte tipo, string actor, string extra)
    {
        // Only an active server records and broadcasts events, so calls on a pure client are
        // ignored.
        if (!NetworkServer.active)
            return;
        actor = Limpiar(actor);
        extra = Limpiar(extra);
        // An actor that is null, empty or only whitespace ends up empty after cleaning, and the
        // event is dropped.
        if (string.IsNullOrEmpty(actor))
            return;

        TableroEventoMessage msg = new TableroEventoMessage
        {
            tipo = tipo,
            actor = actor,
            extra = extra
        };
        // Index 0 is always the newest event, and trimming from the tail keeps at most 20 lines.
        _servidor.Insert(0, msg);
        while (_servidor.Count > MaxLineas)
            _servidor.RemoveAt(_servidor.Count - 1);

        // A host's own client also receives this message and adds it through OnClienteEvento, so
        // the host's screen shows it too.
        NetworkServer.SendToAll(msg);
    }

    /// <summary>Servidor: envía el feed guardado a un jugador recién conectado.</summary>
    public static void EnviarHistorialA(NetworkConnectionToClient conn)
    {
        // With an empty feed nothing is sent, so the client keeps whatever list it already has.
        if (conn == null || !NetworkServer.active || _servidor.Count == 0)
            return;
        conn.Send(new TableroHistorialMessage { packed = Empaquetar(_servidor) });
    }

    private static void OnClienteEvento(TableroEventoMessage msg)
    {
        // Same empty-actor rule as the server, applied to incoming messages.
        if (string.IsNullOrEmpty(msg.actor))
            return;
        _cliente.Insert(0, msg);
        while (_cliente.Count > MaxLineas)
            _cliente.RemoveAt(_cliente.Count - 1);
        OnCambioCliente?.Invoke();
    }

    private static void OnClienteHistorial(TableroHistorialMessage msg)
    {
        // History replaces the client list instead of merging with it, so any live events that
        // arrived earlier are discarded.
        _cliente.Clear();
        Desempaquetar(msg.packed, _cliente);
        OnCambioCliente?.Invoke();
    }

    /// <summary>
    /// Builds a TextMeshPro rich-text line. For example, actor "P1" with extra "P2" as a kill gives
    /// "P1 &lt;color=#E23B3B&gt;Kill&lt;/color&gt; P2". Level-up ignores extra, and an unknown tipo
    /// prints only the actor.
    /// </summary>
    public static string FormatoRich(TableroEventoMessage e)
    {
        string actor = e.actor ?? "";
        string extra = e.extra ?? "";
        if (e.tipo == TipoKill)
        {
            if (string.IsNullOrEmpty(extra))
                return actor + " <color=#E23B3B>Kill</color>";
            return actor + " <color=#E23B3B>Kill</color> " + extra;
        }
        if (e.tipo == TipoLevelUp)
            return actor + " <color=#3FDB63>Level Up</color>";
        if (e.tipo == TipoDiseno)
        {
            if (string.IsNullOrEmpty(extra))
                return actor + " <color=#E8C04A>Diseño</color>";
            return actor + " <color=#E8C04A>Diseño</color> " + extra;
        }
        return actor;
    }

    private static string Limpiar(string s)
    {
        if (string.IsNullOrEmpty(s))
            return "";
        // Tabs and newlines would break the packed history format, so they become spaces, and '|'
        // becomes '/'. The result is then cut to 32 characters, so " a\tb " becomes "a b".
        s = s.Replace("\t", " ").Replace("\n", " ").Replace("|", "/").Trim();
        if (s.Length > 32)
            s = s.Substring(0, 32);
        return s;
    }

    // Formato simple: "tipo\tactor\textra", una linea por evento separadas por '\n'.
    private static string Empaquetar(List<TableroEventoMessage> lista)
    {
        System.Text.StringBuilder sb = new System.Text.StringBuilder();
        for (int i = 0; i < lista.Count; i++)
        {
            if (i > 0)
                sb.Append('\n');
            // The byte tipo is written as its decimal text, so a level-up line reads "1\tname\t5".
            sb.Append(lista[i].tipo).Append('\t').Append(lista[i].actor ?? "").Append('\t').Append(lista[i].extra ?? "");
        }
        return sb.ToString();
    }

    private static void Desempaquetar(string packed, List<TableroEventoMessage> dest)
    {
        if (string.IsNullOrEmpty(packed))
            return;
        string[] lineas = packed.Split('\n');
        // Reading stops once dest holds MaxLineas items. Lines with no tab (fewer than two fields)
        // are skipped.
        for (int i = 0; i < lineas.Length && dest.Count < MaxLineas; i++)
        {
            string linea = lineas[i];
            if (string.IsNullOrEmpty(linea))
                continue;
            string[] p = linea.Split('\t');
            if (p.Length < 2)
                continue;
            byte tipo = 0;
            // If tipo can't be parsed, it stays 0 and the line is shown as a kill.
            byte.TryParse(p[0], out tipo);
            dest.Add(new TableroEventoMessage
            {
                tipo = tipo,
                actor = p[1],
                extra = p.Length > 2 ? p[2] : ""
            });
        }
    }
}
