using UnityEngine;

/// <summary>
/// Servidor del Capitán Jack (NPC rol 60): combate según el nivel (zona) del mapa. El Almirante
/// Jack usa la misma flota y DPS (AlmiranteJackServidor). Se coloca en la escena del servidor;
/// sin él, el Almirante usa sus valores por defecto (los de nivel 1 de aquí).
/// </summary>
public class CapitanJackServidor : MonoBehaviour
{
    public static CapitanJackServidor Instance { get; private set; }

    [Tooltip("Daño por disparo en zona 1; cada zona más suma danioPorZona.")]
    [SerializeField] int danioZona1 = 150;
    [SerializeField] int danioPorZona = 50;
    [SerializeField] float intervaloDisparo = 2.4f;
    [SerializeField] float rangoAgresion = 8f;

    public float Velocidad = 1.15f;
    public int TipoVisual = 1;
    public string SpriteUrl = "";

    void Awake()
    {
        if (Instance != null && Instance != this) { Destroy(this); return; }
        Instance = this;
    }

    void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    /// <summary>Zona 0 (Tortuga) o desconocida cuenta como zona 1.</summary>
    public void StatsCombate(int nivelMapa, out int danio, out float intervalo, out float rango)
    {
        danio = danioZona1 + danioPorZona * (Mathf.Max(1, nivelMapa) - 1);
        intervalo = intervaloDisparo;
        rango = rangoAgresion;
    }
}
