/*
 * Serializable data classes for one mission and its route points, with state flags that compare
 * the `estado` string and two lookups over the point list. `TextoRecompensa` joins the positive
 * reward amounts into one sentence. `IndicePuntoActual` and `PuntoActual` find the first point
 * still pending.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.UI;

[Serializable]
public class MisionPunto
{
    public float x;
    public float y;
    /// <summary>
    /// A value of 0 marks the point as pending; `IndicePuntoActual` treats any other value as done.
    /// </summary>
    public int ok;
}

[Serializable]
public class MisionDatos
{
    public string tipo = "";
    public string titulo = "";
    public string descripcion = "";
    public string estado = "disponible";
    public int progreso;
    public int objetivo = 1;
    public int recompensa_oro;
    public int recompensa_exp;
    public int recompensa_perlas;
    public int recompensa_pel;
    public int cooldown_segundos;
    public int nivel_ref = 1;
    public int ciclo_id;
    public string mapa = "";
    public List<MisionPunto> puntos = new List<MisionPunto>();
    public bool bloqueada;

    /// <summary>
    /// These are exact, case-sensitive string matches, so an `estado` outside these five values
    /// makes every flag false.
    /// </summary>
    public bool EstaActiva => estado == "activa";
    public bool EstaLista => estado == "lista";
    public bool EstaDisponible => estado == "disponible";
    public bool EstaCancelada => estado == "cancelada";
    public bool EstaReclamada => estado == "reclamada";
    public bool PuedeAceptar => EstaDisponible && !bloqueada;

    public string TextoRecompensa()
    {
        // Only positive amounts produce a part; zero or negative rewards are left out.
        var partes = new List<string>(4);
        if (recompensa_oro > 0)
            partes.Add(BazarUI.OroTxt(recompensa_oro) + " oro");
        if (recompensa_exp > 0)
            partes.Add(recompensa_exp + " exp");
        if (recompensa_perlas > 0)
            partes.Add(BazarUI.OroTxt(recompensa_perlas) + " perlas");
        if (recompensa_pel > 0)
            partes.Add(BazarUI.OroTxt(recompensa_pel) + " PEL");
        // With only `recompensa_exp` = 50 the result is "50 exp"; with three parts A, B and C it
        // becomes "A, B y C".
        if (partes.Count == 0) return "sin recompensa";
        if (partes.Count == 1) return partes[0];
        string ultimo = partes[partes.Count - 1];
        partes.RemoveAt(partes.Count - 1);
        return string.Join(", ", partes) + " y " + ultimo;
    }

    /// Índice del siguiente punto pendiente.
    public int IndicePuntoActual()
    {
        // Returns -1 when the list is null, empty or fully completed; null entries are skipped,
        // not counted as pending.
        if (puntos == null) return -1;
        for (int i = 0; i < puntos.Count; i++)
        {
            if (puntos[i] != null && puntos[i].ok == 0)
                return i;
        }
        return -1;
    }

    public MisionPunto PuntoActual()
    {
        int i = IndicePuntoActual();
        // Null means there is no pending point.
        return i < 0 ? null : puntos[i];
    }
}
