using System.Text;
using System.Threading;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;

public class AstilleroUITests : Entorno
{
    const string Elites = "[{\"id\":1,\"nombre\":\"Balandra\",\"pel_requerido\":0},{\"id\":2,\"nombre\":\"Fragata\",\"pel_requerido\":100}]";

    public override void Dispose()
    {
        PirateRealmsApi.SetBaseUrl("");
        GuardadoTemporal.pel = GuardadoTemporal.diseño = GuardadoTemporal.idUsuario = 0;
        Motor.DescargarEscena();
        base.Dispose();
    }

    static void Esperar(System.Func<bool> listo)
    {
        for (int i = 0; i < 1000 && !listo(); i++) { Motor.Cuadro(); Thread.Sleep(5); }
        Assert.True(listo());
    }

    static Button Boton(int id) => GameObject.Find("BtnElite_" + id).GetComponent<Button>();

    static void Clic(Button b) =>
        b.OnPointerClick(new PointerEventData(EventSystem.current) { button = PointerEventData.InputButton.Left });

    [Fact]
    public void ElCandadoSigueLosPelYElegirPasaPorElSelector()
    {
        int guardados = 0;
        using var srv = new ServidorHttpPrueba(ruta =>
        {
            if (ruta.EndsWith("/obtener_elites.php")) return Encoding.UTF8.GetBytes(Elites);
            if (ruta.EndsWith("/guardar_elite.php")) { Interlocked.Increment(ref guardados); return new byte[0]; }
            return null;
        });
        PirateRealmsApi.SetBaseUrl(srv.Base);
        GuardadoTemporal.idUsuario = 7;
        GuardadoTemporal.pel = 60;
        new GameObject("AstilleroPanel", typeof(RectTransform)).AddComponent<AstilleroUI>();
        new GameObject("Astillero").AddComponent<AstilleroSelector>();
        Esperar(() => GameObject.Find("BtnElite_2") != null);

        Assert.True(Boton(1).interactable);
        Assert.False(Boton(2).interactable);
        // Un barco bloqueado no se elige.
        Clic(Boton(2));
        Assert.Equal(0, GuardadoTemporal.diseño);

        Clic(Boton(1));
        Assert.Equal(1, GuardadoTemporal.diseño);
        Esperar(() => Volatile.Read(ref guardados) == 1);
        // El barco en uso queda marcado y no se vuelve a elegir.
        Assert.False(Boton(1).interactable);
        Assert.Equal(Loc.T("astillero.en_uso"), Boton(1).GetComponentInChildren<TMPro.TextMeshProUGUI>().text);
    }
}
