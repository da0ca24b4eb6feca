/*
 * Feeds one JSON resource snapshot to SessionManager twice: first restricted to gold and pearls,
 * then whole. It runs on a fresh component whose fields start at zero.
 */
using SimpleJSON;
using UnityEngine;
using Xunit;

public class SessionManagerTests : Entorno
{
    readonly SessionManager sm;

    public SessionManagerTests() => sm = new GameObject("SessionManager").AddComponent<SessionManager>();

    public override void Dispose()
    {
        Object.DestroyImmediate(sm.gameObject);
        base.Dispose();
    }

    [Fact]
    public void RecompensaDeMisionSoloTocaOroYPerlasYElLoginAplicaElSnapshotEntero()
    {
        JSONNode r = JSON.Parse("{\"oro\":500,\"perlas\":7,\"exp\":90,\"mojos\":3,\"bala_fuego\":12}");

        SessionManager.AplicarRecursosClienteDesdeJson(r, soloOroYPerlas: true);
        // With soloOroYPerlas set, only oro and perlas change; exp, mojos and balaFuego keep their
        // zero.
        Assert.Equal((500, 7, 0, 0, 0), (sm.oro, sm.perlas, sm.exp, sm.mojos, sm.balaFuego));

        SessionManager.AplicarRecursosClienteDesdeJson(r);
        Assert.Equal((500, 7, 90, 3, 12), (sm.oro, sm.perlas, sm.exp, sm.mojos, sm.balaFuego));
    }
}
