/*
 * Turns per-player skill levels fetched from a web endpoint into combat values (boost duration,
 * rocket damage, repair per tick, repair-bullet healing, crit chance, firing range) and replicates
 * them through Mirror SyncVars. The local client and the server each fetch levels by user id,
 * retry at startup and then poll periodically. Every successful fetch goes through
 * AplicarJsonNiveles, which clamps levels, looks up the tables, fills a local cache and a
 * 45-second prediction, then pushes values to the network. On the server that writes the SyncVars
 * directly. On a client it sends a command, and this class's own command makes the server re-read
 * the endpoint itself. Readers use the public properties or the static helpers, which fall back to
 * level-1 values when the component is missing.
 */
using System.Collections;
using Mirror;
using SimpleJSON;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// Mejoras/skills MySQL → stats en partida (velocidad, cohete, reparación, crítico, vigía, bala reparar).
/// Sin nivel válido equivale a nivel 1.
/// </summary>
public class JugadorHabilidades : NetworkBehaviour
{
  /// <summary>
  /// Set on local start and cleared in OnStopLocalPlayer; DeJugadorLocal fills it lazily when it is
  /// still null.
  /// </summary>
  public static JugadorHabilidades Local { get; private set; }

  /// <summary>
  /// Prefers the session id when positive, else the temporarily saved id; a result of zero or less
  /// means no user, and every local loader stops on it.
  /// </summary>
  static int IdUsuarioLocal()
  {
    if (SessionManager.instance != null && SessionManager.instance.id > 0)
      return SessionManager.instance.id;
    return GuardadoTemporal.idUsuario;
  }

  /// <summary>
  /// True if any of three sources marks this object as the local player: its NetworkIdentity flag,
  /// Mirror's NetworkClient.localPlayer, or JugadorDatos.localJugador.
  /// </summary>
  bool EsJugadorLocal()
  {
    var ni = netIdentity != null ? netIdentity : GetComponent<NetworkIdentity>();
    if (ni != null && ni.isLocalPlayer)
      return true;
    if (NetworkClient.localPlayer != null && NetworkClient.localPlayer.gameObject == gameObject)
      return true;
    if (JugadorDatos.localJugador != null && JugadorDatos.localJugador.gameObject == gameObject)
      return true;
    return false;
  }

  /// <summary>
  /// Only the server writes these, in AplicarEnServidor and AplicarCuraBalaRepararEnServidor;
  /// clients read them as the last fallback through ValorTabla.
  /// </summary>
  [SyncVar] public int nivelVelocidad = 1;
  [SyncVar] public int nivelCohete = 1;
  [SyncVar] public int nivelReparacion = 1;
  [SyncVar] public int nivelCritico = 1;
  [SyncVar] public int nivelVigia = 1;
  [SyncVar] public int nivelBalaReparar = 1;

  /// <summary>
  /// Stay 0 until the server applies a fetch, and ElegirInt/ElegirFloat treat 0 as missing.
  /// </summary>
  [SyncVar] public float efectoDuracionSync;
  [SyncVar] public int efectoCoheteSync;
  [SyncVar] public int efectoReparacionSync;
  [SyncVar] public int efectoCriticoSync;
  [SyncVar] public float efectoRangoSync;
  [SyncVar] public int efectoCuraBalaRepararSync;

  // Nivel 1 = base del juego.
  static readonly float[] DuracionVelocidad = { 0f, 2.5f, 3f, 3.5f, 4f, 5f };
  /// <summary>
  /// Index 0 is padding: ValorTabla clamps the level to at least 1, so the index equals the level.
  /// Table sizes match the clamps in AplicarJsonNiveles: 16 entries allow levels 1–15, 11 entries
  /// allow 1–10, and DuracionVelocidad's 6 entries allow 1–5.
  /// </summary>
  static readonly int[] DanioCohete = { 0, 900, 960, 1050, 1170, 1320, 1500, 1620, 1800, 1980, 2130, 2280, 2430, 2520, 2700, 3000 };
  static readonly int[] ReparacionHp = { 0, 400, 430, 460, 490, 520, 540, 555, 580, 610, 660 };
  static readonly int[] CuraBalaReparar = { 0, 1500, 1800, 2100, 2500, 2800, 3100, 3500, 3800, 4100, 4500 };
  /// <summary>
  /// Whole percent; CriticoFraccion divides by 100, so level 4 gives 9 and then 0.09.
  /// </summary>
  static readonly int[] CriticoPct = { 0, 5, 6, 7, 9, 10, 12, 13, 15, 16, 17, 19, 20, 22, 23, 25 };
  static readonly float[] RangoVigia = { 0f, 3.5f, 3.8f, 4.1f, 4.4f, 4.7f, 5f, 5.3f, 5.6f, 5.9f, 6.2f, 6.5f, 6.8f, 7.1f, 7.3f, 7.5f };

