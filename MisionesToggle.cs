/*
 * Flips the assigned missions panel between shown and hidden on each call, ignoring calls while
 * none is assigned.
 */
using UnityEngine;

public class MisionesToggle : MonoBehaviour
{
    public GameObject panelMisiones;

    public void ToggleMisiones()
    {
        if (panelMisiones == null)
        {
            return;
        }

        bool estaActivo = panelMisiones.activeSelf;
        panelMisiones.SetActive(!estaActivo);
    }
}
