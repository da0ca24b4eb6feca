// The input device stand-in: the console. Each typed line is one action, taken between frames:
//   clic NOMBRE | arrastrar NOMBRE DX DY (or DESTINO) | escribir NOMBRE TEXTO | borrar NOMBRE | enviar NOMBRE | tecla KEYCODE | mar X Y | esperar SEGUNDOS | ver | barco | salir
// NOMBRE is an active object's name, or a path of names ("VentanaOlvidePassword/Panel/BtnEnviar") when several share one. NOMBRE#N: the N-th of several with one name, in `ver` order.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

public class Consola
{
    readonly ConcurrentQueue<string> lineas = new ConcurrentQueue<string>();
    float esperarHasta;
    IEnumerator arrastre;   // a drag under way: one step after each frame, the next line waits for it

    public Consola(TextReader entrada)
    {
        var hilo = new Thread(() =>
        {
            string l;
            while ((l = entrada.ReadLine()) != null) lineas.Enqueue(l);
        }) { IsBackground = true };
        hilo.Start();
    }

    /// <summary>Takes the next typed action, unless a wait or a drag is running.</summary>
    public void Atender()
    {
        if (Time.realtimeSinceStartup < esperarHasta || arrastre != null) return;
        if (lineas.TryDequeue(out var linea)) Ejecutar(linea);
    }

