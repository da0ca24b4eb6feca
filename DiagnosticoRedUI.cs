using UnityEngine;

/// <summary>Traza de los pasos de la conexión al servidor de juego (ConexionAutomatica).</summary>
public static class DiagnosticoRedUI
{
    public static void Paso(string texto)
    {
        Debug.Log("[Red] " + texto);
    }
}
