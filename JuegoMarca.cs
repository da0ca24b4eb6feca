using UnityEngine;

/// <summary>Logo del juego para la pantalla de login.</summary>
public static class JuegoMarca
{
    static Sprite _logo;

    /// <summary>El sprite de Resources "Logo"; si falta, un cuadro blanco.</summary>
    public static Sprite Logo()
    {
        if (_logo != null) return _logo;
        _logo = Resources.Load<Sprite>("Logo");
        if (_logo == null)
        {
            Texture2D blanca = Texture2D.whiteTexture;
            _logo = Sprite.Create(blanca, new Rect(0, 0, blanca.width, blanca.height), new Vector2(0.5f, 0.5f), 100f);
        }
        return _logo;
    }
}
