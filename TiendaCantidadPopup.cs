/*
 * Asks how many units of a shop item to buy, shows the total price, and makes the purchase.
 * Mostrar first removes any earlier popup with the same name under the parent, then adds a
 * full-screen veil; Construir builds the box on top of it. The quantity is kept in _unidades,
 * clamped to 1–9999 by both the buttons and the typed field, and the total is redrawn after each
 * change. Buy passes the quantity to TiendaSelector and closes the popup; Cancel only closes it.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Pregunta cuántas unidades comprar de una fila de la tienda (− / campo / +, total) y compra con
/// TiendaSelector.ComprarItem. Una sola a la vez bajo el mismo padre.
/// </summary>
public class TiendaCantidadPopup : MonoBehaviour
{
    const string Nombre = "TiendaCantidadPopup";
    /// <summary>
    /// The upper limit for both the buttons and typed input.
    /// </summary>
    const int MaxUnidades = 9999;

    ItemTienda _item;
    int _unidades = 1;
    TMP_InputField _campo;
    TextMeshProUGUI _total;

    public static void Mostrar(ItemTienda item, Transform padre)
    {
        if (item == null || padre == null) return;
        var viejo = padre.Find(Nombre);
        // DestroyImmediate removes the old popup right away rather than at the end of the frame,
        // while the new one with the same name is being added.
        if (viejo != null) DestroyImmediate(viejo.gameObject);

        // Velo a pantalla completa que tapa el mercado; la caja va encima.
        var go = new GameObject(Nombre, typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
        go.transform.SetParent(padre, false);
        // As the last sibling, the veil and box are drawn over the market.
        go.transform.SetAsLastSibling();
        BazarUI.Anclar(go.GetComponent<RectTransform>(), 0f, 0f, 1f, 1f);
        go.GetComponent<Image>().color = new Color(0.02f, 0.03f, 0.04f, 0.62f);
        go.AddComponent<TiendaCantidadPopup>().Construir(item);
    }

    void Construir(ItemTienda item)
    {
        _item = item;
        var caja = BazarUI.Zona(transform, "Caja", 0.3f, 0.3f, 0.7f, 0.7f);
        var fondo = caja.gameObject.AddComponent<Image>();
        fondo.color = new Color(0.07f, 0.07f, 0.08f, 0.98f);
        var borde = caja.gameObject.AddComponent<Outline>();
        borde.effectColor = BazarUI.Oro;
        borde.effectDistance = new Vector2(2, -2);

        var titulo = BazarUI.Texto(BazarUI.Zona(caja, "CTitulo", 0.05f, 0.8f, 0.95f, 0.96f), "Titulo", Loc.Db(item.nombre), 20, BazarUI.Oro);
        titulo.alignment = TextAlignmentOptions.Center;
        BazarUI.Boton(BazarUI.Zona(caja, "CMenos", 0.2f, 0.52f, 0.34f, 0.74f), "BtnMenos", "-", () => Fijar(_unidades - 1));
        _campo = BazarUI.CampoNumero(BazarUI.Zona(caja, "CCantidad", 0.37f, 0.52f, 0.63f, 0.74f), "CantidadInput", 4);
        ((TextMeshProUGUI)_campo.placeholder).text = "1";
        // Empty or unparsable text gives 0, which is clamped to 1. Typing "25000" stores 9999, but
        // the field keeps the typed text.
        _campo.onValueChanged.AddListener(s => { int.TryParse(s, out int n); _unidades = Mathf.Clamp(n, 1, MaxUnidades); PintarTotal(); });
        BazarUI.Boton(BazarUI.Zona(caja, "CMas", 0.66f, 0.52f, 0.8f, 0.74f), "BtnMas", "+", () => Fijar(_unidades + 1));
        _total = BazarUI.Texto(BazarUI.Zona(caja, "CTotal", 0.05f, 0.3f, 0.95f, 0.48f), "Total", "", 18, Color.white);
        _total.alignment = TextAlignmentOptions.Center;
        BazarUI.Boton(BazarUI.Zona(caja, "CComprar", 0.08f, 0.05f, 0.48f, 0.24f), "BtnComprarCantidad", Loc.T("ui.buy"), Comprar);
        BazarUI.Boton(BazarUI.Zona(caja, "CCancelar", 0.52f, 0.05f, 0.92f, 0.24f), "BtnCancelarCantidad", Loc.T("ui.cancel"), () => Destroy(gameObject));
        PintarTotal();
    }

    void Fijar(int n)
    {
        _unidades = Mathf.Clamp(n, 1, MaxUnidades);
        // SetTextWithoutNotify keeps the onValueChanged listener from running again.
        _campo.SetTextWithoutNotify(_unidades.ToString());
        PintarTotal();
    }

    /// <summary>
    /// The total is unit price × units. Example: price 50 and 3 units show 150.
    /// </summary>
    void PintarTotal() =>
        _total.text = Loc.Tf("shop.total", BazarUI.OroTxt(_item.precio * _unidades), Loc.Item(_item.moneda));

    void Comprar()
    {
        // The popup closes right after the purchase call, whatever the result.
        TiendaSelector.Asegurar().ComprarItem(_item, _unidades);
        Destroy(gameObject);
    }
}
