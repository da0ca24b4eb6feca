using System.Collections.Generic;

/// <summary>
/// Índice de StreamingAssets generado al compilar, para donde la carpeta no se puede listar (Android).
/// Esta build no genera índice: la lista vacía hace que RecursoCacheBoot escanee la carpeta en disco.
/// </summary>
public static class LocalStreamingIndex
{
    public static List<string> ListarTodos() => new List<string>();
}