  // -1 = sin dato; evita 0 como “válido”.
  float _efectoDuracion = -1f;
  /// <summary>
  /// Checked first by the Elegir helpers, so once this instance has fetched its own data it ignores
  /// the replicated values.
  /// </summary>
  int _efectoCohete = -1;
  int _efectoReparacion = -1;
  int _efectoCuraBalaReparar = -1;
  int _efectoCritico = -1;
  float _efectoRango = -1f;
  // Predicción inmediata tras guardar (misma conexión): evita esperar el GET.
  float _predichoDuracion = -1f;
  int _predichoCohete = -1;
  int _predichoReparacion = -1;
  int _predichoCuraBalaReparar = -1;
  int _predichoCritico = -1;
  float _predichoRango = -1f;
  /// <summary>
  /// Real-time deadline set 45 s after each apply; 0 means no prediction was ever made.
  /// </summary>
  float _predichoHasta;

  /// <summary>
  /// Start-once guards. IniciarCargaLocalConReintentos can be reached from OnStartLocalPlayer,
  /// OnStartClient and Start. _comandoEnviado tells the local retry loop that a command reached the
  /// server path.
  /// </summary>
  bool _cargaLocalArrancada;
  bool _pollLocalArrancado;
  bool _pollServidorArrancado;
  bool _comandoEnviado;

  /// <summary>
  /// Each property resolves in order: local cache, replicated value, live prediction, then the
  /// table at the replicated level. For example, on a remote client before any sync the cache is -1
  /// and the SyncVar is 0, so the result is DuracionVelocidad[nivelVelocidad], which is 2.5 at
  /// level 1.
  /// </summary>
  public float DuracionBoostSeg =>
    ElegirFloat(_predichoDuracion, efectoDuracionSync, _efectoDuracion, ValorTabla(DuracionVelocidad, nivelVelocidad, 2.5f));

  public int DanioCoheteBase =>
    ElegirInt(_predichoCohete, efectoCoheteSync, _efectoCohete, ValorTabla(DanioCohete, nivelCohete, CombateBalance.DanioBaseCohete));

  public int ReparacionPorTick =>
    ElegirInt(_predichoReparacion, efectoReparacionSync, _efectoReparacion, ValorTabla(ReparacionHp, nivelReparacion, 400));

  public int CuraBalaRepararActual =>
    ElegirInt(_predichoCuraBalaReparar, efectoCuraBalaRepararSync, _efectoCuraBalaReparar, ValorTabla(CuraBalaReparar, nivelBalaReparar, 1500));

  public float CriticoFraccion =>
    ElegirInt(_predichoCritico, efectoCriticoSync, _efectoCritico, ValorTabla(CriticoPct, nivelCritico, 5)) / 100f;

  public float RangoVigiaActual =>
    ElegirFloat(_predichoRango, efectoRangoSync, _efectoRango, ValorTabla(RangoVigia, nivelVigia, 3.5f));

  /// <summary>
  /// These helpers accept null and return the level-1 value, so callers need no component check.
  /// </summary>
  public static float DuracionBoostDe(JugadorHabilidades h) =>
    h != null ? h.DuracionBoostSeg : 2.5f;

  public static int DanioCoheteDe(JugadorHabilidades h) =>
    h != null ? h.DanioCoheteBase : CombateBalance.DanioBaseCohete;

