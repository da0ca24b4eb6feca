/*
 * Component holding a map's name, required level and sea (default "normal").
 */
using UnityEngine;

public class MapaInfo : MonoBehaviour
{
    public string nombreMapa;
    public int nivelRequerido;
    public string mar = "normal";
}
