using UnityEngine;
using UnityEngine.EventSystems;

/// <summary>Deja la escena con un EventSystem y su módulo de entrada para el login hecho por código.</summary>
public static class EventSystemAsegurar
{
    public static void Parchear()
    {
        EventSystem es = EventSystem.current;
        if (es == null) es = Object.FindFirstObjectByType<EventSystem>(FindObjectsInactive.Include);
        if (es == null) es = new GameObject("EventSystem").AddComponent<EventSystem>();
        if (!es.gameObject.activeSelf) es.gameObject.SetActive(true);
        if (!es.enabled) es.enabled = true;
        if (es.GetComponent<StandaloneInputModule>() == null) es.gameObject.AddComponent<StandaloneInputModule>();
    }
}
