/*
 * Handles the shop tab buttons. When a BazarUI can be obtained, the resources tab opens its shop
 * view and the specials tab opens its auction view; otherwise the two panels are switched directly
 * so that only one shows.
 */
using UnityEngine;

public class TiendaTabs : MonoBehaviour
{
    public GameObject panelRecursos;
    public GameObject panelEspeciales;

    public void MostrarRecursos()
    {
        var bazar = AsegurarBazar();
        if (bazar != null)
        {
            bazar.MostrarTienda();
            return;
        }
        if (panelRecursos != null) panelRecursos.SetActive(true);
        if (panelEspeciales != null) panelEspeciales.SetActive(false);
    }

    public void MostrarEspeciales()
    {
        var bazar = AsegurarBazar();
        if (bazar != null)
        {
            bazar.MostrarSubasta();
            return;
        }
        if (panelRecursos != null) panelRecursos.SetActive(false);
        if (panelEspeciales != null) panelEspeciales.SetActive(true);
    }

    static BazarUI AsegurarBazar()
    {
        // With a TiendaUI present, the bazaar is obtained through BazarUI.Asegurar; otherwise an
        // existing BazarUI is searched, including inactive objects.
        var tienda = UnityEngine.Object.FindFirstObjectByType<TiendaUI>(FindObjectsInactive.Include);
        if (tienda != null)
            return BazarUI.Asegurar(tienda);
        return UnityEngine.Object.FindFirstObjectByType<BazarUI>(FindObjectsInactive.Include);
    }
}
