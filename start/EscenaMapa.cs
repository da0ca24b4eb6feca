// The mapa scene's content (what the Unity scene holds), built by code.
public static class EscenaMapa
{
    public static void Construir() { }
}
