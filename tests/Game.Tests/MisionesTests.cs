using System.Linq;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

/// <summary>Captain, level and season missions at sea, their waypoint markers, and the missions button
/// with its panel's rows (accept, cancel, claim).</summary>
public class MisionesTests : EnElMar
{
    public MisionesTests() : base(d =>
    {
        MisionDe(d["misiones"], "brillos_oro")["objetivo"] = 1;
        // Every sparkle pays gold (the seed draws gold, EXP or pearls).
        d["recompensas"]["brillo"] = new JsonArray(MisionDe(d["recompensas"]["brillo"], "oro", "recurso").DeepClone());
        // Level 2's mission: one sparkle; the account has the EXP it asks for.
        d["cuenta_inicial"]["exp"] = 1000;
        var nivel2 = d["misiones_nivel"][0];
        nivel2["ubicaciones"] = 0; nivel2["brillos"] = 1; nivel2["npc1"]["objetivo"] = 0;
        // Season: one sinking of a monster of the own level.
        MisionDe(d["temporada"]["misiones"], "monstruos")["objetivo"] = 1;
        foreach (var m in d["monstruos"].AsArray()) m["nivel"] = 1;
    }) { }

    static JsonNode MisionDe(JsonNode lista, string tipo, string campo = "tipo") => lista.AsArray().First(m => (string)m[campo] == tipo);

    static Brillo TocarBrillo(JugadorDatos yo)
    {
        Brillo brillo = null;
        Esperar(() => (brillo = Object.FindObjectsByType<Brillo>(FindObjectsSortMode.None).FirstOrDefault(b => b.mapa == yo.mapaActual)) != null);
        // The ship sails onto it and stays until the sparkle pays (0.2 s inside).
        Esperar(() => { if (brillo != null) yo.transform.position = brillo.transform.position; return brillo == null; });
        return brillo;
    }

    [Fact]
    public void MisionDeCapitanAceptarProgresarYReclamar()
    {
        JugadorDatos yo = Entrar();
        Ordenes("clic BtnMisiones", "clic Mision_brillos_oro/Aceptar", "clic TabMis");
        Esperar(() => Texto("Txt") == "- Brilloro");
        TocarBrillo(yo);
        // The sparkle's gold counts on the server, the next poll brings it to the HUD panel by the minimap.
        Esperar(() => Texto("Txt") == "[OK] Brilloro");
        int oro = SessionManager.instance.oro;
        Ordenes("clic Mision_brillos_oro/Reclamar");
        Esperar(() => SessionManager.instance.oro == oro + 1000);
        Esperar(() => Texto("Txt") == "Ninguna activa.");
        Assert.Empty(errores);
    }

    [Fact]
    public void ConUnaMisionActivaOtraSeRechazaYLaActivaSeCancela()
    {
        Entrar();
        Ordenes("clic BtnMisiones", "clic Mision_cofres/Aceptar");
        // The HUD box and the panel's row show the progress; the refused accept's message shows in the panel.
        Esperar(() => Texto("Txt") == "- Saqueador (0/3)" && Texto("Mision_cofres/Progreso") == "0/3");
        Ordenes("clic Mision_brillos_oro/Aceptar");
        Esperar(() => Texto("MisionesPanel/MensajeMisiones") == "Ya tienes una misión activa.");
        Assert.True(MisionesServicio.Instance.Obtener("brillos_oro").EstaDisponible);
        Ordenes("clic Mision_cofres/Cancelar");
        Esperar(() => Texto("Txt") == "Ninguna activa." && MisionesServicio.Instance.Obtener("cofres").EstaCancelada);
        Assert.Empty(errores);
    }

