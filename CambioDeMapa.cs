/*
 * A map-edge trigger reacts when the local player's collider enters or stays inside it. It first
 * checks that the player is on the map this edge sits under, that changes aren't blocked, that the
 * player isn't sunk, and that the destination can be entered. If all checks pass, it asks
 * GestorMapas to show the change window for this edge's direction. Leaving the trigger hides the
 * window.
 */
using UnityEngine;

public class CambioDeMapa : MonoBehaviour
{
    public string direccion;

    private void Awake()
    {
        // Grows the box to at least 1 by 2 units, so a 0.5 by 3 box becomes 1 by 3, and larger
        // sizes are kept.
        var collider = GetComponent<BoxCollider2D>();
        if (collider != null)
            collider.size = new Vector2(Mathf.Max(collider.size.x, 1f),
                                        Mathf.Max(collider.size.y, 2f));
    }

    /// <summary>
    /// Walks up to the ancestor whose parent is named "Mapas" and returns that ancestor's name, or
    /// an empty string if there is none.
    /// </summary>
    static string CodigoMapaPadre(Transform t)
    {
        while (t != null)
        {
            if (t.parent != null && t.parent.name == "Mapas") return t.name;
            t = t.parent;
        }
        return "";
    }

    /// <summary>
    /// Returns null unless the collider is tagged "Player" and belongs to the local player.
    /// </summary>
    static JugadorDatos JugadorLocalEn(Collider2D other)
    {
        if (other == null || !other.CompareTag("Player")) return null;
        var datos = other.GetComponentInParent<JugadorDatos>();
        return datos != null && datos.isLocalPlayer ? datos : null;
    }

    bool EsBordeDeEsteMapa(JugadorDatos datos)
    {
        if (datos == null) return false;
        // Ignores edges of other maps by comparing this edge's map code with the player's
        // effective map.
        return MapaRutas.MismoCodigo(CodigoMapaPadre(transform), datos.MapaEfectivo());
    }

    void IntentarMostrar(Collider2D other)
    {
        JugadorDatos datos = JugadorLocalEn(other);
        if (datos == null || !EsBordeDeEsteMapa(datos)) return;
        if (GestorMapas.instancia != null && GestorMapas.instancia.CambioBloqueado) return;
        var vida = datos.GetComponent<JugadorVida>();
        if (vida != null && vida.EstaHundido) return;

        string destino = MapaRutas.Destino(datos.MapaEfectivo(), direccion);
        // No destination for this map and direction means this edge leads nowhere.
        if (string.IsNullOrEmpty(destino)) return;

        if (!MapaRutas.PuedeEntrarLocal(destino))
        {
            NotificationManager.instance?.ShowMessage(MapaRutas.MensajeNivelInsuficiente(destino));
            return;
        }

        // Falls back to the GestorMapas on the "Mapas" object when the static instance is unset.
        GestorMapas gestor = GestorMapas.instancia;
        if (gestor == null)
        {
            GameObject mapasObj = GameObject.Find("Mapas");
            gestor = mapasObj != null ? mapasObj.GetComponent<GestorMapas>() : null;
        }
        if (gestor == null) return;

        gestor.direccionUltima = direccion;
        gestor.MostrarVentanaCambio(direccion, datos.MapaEfectivo());
    }

    private void OnTriggerEnter2D(Collider2D other) => IntentarMostrar(other);

    private void OnTriggerStay2D(Collider2D other)
    {
        // Retries on every stay callback until the window is visible, so a player who is still
        // inside after a block clears gets the prompt.
        if (GestorMapas.instancia != null && GestorMapas.instancia.VentanaVisible) return;
        IntentarMostrar(other);
    }

    private void OnTriggerExit2D(Collider2D other)
    {
        JugadorDatos datos = JugadorLocalEn(other);
        if (datos == null || !EsBordeDeEsteMapa(datos)) return;
        // Keeps the window open while the last direction is "traslado".
        if (GestorMapas.instancia != null && GestorMapas.instancia.direccionUltima == "traslado") return;
        GestorMapas.instancia?.OcultarVentanaCambio();
    }
}
