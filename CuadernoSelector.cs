/*
 * Fetches one page of the player's records from a web endpoint and hands them to CuadernoUI.
 * CargarPagina starts a coroutine that takes the user id from SessionManager or GuardadoTemporal,
 * clamps the page to CuadernoUI.PaginasMax, sends a GET request and parses the JSON "registros"
 * array into RegistroJugador objects. It also decides whether a further page exists, then sets the
 * page fields on cuadernoUI before calling Inicializar.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;
using SimpleJSON;

public class CuadernoSelector : MonoBehaviour
{
    public CuadernoUI cuadernoUI;

    public void CargarPagina(int pagina)
    {
        StartCoroutine(CargarDesdePHP(pagina));
    }

    IEnumerator CargarDesdePHP(int pagina)
    {
        int id = SessionManager.instance != null ? SessionManager.instance.id : GuardadoTemporal.idUsuario;

        if (id <= 0)
        {
            // Sin sesión iniciada: se inicializa vacío.
            cuadernoUI?.Inicializar(new List<RegistroJugador>());
            yield break;
        }

        pagina = Mathf.Clamp(pagina, 1, CuadernoUI.PaginasMax);
        int porPagina = CuadernoUI.PorPagina;

        string url = PirateRealmsApi.Url("obtener_registros.php?idUsuario=" + id + "&pagina=" + pagina + "&porPagina=" + porPagina);
        using (UnityWebRequest www = UnityWebRequest.Get(url))
        {
            yield return www.SendWebRequest();

            // When the request fails, the UI is left as it was: no fields are set and Inicializar
            // is not called.
            if (www.result != UnityWebRequest.Result.Success)
            {
                Debug.LogError("Error al obtener registros: " + www.error);
                yield break;
            }

            List<RegistroJugador> registros = new List<RegistroJugador>();
            JSONNode json = null;
            // Unparseable text leaves json null, so the UI is still initialised with an empty list
            // and no further pages.
            try { json = JSON.Parse(www.downloadHandler.text); } catch { }

            bool hayMas = false;
            if (json != null && json["registros"] != null && json["registros"].IsArray)
            {
                foreach (KeyValuePair<string, JSONNode> item in json["registros"].AsArray)
                {
                    JSONNode r = item.Value;

                    RegistroJugador registro = new RegistroJugador
                    {
                        fecha = r["fecha"] != null ? r["fecha"].Value : "",
                        descripcion = r["descripcion"] != null ? r["descripcion"].Value : "",
                        razon = r["razon"] != null ? r["razon"].Value : "",
                        ip = r["ip"] != null ? r["ip"].Value : ""
                    };

                    registros.Add(registro);
                }

                // Without a hay_mas field, a full page counts as a sign that more records exist;
                // with porPagina 10, exactly 10 records gives true and 9 gives false.
                if (json["hay_mas"] != null)
                    hayMas = json["hay_mas"].AsBool;
                else
                    hayMas = registros.Count >= porPagina;

                hayMas = hayMas && pagina < CuadernoUI.PaginasMax; // límite de 3 páginas
            }

            if (cuadernoUI != null)
            {
                // These fields are set before Inicializar, so they already hold the new values
                // when it runs.
                cuadernoUI.paginaActual = pagina;
                cuadernoUI.hayMasPaginas = hayMas;
                cuadernoUI.Inicializar(registros);
            }
        }
    }
}
