/*
 * Downloads the elite ship catalogue from obtener_elites.php, parses it into the shared elites
 * list, logs which entries are unlocked, registers them with EliteModels and hands them to an
 * AstilleroUI if one exists. SeleccionarElite reads that same list, so it only accepts ids from
 * the last successful download. An accepted choice is saved in GuardadoTemporal, applied to the
 * local player's JugadorDiseño and then posted to guardar_elite.php. PEL and user id come from
 * SessionManager when it exists, otherwise from GuardadoTemporal.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Lista de élites PEL: GET obtener_elites.php + botones en escena.
/// </summary>
public class AstilleroSelector : MonoBehaviour
{
    [Header("Renderer del barca en escena")]
    public SpriteRenderer spriteRenderer;

    [Header("Sprites para cada barco Élite")]
    public List<Sprite> spritesElites; // Pon aquí los sprites en el mismo orden que las Élites en la base de datos

    private List<Elite> elites = new List<Elite>();

    void Start()
    {
        Recargar();
    }

    /// <summary>
    /// Vuelve a descargar élites.
    /// </summary>
    public void Recargar()
    {
        // Cancels a download still in flight so an older response cannot overwrite elites after a
        // newer one. It also cancels any pending GuardarEliteSeleccionada started by this
        // component.
        StopAllCoroutines();
        StartCoroutine(CargarElitesDesdePHP());
    }

    private IEnumerator CargarElitesDesdePHP()
    {
        // The session id wins only when it is positive. For example, a session id of 0 falls back
        // to GuardadoTemporal.idUsuario.
        int idUsuario = SessionManager.instance != null && SessionManager.instance.id > 0
            ? SessionManager.instance.id
            : GuardadoTemporal.idUsuario;

        string url = PirateRealmsApi.Url("obtener_elites.php");
        // With no positive id the request carries no query string.
        if (idUsuario > 0)
            url += "?id_usuario=" + idUsuario;

        UnityWebRequest www = UnityWebRequest.Get(url);
        yield return www.SendWebRequest();

        // On failure elites keeps its previous contents and neither EliteModels nor the UI is
        // refreshed.
        if (www.result != UnityWebRequest.Result.Success)
        {
            Debug.LogError("Error al obtener élites: " + www.error);
            yield break;
        }

        string json = www.downloadHandler.text;
        // Replaces the whole list, so ids that are no longer in the response stop being
        // selectable.
        elites = ParseElites(json);
        MostrarOpcionesDisponibles();

        EliteModels.Asegurar().RegistrarDesdeLista(elites);

        // Refresca la UI de astillero si existe.
        AstilleroUI ui = FindFirstObjectByType<AstilleroUI>(FindObjectsInactive.Include);
        // FindObjectsInactive.Include lets an inactive shipyard panel be initialised too.
        if (ui != null)
        {
            int pelActual = SessionManager.instance != null ? SessionManager.instance.pel : GuardadoTemporal.pel;
            ui.Inicializar(elites, pelActual);
        }
    }

    /// <summary>Parsea array JSON propio de elites (id numérico desde MySQL).</summary>
    private static List<Elite> ParseElites(string json)
    {
        List<Elite> lista = new List<Elite>();
        if (string.IsNullOrEmpty(json))
            return lista;

        SimpleJSON.JSONNode root = SimpleJSON.JSON.Parse(json);
        // A root that is not an array goes to JsonUtilityWrapper, and a null result from it
        // becomes an empty list.
        if (root == null || !root.IsArray)
            return JsonUtilityWrapper.FromJson<Elite>(json) ?? lista;

        for (int i = 0; i < root.Count; i++)
        {
            SimpleJSON.JSONNode n = root[i];
            // Skipped entries are dropped, so list positions need not match the indexes in the
            // response.
            if (n == null || !n.IsObject)
                continue;

            // Missing fields become 0 or an empty string, except speed (5) and range (8), which
            // match the Elite defaults. tamano is never read and keeps its default of 8.
            Elite e = new Elite
            {
                id = n["id"] != null ? n["id"].AsInt : 0,
                nombre = n["nombre"] != null ? n["nombre"].Value : "",
                pel_requerido = n["pel_requerido"] != null ? n["pel_requerido"].AsInt : 0,
                bono_dano = n["bono_dano"] != null ? n["bono_dano"].AsFloat : 0f,
                danio_total = n["danio_total"] != null ? n["danio_total"].AsInt : 0,
                vida = n["vida"] != null ? n["vida"].AsInt : 0,
                es_especial = n["es_especial"] != null ? n["es_especial"].AsInt : 0,
                velocidad_jugador = n["velocidad_jugador"] != null ? n["velocidad_jugador"].AsFloat : 5f,
                rango_disparo = n["rango_disparo"] != null ? n["rango_disparo"].AsFloat : 8f,
                sprite = n["sprite"] != null ? n["sprite"].Value : "",
                sprite_url = n["sprite_url"] != null ? n["sprite_url"].Value : "",
                modelo = n["modelo"] != null ? n["modelo"].Value : "",
                modelo_url = n["modelo_url"] != null ? n["modelo_url"].Value : "",
                poseida = n["poseida"] != null ? n["poseida"].AsInt : 0,
                exclusivo = n["exclusivo"] != null ? n["exclusivo"].AsInt : 0,
                solo_ganado = n["solo_ganado"] != null ? n["solo_ganado"].AsInt : 0,
            };
            lista.Add(e);
        }
        return lista;
    }

    private void MostrarOpcionesDisponibles()
    {
        int pelActual = SessionManager.instance != null ? SessionManager.instance.pel : GuardadoTemporal.pel;

        Debug.Log("=== ÉLITES DISPONIBLES ===");
        foreach (Elite e in elites)
        {
            // An owned elite is always unlocked. Otherwise it needs enough PEL and no lower-id,
            // non-exclusive elite of the same series may require more.
            bool desbloqueada = Elite.Desbloqueada(e, elites, pelActual);
            Debug.Log($"{e.nombre} {(desbloqueada ? "[Disponible]" : "[Bloqueado]")}");
        }
    }

    // ✅ Función llamada desde los botones
    public void SeleccionarElite(int id)
    {
        // Find returns the first elite with this id, or null if the list has not loaded yet.
        Elite elegida = elites.Find(e => e.id == id);
        if (elegida == null)
        {
            Debug.LogWarning("Élite no encontrada.");
            return;
        }

        int pelActual = SessionManager.instance != null ? SessionManager.instance.pel : GuardadoTemporal.pel;

        // Example: with 500 PEL, an elite needing 300 is refused if a lower-id normal elite needs
        // 600.
        if (!Elite.Desbloqueada(elegida, elites, pelActual))
        {
            Debug.Log("No tienes PEL suficientes para esta élite (o falta el barco anterior).");
            return;
        }

        // Aplicar el diseño al jugador local y avisar al servidor.
        GuardadoTemporal.diseño = id;
        // The choice is stored locally before any network call, so it survives even if the server
        // save fails.
        GuardadoTemporal.GuardarDiseñoLocal(GuardadoTemporal.Id, id);
        var disenos = FindObjectsByType<JugadorDiseño>(FindObjectsSortMode.None);
        for (int i = 0; i < disenos.Length; i++)
        {
            // Only the first local player found is updated.
            if (disenos[i] != null && disenos[i].isLocalPlayer)
            {
                // Shows the design on this client at once, then calls CmdAplicarDiseño to send it
                // on.
                disenos[i].AplicarDiseñoLocalYa(id);
                disenos[i].CmdAplicarDiseño(id);
                break;
            }
        }

        // A failed save is only logged. The local choice is not rolled back.
        StartCoroutine(GuardarEliteSeleccionada(id));  // ✅ Guardar sólo la élite vinculada al usuario
    }

    private IEnumerator GuardarEliteSeleccionada(int idElite)
    {
        WWWForm form = new WWWForm();
        // Uses GuardadoTemporal.Id, not the SessionManager id used when downloading.
        form.AddField("idUsuario", GuardadoTemporal.Id); // ✅ ID del usuario conectado
        form.AddField("elite", idElite);            // ✅ ID del barco Élite seleccionado

        UnityWebRequest www = UnityWebRequest.Post(PirateRealmsApi.Url("guardar_elite.php"), form);
        yield return www.SendWebRequest();

        if (www.result == UnityWebRequest.Result.Success)
        {
            Debug.Log("Élite guardada correctamente.");
        }
        else
        {
            Debug.LogError("Error al guardar élite: " + www.error);
        }
    }
}