  public static int ReparacionDe(JugadorHabilidades h) =>
    h != null ? h.ReparacionPorTick : 400;

  public static int CuraBalaRepararDe(JugadorHabilidades h) =>
    h != null ? h.CuraBalaRepararActual : 1500;

  public static float CriticoDe(JugadorHabilidades h) =>
    h != null ? h.CriticoFraccion : 0.05f;

  /// <summary>
  /// Whatever source wins, the range is bounded to 1–20.
  /// </summary>
  public static float RangoDisparoDe(JugadorHabilidades h) =>
    Mathf.Clamp(h != null ? h.RangoVigiaActual : 3.5f, 1f, 20f);

  /// <summary>
  /// Checks the cached Local first, then Mirror's local player, then JugadorDatos; the first
  /// component found is stored in Local.
  /// </summary>
  public static JugadorHabilidades DeJugadorLocal()
  {
    if (Local != null)
      return Local;
    if (NetworkClient.localPlayer != null)
    {
      var h = NetworkClient.localPlayer.GetComponent<JugadorHabilidades>();
      if (h != null)
      {
        Local = h;
        return h;
      }
    }
    if (JugadorDatos.localJugador != null)
    {
      var h = JugadorDatos.localJugador.GetComponent<JugadorHabilidades>();
      if (h != null)
      {
        Local = h;
        return h;
      }
    }
    return null;
  }

  /// <summary>
  /// Non-positive damage passes unchanged. The variation is clamped to 0–0.5, and near-zero
  /// disables it. For example, with 0.1 and 1000 damage the factor falls in 0.9–1.1, giving about
  /// 900–1100 and never below 1.
  /// </summary>
  public static int AplicarVariacionDanio(int danio)
  {
    if (danio <= 0)
      return danio;
    float v = Mathf.Clamp(CombateBalance.VariacionDanioPct, 0f, 0.5f);
    if (v <= 0.0001f)
      return danio;
    float factor = 1f + UnityEngine.Random.Range(-v, v);
    return Mathf.Max(1, Mathf.RoundToInt(danio * factor));
  }

  /// <summary>
  /// critico is set false first so it is defined on the early returns. The roll is Random.value
  /// against the crit fraction: at level 1 there is a 5% chance, and 300 damage becomes 600.
  /// </summary>
  public static int AplicarCritico(JugadorHabilidades h, int danio, out bool critico)
  {
    critico = false;
    if (danio <= 0)
      return danio;
    var prob = CriticoDe(h);
    if (prob <= 0f)
      return danio;
    if (UnityEngine.Random.value < prob)
    {
      critico = true;
      return Mathf.Max(1, danio * 2);
    }
    return danio;
  }

  /// <summary>
  /// Uses unscaled time, so changing timeScale does not stretch the 45 s window.
  /// </summary>
  bool PrediccionViva => _predichoHasta > 0f && Time.unscaledTime < _predichoHasta;

  /// <summary>
  /// The 0.01 threshold makes both 0 (unsynced) and -1 (never fetched) count as missing.
  /// </summary>
  float ElegirFloat(float predicho, float sync, float cache, float tabla)
  {
    if (cache > 0.01f) return cache;
    if (sync > 0.01f) return sync;
    if (PrediccionViva && predicho > 0.01f) return predicho;
    return tabla;
  }

  int ElegirInt(int predicho, int sync, int cache, int tabla)
  {
    if (cache > 0) return cache;
    if (sync > 0) return sync;
    if (PrediccionViva && predicho > 0) return predicho;
    return tabla;
  }

  /// <summary>
  /// The level is clamped into 1..Length-1: on CriticoPct level 20 becomes 15 (25%) and level 0
  /// becomes 1 (5%). The default is used only for a null or single-entry table.
  /// </summary>
  static int ValorTabla(int[] t, int nivel, int def)
  {
    if (t == null || t.Length < 2) return def;
    nivel = Mathf.Clamp(nivel, 1, t.Length - 1);
    return t[nivel];
  }

