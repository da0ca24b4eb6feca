using UnityEngine;

/// <summary>Tope de CPU del servidor sin gráficos: sin vSync y como mucho FpsServidor cuadros por segundo.</summary>
public static class ServidorTopeCpu
{
    const int FpsServidor = 30;

    public static void Asegurar()
    {
        QualitySettings.vSyncCount = 0;
        if (Application.targetFrameRate <= 0 || Application.targetFrameRate > FpsServidor)
            Application.targetFrameRate = FpsServidor;
        // Sin ventana no hay foco: el servidor sigue corriendo igual.
        Application.runInBackground = true;
    }
}
