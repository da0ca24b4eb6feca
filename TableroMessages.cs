using Mirror;

/// <summary>Evento del tablero.</summary>
public struct TableroEventoMessage : NetworkMessage
{
    /// <summary>
    /// A single byte on the wire, so at most 256 distinct event kinds fit.
    /// </summary>
    public byte tipo;
    public string actor;
    public string extra;
}

/// <summary>Historial empaquetado del tablero.</summary>
public struct TableroHistorialMessage : NetworkMessage
{
    /// <summary>
    /// The whole history travels as one string rather than as a list of events.
    /// </summary>
    public string packed;
}
