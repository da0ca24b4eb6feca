/*
 * Shows the session's user name and ID in the assigned text on start, or a fallback message when
 * no SessionManager instance exists.
 */
using TMPro;
using UnityEngine;

public class MostrarJugador : MonoBehaviour
{
    public TextMeshProUGUI textoJugador;

    void Start()
    {
        if(SessionManager.instance != null)
        {
            string nombre = SessionManager.instance.usuario;
            int jugadorId = SessionManager.instance.id;

            textoJugador.text = "Jugador: " + nombre + " | ID: " + jugadorId;
        }
        else
        {
            textoJugador.text = "Jugador no identificado";
        }
    }
}
