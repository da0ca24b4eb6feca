using System.Linq;
using Xunit;

/// <summary>The clan panel at sea (button "BtnClan"): create a clan, take in a pirate who asked to join.</summary>
public class ClanTests : EnElMar
{
    // No chest key: an opened chest's gold stays out of the purse.
    public ClanTests() : base(d => { d["ajustes"]["coste_crear_clan"] = 1000; d["cuenta_inicial"]["llaves"] = 0; }) { }

    [Fact]
    public void CrearClanYAceptarAUnPirataQuePideEntrar()
    {
        JugadorDatos yo = Entrar();
        Ordenes("clic BtnClan");
        Esperar(() => Texto("LadoTxt").Contains("1,000"));
        Ordenes("clic BtnCrearGremio", "escribir Input#1 Hermanos del Mar", "escribir Input#2 hdm", "clic B#1");
        Esperar(() => Texto("Aviso") == "Clan [HDM] Hermanos del Mar creado.");
        Assert.Equal("[HDM] pepe", yo.transform.Find("Placa/Nombre").GetComponent<TMPro.TextMeshPro>().text);
        // The creation cost left the purse (5,000 - 1,000; a sparkle met meanwhile adds at most 200) and the HUD shows it.
        Esperar(() => (int)Post("get_recursos.php", ("id_usuario", yo.idUsuario.ToString()))["oro"] is int oro && oro >= 4000 && oro < 4500
            && Texto("TextoOro") == oro.ToString("N0"));

        // Another pirate asks to join from his own client; the leader reopens the panel and accepts him.
        int ana = Cuenta("ana");
        int clanId = ClanServicio.Instance.ClanId;
        Assert.True((bool)Post("clan_accion.php", ("idUsuario", ana.ToString()), ("accion", "solicitar"), ("clan_id", clanId.ToString()))["ok"]);
        Ordenes("clic BtnCerrarPanel", "clic BtnClan", "clic Tab_solicitudes");
        Esperar(() => Boton("SolBtn") == "Aceptar a ana");
        Ordenes("clic SolBtn#1");
        Esperar(() => Texto("Aviso") == "ana se unió al clan.");
        Ordenes("clic Tab_miembros");
        Esperar(() => Textos("C").Contains("ana"));

        // On the clan-info tab the leader's first click on "Salir del clan" only asks for confirmation.
        Ordenes("clic Tab_anuncio");
        Esperar(() => Textos("Txt").Contains("Enviar anuncio"));
        Ordenes("clic B#2");
        Esperar(() => Textos("Txt").Contains("¿Salir? Si no hay colíder, el clan se eliminará."));
        Assert.Equal(clanId, ClanServicio.Instance.ClanId);
        Assert.Empty(errores);
    }

    static string Boton(string nombre) => UnityEngine.GameObject.Find(nombre)?.GetComponentInChildren<TMPro.TMP_Text>().text;
}