    [Fact]
    public void LasUbicacionesDeLaMisionSeMarcanYAlLlegarAvanza()
    {
        JugadorDatos yo = Entrar();
        Esperar(() => MisionesServicio.Instance?.Obtener("coordenadas") != null);
        MisionesServicio.Instance.Aceptar("coordenadas");
        MisionDatos m = null;
        Esperar(() => (m = MisionesServicio.Instance.MisionCoordenadasActiva()) != null && m.puntos.Count == 1);
        Transform mapa = MapasDesdeAdmin.Buscar(yo.mapaActual);
        Vector3 punto = mapa.TransformPoint(new Vector3(m.puntos[0].x, m.puntos[0].y, 0f));
        GameObject marca = null;
        Esperar(() => (marca = GameObject.Find("_MisionMarca")) != null && marca.activeInHierarchy);
        Assert.True(Vector2.Distance(marca.transform.position, punto) < 0.01f);

        yo.transform.position = punto;   // the ship sails onto the mark
        Esperar(() => Texto("TextoNotificacion") == "Has llegado a la ubicación (1/3).");
        Esperar(() => (m = MisionesServicio.Instance.MisionCoordenadasActiva())?.progreso == 1 && m.puntos.Count == 2);
        // The mark moves on to the next point.
        Vector3 siguiente = mapa.TransformPoint(new Vector3(m.puntos[1].x, m.puntos[1].y, 0f));
        Esperar(() => Vector2.Distance(marca.transform.position, siguiente) < 0.01f);
        Assert.Empty(errores);
    }

    [Fact]
    public void LaMisionDeNivelCumplidaSubeElNivelEnElServidorYLoAnuncia()
    {
        JugadorDatos yo = Entrar();
        Esperar(() => MisionNivelServicio.Instance != null && MisionNivelServicio.Instance.PuedeAceptar);
        Ordenes("clic BtnMisiones", "clic MisionNivel/Aceptar");
        Esperar(() => Texto("Txt") == "* Bautismo de fuego (0/1)");
        TocarBrillo(yo);
        Esperar(() => yo.nivelDesbloqueado == 2);
        Assert.Equal(2, SessionManager.instance.nivelDesbloqueado);
        Esperar(() => TableroEventosRed.LineasCliente.Any(e => e.tipo == TableroEventosRed.TipoLevelUp && e.actor == "pepe" && e.extra == "2"));
        Assert.Empty(errores);
    }

    [Fact]
    public void LaMisionDeNivelAceptadaSeCancelaDesdeElPanel()
    {
        Entrar();
        Esperar(() => MisionNivelServicio.Instance != null && MisionNivelServicio.Instance.PuedeAceptar);
        Ordenes("clic BtnMisiones", "clic MisionNivel/Aceptar");
        Esperar(() => Texto("Txt") == "* Bautismo de fuego (0/1)");
        Ordenes("clic MisionNivel/Cancelar");
        Esperar(() => Texto("Txt") == "Ninguna activa." && MisionNivelServicio.Instance.EstaCancelada);
        Assert.Empty(errores);
    }

    [Fact]
    public void HundirUnMonstruoDeSuNivelCuentaParaLaTemporadaYSeReclama()
    {
        JugadorDatos yo = Entrar();
        Monster monstruo = null;
        Esperar(() => (monstruo = Object.FindObjectsByType<Monster>(FindObjectsSortMode.None).FirstOrDefault()) != null);
        // The own harpoons sink it (the server applies the hit).
        monstruo.RecibirDanioArpon(monstruo.hp, yo.gameObject);
        TemporadaMisionDatos t = null;
        Esperar(() => (t = TemporadaServicio.Instance?.Misiones.FirstOrDefault(x => x.tipo == "monstruos")) != null && t.puedeReclamar);
        int oro = SessionManager.instance.oro;
        Ordenes("clic BtnMisiones", "clic Temporada_monstruos/Reclamar");
        Esperar(() => SessionManager.instance.oro == oro + 3000);
        Assert.Empty(errores);
    }

    [Fact]
    public void ElBotonDeMisionesAbreYCierraSuPanel()
    {
        Entrar();
        Ordenes("clic BtnMisiones");
        Assert.True(GameObject.Find("MisionesPanel")?.activeInHierarchy);
        Ordenes("clic BtnMisiones");
        Assert.Null(GameObject.Find("MisionesPanel"));
    }
}
