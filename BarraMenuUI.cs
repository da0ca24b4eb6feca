/// <summary>
/// Gestor de la barra superior de menús. El proyecto no tiene ninguno: los botones de PanelSuperior
/// los pone la escena y ClanUI, y los ordena PerfilPanelUI.RelayoutBarraSuperior.
/// </summary>
public static class BarraMenuUI
{
    /// <summary>Siempre falso: ningún gestor se adueña de la barra, así que ClanUI pone su botón.</summary>
    public static bool Gestiona => false;
}