  static float ValorTabla(float[] t, int nivel, float def)
  {
    if (t == null || t.Length < 2) return def;
    nivel = Mathf.Clamp(nivel, 1, t.Length - 1);
    return t[nivel];
  }

  /// <summary>
  /// One of three entry points for local loading; the guard in IniciarCargaLocalConReintentos keeps
  /// repeats harmless.
  /// </summary>
  public override void OnStartLocalPlayer()
  {
    base.OnStartLocalPlayer();
    Local = this;
    IniciarCargaLocalConReintentos();
  }

  public override void OnStartClient()
  {
    base.OnStartClient();
    if (EsJugadorLocal())
    {
      Local = this;
      IniciarCargaLocalConReintentos();
    }
  }

  void Start()
  {
    if (EsJugadorLocal())
    {
      Local = this;
      IniciarCargaLocalConReintentos();
    }
  }

  /// <summary>
  /// Clears Local only if it still points here, so a newer local player is not lost.
  /// </summary>
  public override void OnStopLocalPlayer()
  {
    if (Local == this) Local = null;
    base.OnStopLocalPlayer();
  }

  /// <summary>
  /// The server fetches on its own, independently of what the client sends.
  /// </summary>
  public override void OnStartServer()
  {
    base.OnStartServer();
    StartCoroutine(CargarDesdePhpServidorCuandoHayaId());
  }

  public void IniciarCargaLocalConReintentos()
  {
    if (_cargaLocalArrancada) return;
    _cargaLocalArrancada = true;
    Local = this;
    RangoDisparoVisual.Asegurar(gameObject);
    StartCoroutine(CargarLocalHastaAplicar());
  }

  /// <summary>
  /// Waits up to 20 s, in 0.2 s real-time steps, for a user id. It then tries up to 16 fetches 0.4
  /// s apart, using a cached range as the sign that a fetch applied. On a pure client it also needs
  /// the command flag, while on a host the cache alone ends the loop. The 5 s poll starts either
  /// way.
  /// </summary>
  IEnumerator CargarLocalHastaAplicar()
  {
    float esperaId = 0f;
    while (IdUsuarioLocal() <= 0 && esperaId < 20f)
    {
      esperaId += 0.2f;
      yield return new WaitForSecondsRealtime(0.2f);
    }

    if (IdUsuarioLocal() <= 0)
      yield break;

    for (int i = 0; i < 16; i++)
    {
      yield return CargarDesdePhp();
      bool rangoListoServidor = NetworkServer.active && _efectoRango > 0.01f;
      if ((_efectoRango > 0.01f && _comandoEnviado) || rangoListoServidor)
        break;
      yield return new WaitForSecondsRealtime(0.4f);
    }

    ArrancarPollLocal();
  }

  void ArrancarPollLocal()
  {
    if (_pollLocalArrancado) return;
    _pollLocalArrancado = true;
    StartCoroutine(PollHabilidadesLocal());
  }

  /// <summary>
  /// Repeats every 5 real seconds until Unity stops the coroutine; a failed fetch leaves the
  /// previous values in place.
  /// </summary>
  IEnumerator PollHabilidadesLocal()
  {
    var wait = new WaitForSecondsRealtime(5f);
    while (true)
    {
      yield return wait;
      yield return CargarDesdePhp();
    }
  }

  /// <summary>
  /// idUsuario never changes inside the loop, so this polls every 6 s until the coroutine is
  /// stopped.
  /// </summary>
  IEnumerator PollHabilidadesServidor(int idUsuario)
  {
    var wait = new WaitForSecondsRealtime(6f);
    while (idUsuario > 0)
    {
      yield return wait;
      yield return CargarDesdePhpServidor(idUsuario);
    }
  }

  /// <summary>
  /// Re-reads JugadorDatos on each pass because its idUsuario may be assigned after spawn. It gives
  /// up silently after 20 s of scaled time (80 checks).
  /// </summary>
  IEnumerator CargarDesdePhpServidorCuandoHayaId()
  {
    float esperaMax = 20f;
    float t = 0f;
    while (t < esperaMax)
    {
      var datos = GetComponent<JugadorDatos>();
      if (datos != null && datos.idUsuario > 0)
      {
        yield return CargarDesdePhpServidor(datos.idUsuario);
        ArrancarPollServidor(datos.idUsuario);
        yield break;
      }
      t += 0.25f;
      yield return new WaitForSeconds(0.25f);
    }
  }

