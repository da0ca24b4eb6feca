/*
 * Activates panelTodo when MostrarTodo is called; nothing here hides it.
 */
using UnityEngine;

public class CuadernoTabs : MonoBehaviour
{
    public GameObject panelTodo;

    public void MostrarTodo()
    {
        panelTodo.SetActive(true);
    }
}
