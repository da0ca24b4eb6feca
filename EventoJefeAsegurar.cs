using Mirror;
using UnityEngine;

/// <summary>
/// Servidor: garantiza el objeto de red EventoJefeServidor (spawneado) y el poll del panel admin
/// (EventoJefePollServidor). Se puede llamar varias veces: solo crea lo que falta.
/// </summary>
public static class EventoJefeAsegurar
{
    public static void EnServidor()
    {
        if (!NetworkServer.active) return;

        EventoJefeServidor ej = EventoJefeServidor.Instance;
        if (ej == null)
            ej = Object.FindFirstObjectByType<EventoJefeServidor>();
        if (ej == null)
            ej = new GameObject("EventoJefeServidor", typeof(NetworkIdentity)).AddComponent<EventoJefeServidor>();
        if (!ej.isServer)
            NetworkServer.Spawn(ej.gameObject);

        if (Object.FindFirstObjectByType<EventoJefePollServidor>() == null)
            ej.gameObject.AddComponent<EventoJefePollServidor>();
    }
}
