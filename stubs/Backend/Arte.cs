// Parte del sustituto del servicio web PHP del juego: las imágenes subidas desde el panel (uploads/…), pedidas por URL.
namespace Backend;

public static class Arte
{
    /// <summary>PNG blanco de 64×64: el arte que falta (aquí nadie subió las imágenes del panel).</summary>
    static readonly byte[] Blanco = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAEAAAABACAYAAACqaXHeAAAAYElEQVR42u3QAQ0AAAwCIPuX1hzfIQLpcxEgQIAAAQIECBAgQIAAAQIECBAgQIAAAQIECBAgQIAAAQIECBAgQIAAAQIECBAgQIAAAQIECBAgQIAAAQIECBAgQIAAAQLuG0bQw7Ko2TvAAAAAAElFTkSuQmCC");

    /// <summary>GET /uploads/ruta: cualquier imagen (png, jpg) responde el PNG blanco en su lugar; otra cosa no existe.</summary>
    public static void Mapear(WebApplication app)
    {
        app.MapGet("/uploads/{**ruta}", (string ruta) =>
            new[] { ".png", ".jpg", ".jpeg" }.Any(x => ruta.EndsWith(x, StringComparison.OrdinalIgnoreCase)) ? Results.File(Blanco, "image/png") : Results.NotFound());
    }
}
