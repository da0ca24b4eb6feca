using Mirror;
using TMPro;
using UnityEngine;
using Xunit;

/// <summary>The plates over other players' ships show their clan tag in the colour of the own clan's relation.</summary>
public class PlacasClanTests : EnElMar
{
    public PlacasClanTests() : base(d => d["ajustes"]["coste_crear_clan"] = 1000) { }

    int Clan(int lider, string nombre, string tag) =>
        (int)Post("clan_accion.php", ("idUsuario", lider.ToString()), ("accion", "crear"), ("nombre", nombre), ("tag", tag))["clan_id"];

    [Fact]
    public void LaSiglaDeOtroBarcoSaleVerdeSiEsAliadoYRojaSiEsEnemigo()
    {
        int pepe = Cuenta("pepe");
        Clan(pepe, "Hermanos", "HDM");
        int aliados = Clan(Cuenta("ana"), "Amigos", "AMI"), rivales = Clan(Cuenta("luis"), "Rivales", "RIV");
        Post("clan_accion.php", ("idUsuario", pepe.ToString()), ("accion", "relacion"), ("tag", "AMI"), ("tipo", "alianza"));
        Post("clan_accion.php", ("idUsuario", pepe.ToString()), ("accion", "relacion"), ("tag", "RIV"), ("tipo", "enemigo"));
        JugadorDatos yo = Entrar("pepe", crearCuenta: false);
        NetworkConnectionToClient ana = OtroJugador(2, "ana", yo.mapaActual, aliados, "AMI");
        NetworkConnectionToClient luis = OtroJugador(3, "luis", yo.mapaActual, rivales, "RIV");
        TextMeshPro placaAna = ana.identity.transform.Find("Placa/Nombre").GetComponent<TextMeshPro>();
        TextMeshPro placaLuis = luis.identity.transform.Find("Placa/Nombre").GetComponent<TextMeshPro>();
        // Before the own clan's relations arrive, every tag is gold.
        Assert.Equal(("[AMI] ana", ClanServicio.ColorNeutral), (placaAna.text, placaAna.color));

        // Opening the clan panel fetches the clan at once (the background poll runs every 8 s) and repaints the plates.
        Ordenes("clic BtnClan");
        Esperar(() => placaAna.color == ClanServicio.ColorAliado);
        Assert.Equal(("[RIV] luis", ClanServicio.ColorEnemigo), (placaLuis.text, placaLuis.color));
        Assert.Equal("[HDM] pepe", yo.transform.Find("Placa/Nombre").GetComponent<TextMeshPro>().text);
        Assert.Empty(errores);
    }
}
