using System;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

public class ItemsCatalogoTests : Entorno
{
    public override void Dispose()
    {
        if (ItemsCatalogo.Instance != null) UnityEngine.Object.DestroyImmediate(ItemsCatalogo.Instance.gameObject);
        PirateRealmsApi.SetBaseUrl("");
        base.Dispose();
    }

    [Fact]
    public void CadaColumnaTomaElIconoDeSuPrimeraFilaConImagen()
    {
        const string tienda = "[" +
            "{\"id\":1,\"nombre\":\"Oro x100\",\"columna_recurso\":\" Oro \",\"sprite_url\":\"\"}," +
            "{\"id\":2,\"nombre\":\"Oro x500\",\"columna_recurso\":\"oro\",\"sprite_url\":\"uploads/items/oro.png\"}," +
            "{\"id\":3,\"nombre\":\"Oro x900\",\"columna_recurso\":\"oro\",\"sprite_url\":\"uploads/items/oro2.png\"}," +
            "{\"id\":4,\"nombre\":\"Llave\",\"columna_recurso\":\"llaves\"}]";
        using var srv = new ServidorHttpPrueba(ruta => ruta == "/juego/obtener_tienda_recursos.php" ? Encoding.UTF8.GetBytes(tienda) : null);
        PirateRealmsApi.SetBaseUrl(srv.Base);
        if (ItemsCatalogo.Instance != null) UnityEngine.Object.DestroyImmediate(ItemsCatalogo.Instance.gameObject);
        bool listo = false;
        Action alListo = () => listo = true;
        ItemsCatalogo.OnCatalogoListo += alListo;
        try
        {
            var cat = ItemsCatalogo.Asegurar();
            Assert.Null(cat.Obtener("oro"));
            for (int i = 0; i < 1000 && !listo; i++) { Motor.Cuadro(); Thread.Sleep(5); }
            Assert.True(listo);

            Assert.Equal("uploads/items/oro.png", cat.Obtener(" ORO ").spriteUrl);
            Assert.Null(cat.Obtener("llaves"));
        }
        finally { ItemsCatalogo.OnCatalogoListo -= alListo; }
    }
}
