/*
 * Opens and closes the shop panel and makes sure it has a close button. Start and each opening
 * call EnsureCloseButton, which builds a child named "BtnCerrarComercio" only when none exists: a
 * reddish Image with a Button that hides the panel and a centred white "X" label. UiResponsive
 * then lays the button out every time.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

/// <summary>Tienda: abrir/cerrar panel; X visible para salir sin volver a pulsar el icono.</summary>
public class TiendaToggle : MonoBehaviour
{
    public GameObject panelTienda;

    void Start()
    {
        EnsureCloseButton(panelTienda, "BtnCerrarComercio");
    }

    public void ToggleTienda()
    {
        if (panelTienda == null) return;
        panelTienda.SetActive(!panelTienda.activeSelf);
        if (panelTienda.activeSelf)
            EnsureCloseButton(panelTienda, "BtnCerrarComercio");
    }

    static void EnsureCloseButton(GameObject panel, string nombre)
    {
        if (panel == null) return;
        // The lookup by child name is what keeps repeated openings from adding duplicate buttons.
        if (panel.transform.Find(nombre) == null)
        {
            var go = new GameObject(nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image), typeof(Button));
            go.transform.SetParent(panel.transform, false);
            go.GetComponent<Image>().color = new Color(0.35f, 0.12f, 0.12f, 0.95f);
            go.GetComponent<Button>().onClick.AddListener(() => panel.SetActive(false));

            var txtGo = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer), typeof(TextMeshProUGUI));
            txtGo.transform.SetParent(go.transform, false);
            var rt = txtGo.GetComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var txt = txtGo.GetComponent<TextMeshProUGUI>();
            txt.text = "X";
            txt.alignment = TextAlignmentOptions.Center;
            txt.color = Color.white;
            // The label ignores raycasts so that clicks reach the button underneath.
            txt.raycastTarget = false;
        }
        UiResponsive.AplicarBotonCerrar(panel.transform, nombre);
    }
}
