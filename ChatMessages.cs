using Mirror;

/// <summary>Cliente → servidor: quiero enviar este texto por este canal.</summary>
public struct ChatEnviarMessage : NetworkMessage
{
    /// <summary>
    /// Mirror serializes public fields in declaration order, so adding, removing or reordering
    /// fields in any of these messages changes the wire format; client and server must share the
    /// same definitions.
    /// </summary>
    public string canal;
    public string texto;
}

/// <summary>
/// Servidor → cliente: llega un mensaje de chat.
/// El `esModerador` indica si el emisor es moderador.
/// </summary>
public struct ChatRecibirMessage : NetworkMessage
{
    public string canal;
    public string autor;
    public int idAutor;
    public int clanId;
    public string texto;
    public bool esModerador;
}

/// <summary>Servidor → cliente: datos del jugador.</summary>
public struct DatosJugadorMessage : NetworkMessage
{
    public int idUsuario;
    public int elite;
    public int danioTotal;
}

/// <summary>Servidor → todos: aviso de cierre/reinicio con N segundos de cuenta atrás y motivo.</summary>
public struct ReinicioServidorAvisoMessage : NetworkMessage
{
    public string mensaje;
    /// <summary>
    /// Countdown length in whole seconds, sent together with the reason text; negative when the
    /// restart was cancelled.
    /// </summary>
    public int segundos;
}

/// <summary>Estado del evento de jefe.</summary>
public struct EventoJefeEstadoMessage : NetworkMessage
{
    public bool activo;
    public int balaTipoId;
    public float multiplicador;
    public string nombreEvento;
    public string nombreAyudante;
    public string nombreJefe;
    public string mapa;
    public int segundosRestantes;
    public int ayudantesRestantes;
    /// <summary>
    /// Read together with ayudantesRestantes, for example 3 remaining of 10 initial.
    /// </summary>
    public int ayudantesIniciales;
    public int jefesVivos;
    public int ayudanteHp;
    public int jefeHp;
    public int ayudanteDanio;
    public int jefeDanio;
}

/// <summary>Contador de hundidos del evento.</summary>
public struct EventoContadorHundidoMessage : NetworkMessage
{
    public string mapa;
    public int faltan;
    public string nombreJefe;
    public bool jefeEnMapa;
}
