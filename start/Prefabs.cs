// The Resources prefabs (what the Unity project's Resources folder holds), built by code and registered by path.
public static class Prefabs
{
    public static void Registrar() { }
}
