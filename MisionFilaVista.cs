/*
 * A plain component with no logic of its own: a public string and a TextMeshPro text reference,
 * filled in from outside.
 */
using TMPro;
using UnityEngine;

public class MisionFilaVista : MonoBehaviour
{
    public string tipo;
    public TextMeshProUGUI txtProg;
}