    public void Ejecutar(string linea)
    {
        var p = linea.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0) return;
        string orden = p[0].ToLowerInvariant(), arg = p.Length > 1 ? p[1] : "", resto = p.Length > 2 ? p[2] : "";
        switch (orden)
        {
            case "clic": Clic(p.Length > 2 ? arg + " " + resto : arg); break; // a name may hold spaces ("BotonCambiar Mapa")
            case "arrastrar": Arrastrar(arg, resto); break;
            case "escribir": Campo(arg)?.Escribir(resto); break;
            case "borrar": { var c = Campo(arg); if (c != null) c.text = ""; break; }
            case "enviar": Campo(arg)?.Enviar(); break;
            case "tecla":
                if (Enum.TryParse(arg, true, out KeyCode k)) Input.PulsarTecla(k); else Console.WriteLine("> tecla desconocida: " + arg);
                break;
            case "mar":
                var cam = Camera.main;
                if (cam == null) { Console.WriteLine("> no hay cámara"); break; }
                var pant = cam.WorldToScreenPoint(new Vector3(Num(arg), Num(resto), 0f));
                Input.ClicRaton(new Vector2(pant.x, pant.y), 0);
                break;
            case "esperar": esperarHasta = Time.realtimeSinceStartup + Num(arg); break;
            case "ver": Ver(); break;
            case "barco": Barco(); break;
            case "salir": Application.Quit(); break;
            default: Console.WriteLine("> órdenes: clic, arrastrar, escribir, borrar, enviar, tecla, mar, esperar, ver, barco, salir"); break;
        }
    }

    static float Num(string s) => float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : 0f;

    static GameObject Buscar(string nombre)
    {
        // "NOMBRE#N": the N-th active match in the order `ver` lists them (rows that repeat one name).
        int n = nombre.LastIndexOf('#') is int h && h > 0 && int.TryParse(nombre.Substring(h + 1), out int k) ? k : 0;
        if (n > 0) nombre = nombre.Substring(0, nombre.LastIndexOf('#'));
        var partes = nombre.Split('/');
        bool Coincide(Transform t)
        {
            for (int i = partes.Length - 1; i >= 0; i--, t = t.parent)
                if (t == null || t.name != partes[i]) return false;
            return true;
        }
        if (n > 0)
            return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null)
                .SelectMany(r => r.GetComponentsInChildren<Transform>()).Where(Coincide).Skip(n - 1).FirstOrDefault()?.gameObject;
        return UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).LastOrDefault(Coincide)?.gameObject;
    }

    static TMP_InputField Campo(string nombre)
    {
        var g = Buscar(nombre);
        var campo = g != null ? g.GetComponentInChildren<TMP_InputField>() ?? g.GetComponentInParent<TMP_InputField>() : null;
        if (campo == null) Console.WriteLine("> no hay campo " + nombre);
        return campo;
    }

    static void Clic(string nombre)
    {
        var g = Buscar(nombre);
        if (g == null) { Console.WriteLine("> no hay " + nombre); return; }
        var datos = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = CentroEnPantalla(g) };
        for (var t = g.transform; t != null; t = t.parent)
        {
            var h = t.GetComponents<IPointerClickHandler>();
            if (h.Length == 0) continue;
            foreach (var d in t.GetComponents<IPointerDownHandler>()) d.OnPointerDown(datos);
            foreach (var u in t.GetComponents<IPointerUpHandler>()) u.OnPointerUp(datos);
            foreach (var c in h) c.OnPointerClick(datos);
            return;
        }
        var sel = g.GetComponent<UnityEngine.UI.Selectable>();
        if (sel != null && sel.IsInteractable()) { sel.Select(); (sel as TMP_InputField)?.ActivateInputField(); return; }
        Console.WriteLine("> " + nombre + " no responde a clics");
    }

    /// <summary>Drags with the mouse as a person does, over frames: moves onto the object and presses (its pointer
    /// handlers), holds still for 0.35 s, moves by DX DY screen pixels (or onto the object DESTINO) and releases there:
    /// pointer up, click if still on what was pressed, drop on what the event system hits there, end of the drag.</summary>
    void Arrastrar(string nombre, string resto)
    {
        var g = Buscar(nombre);
        if (g == null) { Console.WriteLine("> no hay " + nombre); return; }
        var d = resto.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var destino = d.Length == 1 ? Buscar(d[0]) : null;
        if (d.Length == 1 && destino == null) { Console.WriteLine("> no hay " + d[0]); return; }
        Vector2 inicio = CentroEnPantalla(g);
        Vector2 fin = destino != null ? CentroEnPantalla(destino) : inicio + new Vector2(Num(d.ElementAtOrDefault(0)), Num(d.ElementAtOrDefault(1)));
        arrastre = PasosArrastre(g, inicio, fin);
        arrastre.MoveNext();
        Motor.DespuesDelCuadro -= PasoArrastre;
        Motor.DespuesDelCuadro += PasoArrastre;
    }

    void PasoArrastre()
    {
        if (arrastre.MoveNext()) return;
        Motor.DespuesDelCuadro -= PasoArrastre;
        arrastre = null;
    }

    static IEnumerator PasosArrastre(GameObject g, Vector2 inicio, Vector2 fin)
    {
        var datos = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left, position = inicio };
        GameObject pulsado = Con<IPointerDownHandler>(g) ?? Con<IPointerClickHandler>(g), arrastrado = Con<IDragHandler>(g);
        Input.MoverRaton(inicio);
        Input.MantenerTecla(KeyCode.Mouse0, true);
        A<IPointerDownHandler>(pulsado, h => h.OnPointerDown(datos));
        for (float desde = Time.unscaledTime; Time.unscaledTime - desde < 0.35f;) yield return null;
        A<IBeginDragHandler>(arrastrado, h => h.OnBeginDrag(datos));
        for (int i = 1; i <= 4; i++)
        {
            datos.position = Vector2.Lerp(inicio, fin, i / 4f);
            Input.MoverRaton(datos.position);
            A<IDragHandler>(arrastrado, h => h.OnDrag(datos));
            yield return null;
        }
        Input.MantenerTecla(KeyCode.Mouse0, false);
        var impactos = new List<RaycastResult>();
        EventSystem.current?.RaycastAll(datos, impactos);
        GameObject encima = impactos.Count > 0 ? impactos[0].gameObject : null;
        A<IPointerUpHandler>(pulsado, h => h.OnPointerUp(datos));
        if (pulsado != null && Con<IPointerClickHandler>(encima) == pulsado) A<IPointerClickHandler>(pulsado, h => h.OnPointerClick(datos));
        A<IDropHandler>(Con<IDropHandler>(encima), h => h.OnDrop(datos));
        A<IEndDragHandler>(arrastrado, h => h.OnEndDrag(datos));
        yield return null;   // the release reaches the next frame (and what the drag drew goes) before the next line
    }

    /// <summary>The object or nearest parent with an enabled handler of that kind (where the event system sends it).</summary>
    static GameObject Con<T>(GameObject g) where T : class
    {
        for (var t = g != null ? g.transform : null; t != null; t = t.parent)
            if (t.GetComponents<MonoBehaviour>().Any(m => m.isActiveAndEnabled && m is T)) return t.gameObject;
        return null;
    }

    static void A<T>(GameObject g, Action<T> f) where T : class
    {
        if (g != null) foreach (var h in g.GetComponents<MonoBehaviour>().Where(m => m.isActiveAndEnabled).OfType<T>().ToArray()) f(h);
    }

    /// <summary>Where a person clicks an object: the middle of its rect on screen.</summary>
    static Vector2 CentroEnPantalla(GameObject g)
    {
        if (!(g.transform is RectTransform rt)) return Input.mousePosition;
        var c = new Vector3[4];
        rt.GetWorldCorners(c);
        Vector3 centro = (c[0] + c[2]) * 0.5f;
        var lienzo = g.GetComponentInParent<Canvas>();
        return lienzo == null || lienzo.renderMode == RenderMode.ScreenSpaceOverlay || Camera.main == null ? centro : Camera.main.WorldToScreenPoint(centro);
    }

    /// <summary>Prints the visible UI in hierarchy order, one line each with the object's name (the name to type):
    /// input fields with their placeholder and text, buttons and toggles with their label, and the other texts.</summary>
    public static void Ver()
    {
        Console.WriteLine("  (escena " + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + ")");
        var yo = JugadorDatos.localJugador;
        if (yo != null) Console.WriteLine("  [barco] " + yo.mapaActual + EnMundo(yo.transform));
        foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.parent == null)) Ver(t);
        VerMar();
    }

    /// <summary>What is at sea on screen and can be clicked ("mar X Y"): ships, monsters, towers, other players, sparkles
    /// and chests, each with its name, HP where it has one, and world position.</summary>
    static void VerMar()
    {
        var cam = Camera.main;
        var yo = JugadorDatos.localJugador;
        if (cam == null) return;
        var cosas = UnityEngine.Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
            .Where(m => m is ISeleccionable || m is Brillo || m is Cofre);
        foreach (var m in cosas)
        {
            var t = m is ISeleccionable s ? s.ObtenerTransform() : m.transform;
            if (t == null || (yo != null && t.IsChildOf(yo.transform))) continue;
            var v = cam.WorldToViewportPoint(t.position);
            var col = t.GetComponentInChildren<Collider2D>();
            if (col == null || !col.enabled || !t.GetComponentsInChildren<Renderer>().Any(r => r.enabled)
                || v.x < 0f || v.x > 1f || v.y < 0f || v.y > 1f || !NieblaVision.EstaEnVision(t.position)) continue;
            string que = m switch
            {
                NPCBarco n => n.nombre + " " + n.hp + "/" + n.hpMax,
                Monster o => o.nombre + " " + o.hp + "/" + o.hpMax,
                TorreIsla r => "Torre " + r.hp + "/" + r.hpMax,
                Brillo => "Brillo",
                Cofre c => c.esEvento ? "Cofre de evento" : "Cofre",
                _ => (t.GetComponent<MostrarNombreEnPrefab>()?.nombreJugador ?? t.name) + " " + t.GetComponent<JugadorVida>()?.hp + "/" + t.GetComponent<JugadorVida>()?.hpMax,
            };
            Console.WriteLine(FormattableString.Invariant($"  en el mar [{que}] {t.position.x:0.0} {t.position.y:0.0}"));
        }
    }

    static void Ver(Transform t)
    {
        var g = t.gameObject;
        if (!g.activeInHierarchy) return;
        if (g.TryGetComponent(out TMP_InputField c))
        {
            string valor = c.contentType == TMP_InputField.ContentType.Password ? new string('*', c.text.Length) : c.text;
            Console.WriteLine("  campo [" + g.name + "] (" + Limpio((c.placeholder as TMP_Text)?.text) + "): " + valor);
            foreach (var o in g.GetComponentsInChildren<UnityEngine.UI.Button>())
                Console.WriteLine("  botón [" + g.name + "/" + o.gameObject.name + "] " + Etiqueta(o.gameObject));
            return;
        }
        if (g.TryGetComponent(out UnityEngine.UI.Button b))
        {
            Console.WriteLine("  botón [" + g.name + "] " + Etiqueta(g) + (b.IsInteractable() ? "" : " (inactivo)"));
            return;
        }
        if (g.TryGetComponent(out UnityEngine.UI.Toggle k))
        {
            Console.WriteLine("  casilla [" + g.name + "] " + (k.isOn ? "[x] " : "[ ] ") + Etiqueta(g));
            return;
        }
        if (g.TryGetComponent(out TMP_Text x) && x.enabled && Limpio(x.text) != "")
            Console.WriteLine("  [" + g.name + "] " + Limpio(x.text) + (x is TextMeshPro ? EnMundo(t.parent ?? t) : ""));   // a world plate: where it is, for `mar X Y`
        for (int i = 0; i < t.childCount; i++) Ver(t.GetChild(i));
    }

    /// <summary>The local ship: owner, map, world position (and whether that point is sea or land), HP.</summary>
    public static void Barco()
    {
        var j = JugadorDatos.localJugador;
        if (j == null) { Console.WriteLine("> no hay barco local"); return; }
        var ci = System.Globalization.CultureInfo.InvariantCulture;
        Vector3 p = j.transform.position, l = j.transform.localPosition;
        var mapa = j.transform.parent;
        string suelo = mapa == null ? "fuera de mapa" : SpawnZonaMapa.EsSoloTierra(mapa, l) ? "en tierra" : "en el mar";
        var vida = j.GetComponent<JugadorVida>();
        Console.WriteLine("  barco de " + GuardadoTemporal.usuario + " (id " + j.idUsuario + ") en " + j.mapaActual + " (" + (mapa != null ? mapa.name : "-") + "), " + suelo);
        Console.WriteLine(string.Format(ci, "  posición ({0:0.##}, {1:0.##}), en el mapa ({2:0.##}, {3:0.##})", p.x, p.y, l.x, l.y));
        if (vida != null) Console.WriteLine("  HP " + vida.hp + " / " + vida.hpMax + (vida.estaMuerto ? " (hundido)" : ""));
    }

    static string EnMundo(Transform t) => FormattableString.Invariant($" @ ({t.position.x:0.0}, {t.position.y:0.0})");

    static string Etiqueta(GameObject g) =>
        string.Join(" ", g.GetComponentsInChildren<TMP_Text>().Select(x => Limpio(x.text)).Where(x => x != ""));

    static string Limpio(string s) => (s ?? "").Replace("\u200B", "").Replace("\n", " / ").Trim();
}
