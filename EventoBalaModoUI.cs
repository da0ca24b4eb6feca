using UnityEngine;
using UnityEngine.UI;
using Mirror;

/// <summary>
/// Binding del toggle "Bala Evento" del panel de Mejoras. Se engancha en el inspector
/// al Toggle existente; basta con asignar la referencia en la UI.
/// </summary>
public class EventoBalaModoUI : MonoBehaviour
{
    public Toggle toggleBalaEvento;

    void Start()
    {
        // With no toggle assigned, the component does nothing.
        if (toggleBalaEvento != null)
            toggleBalaEvento.onValueChanged.AddListener(OnToggle);
    }

    void OnDestroy()
    {
        // Removes the same listener added in Start so the toggle does not call a destroyed
        // component.
        if (toggleBalaEvento != null)
            toggleBalaEvento.onValueChanged.RemoveListener(OnToggle);
    }

    void OnToggle(bool valor)
    {
        // Changes made while disconnected or before the local player exists are dropped, so the
        // toggle can differ from tipoBalaLocal.
        if (!NetworkClient.isConnected || NetworkClient.localPlayer == null) return;
        var jugador = NetworkClient.localPlayer.GetComponent<JugadorCombate>();
        if (jugador != null)
            jugador.tipoBalaLocal = valor ? 1 : 0;
    }
}
