using Mirror;
using UnityEngine;

public class JugadorSeleccionable : NetworkBehaviour, ISeleccionable
{
    // Visual de borde alrededor del jugador remoto.
    public GameObject marcoSeleccion;

    void Start()
    {
        // Oculta el marco al iniciar.
        if (marcoSeleccion != null)
        {
            marcoSeleccion.SetActive(false);
        }
    }

    // Se ejecuta cuando el jugador local lo selecciona.
    public void AlSeleccionar()
    {
        // The local player cannot select itself, so no frame is created for it.
        if (isLocalPlayer)
            return;

        // Elimina el marco anterior del jugador remoto.
        if (marcoSeleccion != null)
        {
            // Each selection destroys the previous frame and creates a new one, so selecting the
            // same player again never leaves two frames on it.
            Destroy(marcoSeleccion);
            marcoSeleccion = null;
        }

        // Crea un marco nuevo para el jugador seleccionado.
        marcoSeleccion = MarcoSeleccionVisual.Crear(transform, 1f);
        if (marcoSeleccion == null)
            return;

        // Ajusta el marco al tamaño del jugador.
        MarcoSeleccionVisual.AjustarEscalaMundo(marcoSeleccion, transform, 1f);
        marcoSeleccion.SetActive(true);

        // Dibuja el marco por encima de los objetos de la escena.
        SpriteRenderer[] sprites = marcoSeleccion.GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < sprites.Length; i++)
        {
            if (sprites[i] == null) continue;
            sprites[i].enabled = true;
            sprites[i].color = new Color(1f, 0.15f, 0.12f, 1f);
            // Assigning a sorting layer name that is not defined in the project may fail, so the
            // name is tried and any error ignored; the order of 80 below still applies.
            try { sprites[i].sortingLayerName = "Objects"; } catch { }
            sprites[i].sortingOrder = 80;
        }
    }

    // Se ejecuta cuando el jugador local anula la selección.
    public void AlDeseleccionar()
    {
        // Oculta el marco.
        if (marcoSeleccion != null)
        {
            marcoSeleccion.SetActive(false);
        }
    }

    // Devuelve el transform que representa al jugador seleccionable.
    public Transform ObtenerTransform()
    {
        return transform;
    }

    void LateUpdate()
    {
        // When the selection is cleared the frame is only deactivated, so this check stops the
        // resizing until the next selection.
        if (marcoSeleccion == null || !marcoSeleccion.activeSelf) return;

        MarcoSeleccionVisual.AjustarEscalaMundo(marcoSeleccion, transform, 1f);
        SpriteRenderer[] sprites = marcoSeleccion.GetComponentsInChildren<SpriteRenderer>(true);
        for (int i = 0; i < sprites.Length; i++)
        {
            // Sprites disabled elsewhere are turned on again every frame while the frame is
            // visible.
            if (sprites[i] != null && !sprites[i].enabled) sprites[i].enabled = true;
        }
    }
}
