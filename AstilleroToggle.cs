using UnityEngine;

/// <summary>Botón del astillero: abre/cierra el panel y, al abrir, vuelve a pedir las élites.</summary>
public class AstilleroToggle : MonoBehaviour
{
    public GameObject panelAstillero;
    public AstilleroSelector astilleroSelector;

    public void ToggleAstillero()
    {
        if (panelAstillero == null) return;
        bool abrir = !panelAstillero.activeSelf;
        panelAstillero.SetActive(abrir);
        // Los PEL pueden haber cambiado desde la última vez: lista y candados al día.
        if (abrir && astilleroSelector != null) astilleroSelector.Recargar();
    }
}
