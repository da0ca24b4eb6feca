using System;
using System.Text.Json.Nodes;
using UnityEngine;
using Xunit;

/// <summary>Item icons by resource column, read from the shop list of the web-service stand-in.</summary>
public class ItemsCatalogoTests : ConServicio
{
    // The shop as the admin may leave it: a gold row without an image before two with one; the key without an image.
    public ItemsCatalogoTests() : base(d => d["tienda"] = JsonNode.Parse("[" +
        "{\"id\":1,\"nombre\":\"Oro x100\",\"columna_recurso\":\" Oro \",\"sprite_url\":\"\"}," +
        "{\"id\":2,\"nombre\":\"Oro x500\",\"columna_recurso\":\"oro\",\"sprite_url\":\"uploads/items/oro.png\"}," +
        "{\"id\":3,\"nombre\":\"Oro x900\",\"columna_recurso\":\"oro\",\"sprite_url\":\"uploads/items/oro2.png\"}," +
        "{\"id\":4,\"nombre\":\"Llave\",\"columna_recurso\":\"llaves\"}]")) { }

    public override void Dispose()
    {
        if (ItemsCatalogo.Instance != null) UnityEngine.Object.DestroyImmediate(ItemsCatalogo.Instance.gameObject);
        base.Dispose();
    }

    [Fact]
    public void CadaColumnaTomaElIconoDeSuPrimeraFilaConImagen()
    {
        if (ItemsCatalogo.Instance != null) UnityEngine.Object.DestroyImmediate(ItemsCatalogo.Instance.gameObject);
        bool listo = false;
        Action alListo = () => listo = true;
        ItemsCatalogo.OnCatalogoListo += alListo;
        try
        {
            var cat = ItemsCatalogo.Asegurar();
            Assert.Null(cat.Obtener("oro"));
            Esperar(() => listo);

            Assert.Equal("uploads/items/oro.png", cat.Obtener(" ORO ").spriteUrl);
            Assert.Null(cat.Obtener("llaves"));
        }
        finally { ItemsCatalogo.OnCatalogoListo -= alListo; }
    }
}
