// Scene and prefab content, built by code in its plainest form (Unity scene files are not written):
// what the login, registro and mapa scenes and the Resources prefabs hold.
using UnityEngine.SceneManagement;

public static class Escenas
{
    public static void Registrar()
    {
        Prefabs.Registrar();
        SceneManager.Constructores["login"] = EscenaLogin.Login;
        SceneManager.Constructores["registro"] = EscenaLogin.Registro;
        SceneManager.Constructores["mapa"] = EscenaMapa.Construir;
    }
}
