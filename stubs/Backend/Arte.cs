// Parte del sustituto del servicio web PHP del juego: las imágenes subidas desde el panel (uploads/…), pedidas por URL.
namespace Backend;

public static class Arte
{
    /// <summary>PNG blanco de 64×64: el arte que falta (aquí nadie subió las imágenes que el catálogo nombra).</summary>
    static readonly byte[] Blanco = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAAYElEQVR42u3QAQ0AAAwCIPuX1hzfIQLpcxEgQIAAAQIECBAgQIAAAQIECBAgQIAAAQIECBAgQIAAAQIECBAgQIAAAQIECBAgQIAAAQIECBAgQIAAAQIECBAgQIAAAQLuG0bQw7Ko2TvAAAAAAElFTkSuQmCC");

    /// <summary>GET /uploads/ruta.png: la imagen que el catálogo nombra (sprite_url); otra ruta no existe.</summary>
    public static void Mapear(WebApplication app, Estado e)
    {
        app.MapGet("/uploads/{**ruta}", (string ruta) =>
        {
            bool nombrada;
            lock (e.Cerrojo) nombrada = e.D.ToJsonString().Contains("\"uploads/" + ruta + "\"");
            return nombrada && ruta.EndsWith(".png") ? Results.File(Blanco, "image/png") : Results.NotFound();
        });
    }
}