  void ArrancarPollServidor(int idUsuario)
  {
    if (_pollServidorArrancado || idUsuario <= 0) return;
    _pollServidorArrancado = true;
    StartCoroutine(PollHabilidadesServidor(idUsuario));
  }

  /// <summary>
  /// Any failure ends silently and keeps the old values: a network error, unparsable text (the
  /// empty catch swallows it), or an "ok" that is missing or false.
  /// </summary>
  IEnumerator CargarDesdePhp()
  {
    int idUsuario = IdUsuarioLocal();
    if (idUsuario <= 0)
      yield break;

    string url = PirateRealmsApi.Url(
      string.Format("obtener_habilidades.php?id_usuario={0}", idUsuario));

    using (var www = UnityWebRequest.Get(url))
    {
      PirateRealmsApi.Preparar(www);
      yield return www.SendWebRequest();
      if (www.result != UnityWebRequest.Result.Success)
        yield break;

      JSONNode j = null;
      try { j = JSON.Parse(www.downloadHandler.text); }
      catch { }

      if (j == null || j["ok"] == null || !j["ok"].AsBool)
        yield break;

      AplicarJsonNiveles(j);
    }
  }

  /// <summary>
  /// The poll guard prevents a duplicate poll, but each call still performs one fetch.
  /// </summary>
  public void IniciarCargaDesdeServidor(int idUsuario)
  {
    if (idUsuario <= 0) return;
    StartCoroutine(CargarDesdePhpServidorYPoll(idUsuario));
  }

  IEnumerator CargarDesdePhpServidorYPoll(int idUsuario)
  {
    yield return CargarDesdePhpServidor(idUsuario);
    ArrancarPollServidor(idUsuario);
  }

  /// <summary>
  /// Same flow as CargarDesdePhp, but with the id passed in instead of read from the local session.
  /// </summary>
  IEnumerator CargarDesdePhpServidor(int idUsuario)
  {
    string url = PirateRealmsApi.Url(
      string.Format("obtener_habilidades.php?id_usuario={0}", idUsuario));

    using (var www = UnityWebRequest.Get(url))
    {
      PirateRealmsApi.Preparar(www);
      yield return www.SendWebRequest();
      if (www.result != UnityWebRequest.Result.Success)
        yield break;

      JSONNode j = null;
      try { j = JSON.Parse(www.downloadHandler.text); }
      catch { }

      if (j == null || j["ok"] == null || !j["ok"].AsBool)
        yield break;

      AplicarJsonNiveles(j);
    }
  }

  /// <summary>
  /// Starts from the current replicated levels, so a key missing from "niveles" keeps its old
  /// level. For example, {"niveles":{"cohete":20}} clamps to 15 and gives 3000 damage.
  /// Repair-bullet healing is synced separately from the other five skills.
  /// </summary>
  public void AplicarJsonNiveles(JSONNode j)
  {
    if (j == null) return;

    int vel = nivelVelocidad;
    int coh = nivelCohete;
    int rep = nivelReparacion;
    int cri = nivelCritico;
    int vig = nivelVigia;
    int bal = nivelBalaReparar;

    var niveles = j["niveles"];
    if (niveles != null)
    {
      if (niveles["velocidad"] != null) vel = Mathf.Clamp(niveles["velocidad"].AsInt, 1, 5);
      if (niveles["cohete"] != null) coh = Mathf.Clamp(niveles["cohete"].AsInt, 1, 15);
      if (niveles["reparacion"] != null) rep = Mathf.Clamp(niveles["reparacion"].AsInt, 1, 10);
      if (niveles["critico"] != null) cri = Mathf.Clamp(niveles["critico"].AsInt, 1, 15);
      if (niveles["vigia"] != null) vig = Mathf.Clamp(niveles["vigia"].AsInt, 1, 15);
      if (niveles["bala_reparar"] != null) bal = Mathf.Clamp(niveles["bala_reparar"].AsInt, 1, 10);
    }

    float dur = ValorTabla(DuracionVelocidad, vel, 2.5f);
    int dCohete = ValorTabla(DanioCohete, coh, CombateBalance.DanioBaseCohete);
    int dRep = ValorTabla(ReparacionHp, rep, 400);
    int dCri = ValorTabla(CriticoPct, cri, 5);
    float dRango = ValorTabla(RangoVigia, vig, 3.5f);
    int dCura = ValorTabla(CuraBalaReparar, bal, 1500);

    _efectoDuracion = dur;
    _efectoCohete = dCohete;
    _efectoReparacion = dRep;
    _efectoCritico = dCri;
    _efectoRango = dRango;
    _efectoCuraBalaReparar = dCura;

    _predichoDuracion = dur;
    _predichoCohete = dCohete;
    _predichoReparacion = dRep;
    _predichoCritico = dCri;
    _predichoRango = dRango;
    _predichoCuraBalaReparar = dCura;
    _predichoHasta = Time.unscaledTime + 45f;

    SincronizarConRed(vel, coh, rep, cri, vig, dur, dCohete, dRep, dCri, dRango);
    SincronizarCuraBalaReparar(bal, dCura);
  }

