using System;

/// <summary>Una fila de la tienda de recursos (obtener_tienda_recursos.php); precio por unidad.</summary>
[Serializable]
public class ItemTienda
{
    public int id;
    public string nombre;
    public string columna_recurso;
    public int cantidad;
    public int precio;
    public string moneda;
    public int es_especial;
    public string sprite_url;
}
