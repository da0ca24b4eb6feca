// Scene and prefab content, built by code in its plainest form (Unity scene files are not written):
// what the login, registro and mapa scenes and the Resources prefabs hold.
using UnityEngine;
using UnityEngine.SceneManagement;

public static class Escenas
{
    public static void Registrar()
    {
        SceneManager.Constructores["login"] = Login;
        SceneManager.Constructores["registro"] = Registro;
        SceneManager.Constructores["mapa"] = Mapa;
    }

    static void Login() { }
    static void Registro() { }
    static void Mapa() { }
}
