using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.AspNetCore.Builder;
using Mirror;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

/// <summary>The mapa scene as the start builds it, run by the dedicated server against the web-service stand-in.</summary>
public class EscenaMapaTests : Entorno
{
    readonly List<string> errores = new List<string>();
    readonly WebApplication backend = Backend.Servicio.Crear(0);

    public EscenaMapaTests()
    {
        backend.StartAsync().GetAwaiter().GetResult();
        Debug.Escrito += Anotar;
    }

    void Anotar(string texto, LogType tipo)
    {
        if (tipo == LogType.Error || tipo == LogType.Exception) errores.Add(texto);
    }

    public override void Dispose()
    {
        Debug.Escrito -= Anotar;
        if (NetworkServer.active) NetworkManager.singleton.StopServer();
        Motor.DescargarEscena();
        Application.isBatchMode = false;
        PirateRealmsApi.UrlServicio = null;
        PirateRealmsApi.SetBaseUrl("");
        base.Dispose();
        backend.StopAsync().GetAwaiter().GetResult();
        backend.DisposeAsync().AsTask().GetAwaiter().GetResult();
    }

    static int Cuantos<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Length;

    [Fact]
    public void ServidorDedicadoCargaMapaArrancaYSusSpawnersLlenanElMundoSinErrores()
    {
        // Como `Game -batchmode --api URL --escena mapa`.
        Application.isBatchMode = true;
        PirateRealmsApi.UrlServicio = backend.Urls.First();
        Program.Iniciar("mapa");

        DateTime fin = DateTime.Now.AddSeconds(60);
        while (DateTime.Now < fin && (Cuantos<NPCBarco>() == 0 || Cuantos<Cofre>() == 0 || Cuantos<Brillo>() == 0 || Cuantos<Monster>() == 0))
        {
            Motor.Cuadro();
            Thread.Sleep(5);
        }
        // Unos cuadros más con los bucles del servidor en marcha.
        for (int i = 0; i < 60; i++) { Motor.Cuadro(); Thread.Sleep(5); }

        Assert.Equal("mapa", SceneManager.GetActiveScene().name);
        Assert.True(NetworkServer.active);
        Assert.True(Cuantos<NPCBarco>() > 0 && Cuantos<Cofre>() > 0 && Cuantos<Brillo>() > 0 && Cuantos<Monster>() > 0);
        // Los mapas del servicio existen bajo "Mapas" (clonados de la plantilla de la escena) con sus bordes.
        Assert.NotNull(MapasDesdeAdmin.Buscar("Mapa_1_2"));
        Assert.NotNull(MapasDesdeAdmin.Buscar("Mapa_1_2").Find("Bordes/BordeArriba"));
        Assert.Empty(errores);
    }
}
