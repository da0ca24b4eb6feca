/*
 * A simpler edge trigger runs only on enter. It skips remote or sunk players and players on a
 * different map. It then asks GestorMapas to show the change window.
 */
using UnityEngine;

public class CambioMapaDetector : MonoBehaviour
{
    public enum DireccionBorde { Arriba, Abajo, Izquierda, Derecha }
    public DireccionBorde direccion;

    private void OnTriggerEnter2D(Collider2D other)
    {
        if (!other.CompareTag("Player")) return;

        var jugadorDatos = other.GetComponentInParent<JugadorDatos>();
        // A collider without JugadorDatos passes this check, skips the map check, and sends a null
        // map.
        if (jugadorDatos != null && !jugadorDatos.isLocalPlayer) return;
        var jVida = other.GetComponentInParent<JugadorVida>();
        if (jVida != null && jVida.EstaHundido) return;

        // Se contrasta el nombre del hijo de "Mapas" que contiene este borde.
        Transform t = transform;
        string codigoMapaPadre = "";
        while (t != null)
        {
            if (t.parent != null && t.parent.name == "Mapas")
            { codigoMapaPadre = t.name; break; }
            t = t.parent;
        }
        if (jugadorDatos != null && !string.IsNullOrEmpty(codigoMapaPadre)
            && !MapaRutas.MismoCodigo(jugadorDatos.MapaEfectivo(), codigoMapaPadre))
        {
            return;
        }

        // The enum name is lowercased, so Izquierda becomes "izquierda".
        GestorMapas.instancia?.MostrarVentanaCambio(direccion.ToString().ToLowerInvariant(), jugadorDatos?.MapaEfectivo());
    }
}
