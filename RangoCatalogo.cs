/// <summary>
/// Catálogo de rangos PB de las placas de nombre. Hoy ni el backend publica rangos ni nada los lee,
/// así que no hay nada que precargar.
/// </summary>
public static class RangoCatalogo
{
    public static void Asegurar() { }
}
