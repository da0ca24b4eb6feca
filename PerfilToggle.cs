using UnityEngine;

/// <summary>Botón de perfil de la barra superior: abre/cierra el panel de PerfilPanelUI (igual que la tecla "profile").</summary>
public class PerfilToggle : MonoBehaviour
{
    public void TogglePerfil()
    {
        FindFirstObjectByType<PerfilPanelUI>()?.EnviarClickPerfilPublico();
    }
}