  /// <summary>Servidor: vuelve a leer MySQL (p. ej. al empezar la ronda tras comprar en el lobby).</summary>
  public void ServidorForzarRecargaDesdePhp()
  {
    if (!NetworkServer.active)
      return;
    // Falls back to JugadorRecompensas when JugadorDatos is absent or has no id; with neither,
    // nothing reloads.
    int idU = 0;
    var datos = GetComponent<JugadorDatos>();
    if (datos != null)
      idU = datos.idUsuario;
    if (idU <= 0)
    {
      var recomp = GetComponent<JugadorRecompensas>();
      if (recomp != null)
        idU = recomp.idUsuario;
    }
    if (idU <= 0)
      return;
    StartCoroutine(CoForzarRecargaHabilidades(idU));
  }

  /// <summary>
  /// A single fetch; unlike CargarDesdePhpServidorYPoll it starts no poll.
  /// </summary>
  IEnumerator CoForzarRecargaHabilidades(int idUsuario)
  {
    yield return CargarDesdePhpServidor(idUsuario);
  }

  /// <summary>
  /// A netId of 0 means the identity is not spawned, so a command cannot be sent yet.
  /// </summary>
  bool IdentidadLista()
  {
    return netIdentity != null && netIdentity.netId != 0;
  }

  /// <summary>
  /// A server or host writes the values directly. A client sends only for its own player with a
  /// spawned identity, going through JugadorDatos when present and otherwise through this class's
  /// command. The flag set here ends the local retry loop.
  /// </summary>
  void SincronizarConRed(int vel, int coh, int rep, int cri, int vig,
    float dur, int dCohete, int dRep, int dCri, float rango)
  {
    if (NetworkServer.active)
    {
      AplicarEnServidor(vel, coh, rep, cri, vig, dur, dCohete, dRep, dCri, rango);
      return;
    }

    if (!NetworkClient.active || NetworkClient.connection == null)
      return;
    if (!EsJugadorLocal())
      return;

    var datos = GetComponent<JugadorDatos>();
    var ni = GetComponent<NetworkIdentity>();
    if (ni == null && datos != null)
      ni = datos.netIdentity;
    if (ni == null || ni.netId == 0)
      return;

    if (datos != null)
    {
      datos.CmdAplicarHabilidades(vel, coh, rep, cri, vig, dur, dCohete, dRep, dCri, rango);
      _comandoEnviado = true;
      return;
    }

    if (IdentidadLista())
    {
      CmdAplicarHabilidades(vel, coh, rep, cri, vig, dur, dCohete, dRep, dCri, rango);
      _comandoEnviado = true;
    }
  }

