/*
 * Every member forwards unchanged to the RecursoDiskCache member of the same name, so paths, keys,
 * reads, writes and invalidation behave exactly as they do there. The forwarders add no state or
 * checks of their own. Only part of that class is exposed here: the Dragon, monster, island and
 * file-URL helpers are not forwarded.
 */
using System.Security.Cryptography;
using UnityEngine;

/// <summary>Alias legacy → RecursoDiskCache.</summary>
public static class GlbDiskCache
{
    public static string CarpetaRaiz => RecursoDiskCache.CarpetaRaiz;
    public static string Ruta(string rel) => RecursoDiskCache.Ruta(rel);
    public static bool Existe(string rel) => RecursoDiskCache.Existe(rel);
    public static bool TryLeer(string rel, out byte[] data) => RecursoDiskCache.TryLeer(rel, out data);
    public static void Guardar(string rel, byte[] data) => RecursoDiskCache.Guardar(rel, data);
    public static void BorrarTodo() => RecursoDiskCache.BorrarTodo();
    /// <summary>
    /// Like the direct call, this deletes the whole cache folder when the stored app version
    /// differs.
    /// </summary>
    public static bool InvalidarSiCambioVersionApp() => RecursoDiskCache.InvalidarSiCambioVersionApp();
    public static string ClaveShip(int id) => RecursoDiskCache.ClaveShip(id);
    public static string ClaveNpc(int id) => RecursoDiskCache.ClaveNpc(id);
    public static string ClaveNpcTipo(int tipo) => RecursoDiskCache.ClaveNpcTipo(tipo);
    public static string ClaveJack() => RecursoDiskCache.ClaveJack();
    public static string ClaveUrl(string url) => RecursoDiskCache.ClaveUrl(url);
    public static string ClaveDesdePathStreaming(string pathDisco) => RecursoDiskCache.ClaveDesdePathStreaming(pathDisco);
}
