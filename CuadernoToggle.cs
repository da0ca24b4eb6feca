/*
 * Flips the notebook panel's visibility; when opening it, also activates the panel's parent and
 * asks CuadernoSelector to load page 1.
 */
using UnityEngine;

public class CuadernoToggle : MonoBehaviour
{
    public GameObject cuadernoPanel;
    public CuadernoSelector cuadernoSelector;

    public void ToggleCuaderno()
    {
        if (cuadernoPanel == null)
            return;

        bool activando = !cuadernoPanel.activeSelf;

        // The parent is activated first, since a child cannot appear while its parent is inactive.
        if (activando && cuadernoPanel.transform.parent != null)
            cuadernoPanel.transform.parent.gameObject.SetActive(true);

        cuadernoPanel.SetActive(activando);

        // Al abrirse, siempre vuelve a la página 1.
        if (activando && cuadernoSelector != null)
            cuadernoSelector.CargarPagina(1);
    }
}
