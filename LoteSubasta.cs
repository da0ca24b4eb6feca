/*
 * Serializable data for one auction lot: the item offered, its minimum price, the current leading
 * bid and bidder, the previous winner and the player's own offer.
 */
using System;

/// <summary>Un lote de la ronda de subasta (obtener_subasta.php / pujar_subasta.php).</summary>
[Serializable]
public class LoteSubasta
{
    public int id;
    public string nombre;
    public string columna_recurso;
    public int cantidad;
    public string descripcion;
    public int precio_minimo;
    public string sprite_url;
    public int lider_id;
    public string lider_nombre;
    public int monto;
    public int ultimo_ganador_id;
    public string ultimo_ganador_nombre;
    public int ultimo_monto;
    public int tu_oferta;
}
