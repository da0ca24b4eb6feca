// The input device stand-in: the console. Each typed line is one action, taken between frames:
//   clic NOMBRE | escribir NOMBRE TEXTO | enviar NOMBRE | tecla KEYCODE | mar X Y | esperar SEGUNDOS | ver | salir
using System;
using System.Collections.Concurrent;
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

    public Consola(TextReader entrada)
    {
        var hilo = new Thread(() =>
        {
            string l;
            while ((l = entrada.ReadLine()) != null) lineas.Enqueue(l);
        }) { IsBackground = true };
        hilo.Start();
    }

    /// <summary>Takes the next typed action, unless a wait is running.</summary>
    public void Atender()
    {
        if (Time.realtimeSinceStartup < esperarHasta) return;
        if (lineas.TryDequeue(out var linea)) Ejecutar(linea);
    }

    public void Ejecutar(string linea)
    {
        var p = linea.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        if (p.Length == 0) return;
        string orden = p[0].ToLowerInvariant(), arg = p.Length > 1 ? p[1] : "", resto = p.Length > 2 ? p[2] : "";
        switch (orden)
        {
            case "clic": Clic(arg); break;
            case "escribir": Campo(arg)?.Escribir(resto); break;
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
            case "salir": Application.Quit(); break;
            default: Console.WriteLine("> órdenes: clic, escribir, enviar, tecla, mar, esperar, ver, salir"); break;
        }
    }

    static float Num(string s) => float.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var f) ? f : 0f;

    static GameObject Buscar(string nombre) =>
        UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Select(t => t.gameObject)
            .LastOrDefault(g => g.activeInHierarchy && g.name == nombre);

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
        var datos = new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left };
        for (var t = g.transform; t != null; t = t.parent)
        {
            var h = t.GetComponents<IPointerClickHandler>();
            if (h.Length == 0) continue;
            foreach (var d in t.GetComponents<IPointerDownHandler>()) d.OnPointerDown(datos);
            foreach (var u in t.GetComponents<IPointerUpHandler>()) u.OnPointerUp(datos);
            foreach (var c in h) c.OnPointerClick(datos);
            return;
        }
        Console.WriteLine("> " + nombre + " no responde a clics");
    }

    /// <summary>Prints the texts of the visible UI, one line each, with the object's name.</summary>
    public static void Ver()
    {
        foreach (var t in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
            if (!string.IsNullOrWhiteSpace(t.text)) Console.WriteLine("  [" + t.gameObject.name + "] " + t.text.Replace("\n", " / "));
        foreach (var c in UnityEngine.Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None))
            Console.WriteLine("  [" + c.gameObject.name + "] campo: " + c.text);
    }
}
