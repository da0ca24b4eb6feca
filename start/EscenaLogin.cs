// The login and registro scenes' content (what the Unity scenes hold), built by code.
public static class EscenaLogin
{
    public static void Login() { }
    public static void Registro() { }
}
