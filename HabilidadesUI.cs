using UnityEngine;

/// <summary>
/// Panel de habilidades ("HabilidadesPanel"; los datos están en JugadorHabilidades). En este proyecto
/// nada lo abre: solo se cierra cuando se abre el panel del clan.
/// </summary>
public class HabilidadesUI : MonoBehaviour
{
    public static HabilidadesUI Instance { get; private set; }

    /// <summary>El panel que cierra; sin asignar, el objeto de este componente.</summary>
    public GameObject panel;

    void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(this); return; }
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void Cerrar()
    {
        (panel != null ? panel : gameObject).SetActive(false);
    }
}