  /// <summary>Servidor (p. ej. proxy local): escribe en el netIdentity de este jugador.</summary>
  public void AplicarEnServidor(int vel, int coh, int rep, int cri, int vig,
    float dur, int dCohete, int dRep, int dCri, float rango)
  {
    // Levels are clamped again, and effects are recomputed from the tables at those levels.
    int v = Mathf.Clamp(vel, 1, 5);
    int c = Mathf.Clamp(coh, 1, 15);
    int r = Mathf.Clamp(rep, 1, 10);
    int k = Mathf.Clamp(cri, 1, 15);
    int g = Mathf.Clamp(vig, 1, 15);

    float dur2 = ValorTabla(DuracionVelocidad, v, 2.5f);
    int dC2 = ValorTabla(DanioCohete, c, CombateBalance.DanioBaseCohete);
    int dR2 = ValorTabla(ReparacionHp, r, 400);
    int dK2 = ValorTabla(CriticoPct, k, 5);
    float dG2 = ValorTabla(RangoVigia, g, 3.5f);

    _efectoDuracion = dur2;
    _efectoCohete = dC2;
    _efectoReparacion = dR2;
    _efectoCritico = dK2;
    _efectoRango = dG2;
    _predichoDuracion = dur2;
    _predichoCohete = dC2;
    _predichoReparacion = dR2;
    _predichoCritico = dK2;
    _predichoRango = dG2;
    _predichoHasta = Time.unscaledTime + 45f;

    // Without a netIdentity the local cache is still updated, but the SyncVars are left untouched.
    if (netIdentity == null)
      return;

    nivelVelocidad = v;
    nivelCohete = c;
    nivelReparacion = r;
    nivelCritico = k;
    nivelVigia = g;
    efectoDuracionSync = _efectoDuracion;
    efectoCoheteSync = _efectoCohete;
    efectoReparacionSync = _efectoReparacion;
    efectoCriticoSync = _efectoCritico;
    efectoRangoSync = _efectoRango;
  }

  /// <summary>
  /// Same split as SincronizarConRed, but the client path exists only through JugadorDatos and does
  /// not set _comandoEnviado.
  /// </summary>
  void SincronizarCuraBalaReparar(int nivel, int cura)
  {
    if (NetworkServer.active)
    {
      AplicarCuraBalaRepararEnServidor(nivel, cura);
      return;
    }

    if (!NetworkClient.active || NetworkClient.connection == null)
      return;
    if (!EsJugadorLocal())
      return;

    var datos = GetComponent<JugadorDatos>();
    if (datos != null)
      datos.CmdAplicarCuraBalaReparar(nivel, cura);
  }

  /// <summary>
  /// Healing comes from the clamped level through the table; for example, level 3 gives 2100.
  /// </summary>
  public void AplicarCuraBalaRepararEnServidor(int nivel, int cura)
  {
    nivelBalaReparar = Mathf.Clamp(nivel, 1, 10);
    _efectoCuraBalaReparar = ValorTabla(CuraBalaReparar, nivelBalaReparar, 1500);
    _predichoCuraBalaReparar = _efectoCuraBalaReparar;

    if (netIdentity == null)
      return;

    efectoCuraBalaRepararSync = _efectoCuraBalaReparar;
  }

  /// <summary>
  /// Mirror runs this on the server when the owning client calls it. The arguments are not applied;
  /// the server re-reads the endpoint instead, so the replicated values come from its own fetch.
  /// </summary>
  [Command]
  void CmdAplicarHabilidades(int vel, int coh, int rep, int cri, int vig,
    float dur, int dCohete, int dRep, int dCri, float rango)
  {
    ServidorForzarRecargaDesdePhp();
  }

  /// <summary>Cliente/servidor: aplicar JSON y enviar comando al servidor.</summary>
  public void NotificarCompraExitosa(JSONNode j)
  {
    // Aplica niveles + predicción local; AplicarJsonNiveles envía al servidor.
    AplicarJsonNiveles(j);

    // Gold is updated only when the response carries "oro" and a session exists; listeners are
    // then told that resources changed.
    if (j != null && j["oro"] != null && SessionManager.instance != null)
    {
      SessionManager.instance.oro = j["oro"].AsInt;
      SessionManager.NotificarClienteRecursosActualizados();
    }
  }
}
