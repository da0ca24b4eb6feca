/*
 * When the button is clicked, writes both dropdowns' selected indices into the label, or an error
 * message if the placeholder dropdown has no selection.
 */
using UnityEngine;
using TMPro;

public class DropdownSample : MonoBehaviour
{
    [SerializeField] private TextMeshProUGUI text;
    [SerializeField] private TMP_Dropdown dropdownWithoutPlaceholder;
    [SerializeField] private TMP_Dropdown dropdownWithPlaceholder;

    public void OnButtonClick()
    {
        // Only the placeholder dropdown is checked, and a value of -1 counts as no selection.
        if (dropdownWithPlaceholder.value > -1)
            text.text = "Selected values:\n"
                + dropdownWithoutPlaceholder.value + " - "
                + dropdownWithPlaceholder.value;
        else
            text.text = "Error: Please make a selection";
    }
}
