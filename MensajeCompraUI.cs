using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Ventanita del mercado con el resultado de una compra o puja y un botón Aceptar. Va en un objeto
/// del ComercioPanel; TiendaSelector vive en su propio objeto raíz, así que el aviso se le entrega solo al despertar.
/// </summary>
public class MensajeCompraUI : MonoBehaviour
{
    GameObject _ventana;
    TextMeshProUGUI _texto;

    void Awake()
    {
        Construir();
        var sel = TiendaSelector.Asegurar();
        if (sel.mensajeCompraUI == null) sel.mensajeCompraUI = this;
    }

    /// <summary>La ventana es un hijo oculto; este objeto queda activo para despertar con el panel.</summary>
    void Construir()
    {
        if (_ventana != null) return;
        _ventana = BazarUI.Zona(transform, "VentanaMensaje", 0.3f, 0.35f, 0.7f, 0.65f).gameObject;
        var img = _ventana.AddComponent<Image>();
        img.color = new Color(0.07f, 0.07f, 0.08f, 0.98f);
        img.raycastTarget = true;
        _texto = BazarUI.Texto(BazarUI.Zona(_ventana.transform, "CTexto", 0.05f, 0.35f, 0.95f, 0.95f), "MensajeCompraTexto", "", 18, Color.white);
        _texto.alignment = TextAlignmentOptions.Center;
        BazarUI.Boton(BazarUI.Zona(_ventana.transform, "CAceptar", 0.35f, 0.06f, 0.65f, 0.3f), "BtnAceptarMensaje", Loc.T("ui.ok"), Esconder);
        _ventana.SetActive(false);
    }

    public void MostrarMensaje(string texto)
    {
        Construir();
        _texto.text = Loc.Aviso(texto);
        _ventana.SetActive(true);
        transform.SetAsLastSibling();
    }

    public void Esconder()
    {
        if (_ventana != null) _ventana.SetActive(false);
    }
}
