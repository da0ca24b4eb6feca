/*
 * A transparent image laid over a login text field; a pointer down or a click on it selects the
 * field and activates text input. Until Init has run, clicks on it do nothing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

/// <summary>Imagen transparente sobre el campo del login: cualquier clic en ella enfoca el campo.</summary>
[RequireComponent(typeof(Image))]
public class LoginFieldHitOverlay : MonoBehaviour, IPointerDownHandler, IPointerClickHandler
{
    TMP_InputField _campo;

    public void Init(TMP_InputField campo)
    {
        _campo = campo;
        Image img = GetComponent<Image>();
        img.color = new Color(1f, 1f, 1f, 0f);
        img.raycastTarget = true;
    }

    public void OnPointerDown(PointerEventData eventData) => Enfocar();

    public void OnPointerClick(PointerEventData eventData) => Enfocar();

    void Enfocar()
    {
        // Both handlers call this method, so a single tap can focus the field twice. The guard
        // skips a missing, disabled or non-interactable field.
        if (_campo == null || !_campo.isActiveAndEnabled || !_campo.IsInteractable()) return;
        _campo.Select();
        _campo.ActivateInputField();
    }
}
