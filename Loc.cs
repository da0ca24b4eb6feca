using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

/// <summary>
/// Textos ES/EN e idioma actual. Español por defecto salvo elección guardada (PlayerPrefs "idioma").
/// Clave sin inglés: texto en español; sin ninguno: la clave tal cual.
/// </summary>
public static class Loc
{
    /// <summary>
    /// PlayerPrefs key for the chosen language. Only "en" is ever written here; anything else read
    /// back counts as Spanish.
    /// </summary>
    const string ClaveIdioma = "idioma";
    static string _idioma;
    /// <summary>
    /// Static event, so it keeps every subscriber alive. Components that subscribe must unsubscribe
    /// when destroyed, as LoginManager does in OnDestroy.
    /// </summary>
    public static event Action OnChanged;

    public static bool EsEspanol => Idioma == "es";
    /// <summary>
    /// Read lazily once, then cached in _idioma. Any stored value other than "en" means Spanish.
    /// PlayerPrefs changes made after the first read, other than through SetLang, are not picked
    /// up.
    /// </summary>
    static string Idioma => _idioma ??= PlayerPrefs.GetString(ClaveIdioma, "es") == "en" ? "en" : "es";

    public static void SetLang(string code, bool save)
    {
        // Any code other than "en", including null or "EN", selects Spanish. OnChanged fires even
        // when the language did not change.
        _idioma = code == "en" ? "en" : "es";
        // With save false the choice lasts only for this run; the next launch reads the stored
        // value again.
        if (save) { PlayerPrefs.SetString(ClaveIdioma, _idioma); PlayerPrefs.Save(); }
        OnChanged?.Invoke();
    }

    public static string T(string key)
    {
        // In English a key with no English entry (a null third column, such as "clan.bar") falls
        // through to its Spanish text. In Spanish, En is never consulted.
        if (!EsEspanol && En.TryGetValue(key, out string en)) return en;
        // An unknown key comes back unchanged. Callers such as Item rely on comparing the result
        // with the key to detect a miss.
        return Es.TryGetValue(key, out string es) ? es : key;
    }

    /// <summary>
    /// The same args feed both languages, so both columns of a row must use the same placeholder
    /// indexes. An index past args.Length throws FormatException. Example: Tf("bono.wave", 2, 5)
    /// gives "Oleada 2/5" or "Wave 2/5".
    /// </summary>
    public static string Tf(string key, params object[] args) => string.Format(T(key), args);

    /// <summary>Nombre de objeto por clave de recurso (oro, perlas, mojos, llaves…); sin texto, la clave.</summary>
    public static string Item(string key)
    {
        string k = "item." + key;
        string t = T(k);
        // A miss returns the bare key, not "item.key". Example: Item("oro") gives "Gold" in
        // English; Item("xyz") gives "xyz".
        return t == k ? key : t;
    }

    /// <summary>Nombre de recurso de la base de datos (en español) al idioma actual.</summary>
    public static string Db(string dbName)
    {
        // In Spanish the input is returned untouched, surrounding spaces included. Null and blank
        // input come back as they are.
        if (EsEspanol || string.IsNullOrWhiteSpace(dbName)) return dbName;
        string s = dbName.Trim();
        // Tries the name as an item key first, so "Oro" finds "item.oro" and gives "Gold".
        // Multi-word names such as "Bala de fuego" never match the underscored keys and fall to
        // Inverso.
        if (En.TryGetValue("item." + s.ToLowerInvariant(), out string en)) return en;
        // Inverso ignores case. On a miss the original string comes back, not the trimmed copy.
        return Inverso.TryGetValue(s, out en) ? en : dbName;
    }

    /// <summary>Aviso en español (del servidor o del juego) al idioma actual; si no se conoce, igual.</summary>
    public static string Aviso(string serverText)
    {
        if (EsEspanol || string.IsNullOrWhiteSpace(serverText)) return serverText;
        string s = serverText.Trim();
        // An exact fixed text wins over the patterns. That is why "Has ganado una recompensa."
        // keeps its own translation even though the "Has ganado" pattern would also match it.
        if (Inverso.TryGetValue(s, out string en)) return en;
        // Patterns are tried in array order and the first match wins, so a narrower pattern must
        // come before a broader one that also matches its text.
        for (int i = 0; i < Patrones.GetLength(0); i++)
        {
            Match m = Regex.Match(s, Patrones[i, 0]);
            if (!m.Success) continue;
            // Sized to Groups.Count so that group g lands at index g. Index 0 stays null, which is
            // why the English formats start at {1}.
            object[] args = new object[m.Groups.Count];
            // Each captured group is translated recursively, so names inside a message change too.
            // Example: "Has ganado 50 Oro." gives groups "50" and "Oro" (the lazy group leaves out
            // the final dot), which become "You won 50 Gold.".
            for (int g = 1; g < args.Length; g++) args[g] = Aviso(m.Groups[g].Value);
            return string.Format(Patrones[i, 1], args);
        }
        // Unknown text is returned as received, untrimmed.
        return serverText;
    }

    /// <summary>
    /// Es holds every key. En holds only the keys whose English column is not null.
    /// </summary>
    static readonly Dictionary<string, string> Es = new Dictionary<string, string>();
    static readonly Dictionary<string, string> En = new Dictionary<string, string>();
    // Texto español → inglés (avisos y nombres que llegan ya escritos en español).
    static readonly Dictionary<string, string> Inverso = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The static field initializers, including the three tables declared below, all run before
    /// this body, so the tables are already filled here.
    /// </summary>
    static Loc()
    {
        for (int i = 0; i < Textos.GetLength(0); i++)
        {
            // If a key appears twice, the later row overwrites the earlier one.
            Es[Textos[i, 0]] = Textos[i, 1];
            // TryAdd keeps the first row for a given Spanish text; later rows with the same text,
            // ignoring case, are skipped. Rows with null English never enter Inverso, so Aviso
            // leaves "Clan" or "Global" unchanged.
            if (Textos[i, 2] != null) { En[Textos[i, 0]] = Textos[i, 2]; Inverso.TryAdd(Textos[i, 1], Textos[i, 2]); }
        }
        // Added after Textos, so a Spanish string present in both tables keeps the translation
        // from Textos.
        for (int i = 0; i < Avisos.GetLength(0); i++) Inverso.TryAdd(Avisos[i, 0], Avisos[i, 1]);
    }

    /// <summary>
    /// Columns are key, Spanish, English. A null English column means the Spanish text is also used
    /// in English.
    /// </summary>
    static readonly string[,] Textos =
    {
        { "menu.salir", "Salir", "Exit" },
        { "ui.cancel", "Cancelar", "Cancel" },
        { "ui.buy", "Comprar", "Buy" },
        { "ui.price_unit", "Precio por unidad", "Price per unit" },
        { "ui.special", "ESPECIAL", "SPECIAL" },
        { "shop.dock", "Mercado del puerto", "Harbour market" },
        { "ui.ok", "Aceptar", "OK" },
        { "shop.total", "Total: {0} {1}", "Total: {0} {1}" },
        { "bazar.tab_shop", "Tienda", "Shop" },
        { "bazar.tab_auction", "Subasta", "Auction" },
        { "bazar.loading", "Cargando subasta…", "Loading auction…" },
        { "bazar.no_lots", "No hay lotes en esta ronda.", "No lots in this round." },
        { "bazar.ends_in", "La ronda termina en {0}", "Round ends in {0}" },
        { "bazar.new_round", "¡Nueva ronda de subasta!", "New auction round!" },
        { "bazar.bid", "Pujar", "Bid" },
        { "bazar.bidding", "¡Pujando!", "Bidding!" },
        { "bazar.you_lead", "¡Vas ganando! ({0})", "You're winning! ({0})" },
        { "bazar.leader", "Va ganando {0} ({1})", "{0} is winning ({1})" },
        { "bazar.min_bid", "Sin pujas · mínimo {0}", "No bids · minimum {0}" },
        { "bazar.last_winner", "Ronda anterior: {0} ({1})", "Last round: {0} ({1})" },
        { "repair.stopped_dmg", "Reparación detenida: has recibido daño.", "Repair stopped: you took damage." },

        { "login.subtitle", "Iniciar sesión", "Sign in" },
        { "login.user", "Usuario", "Username" },
        { "login.pass", "Contraseña", "Password" },
        { "login.submit", "Entrar", "Log in" },
        { "login.register", "Registrarse", "Sign up" },
        { "login.remember", "Recordar cuenta", "Remember me" },
        { "login.recover", "Recuperar contraseña", "Recover password" },
        { "login.recover_user", "Tu usuario", "Your username" },
        { "login.recover_mail", "Correo electrónico", "Email" },
        { "login.recover_new", "Nueva contraseña", "New password" },
        { "login.recover_confirm", "Confirmar contraseña", "Confirm password" },
        { "login.recover_save", "Guardar contraseña", "Save password" },
        { "login.back", "Volver", "Back" },
        { "login.update_required", "Debes actualizar el juego para entrar.", "You must update the game to play." },
        { "login.empty", "Escribe tu usuario y contraseña.", "Enter your username and password." },
        { "login.connecting", "Conectando…", "Connecting…" },
        { "login.network", "Error de red. Revisa tu conexión.", "Network error. Check your connection." },
        { "login.empty_response", "El servidor no respondió.", "The server did not answer." },
        { "login.not_json", "Respuesta inesperada del servidor.", "Unexpected server response." },
        { "login.bad_json", "No se pudo leer la respuesta del servidor.", "Could not read the server response." },
        { "login.notice", "Aviso: {0}", "Notice: {0}" },
        { "login.no_session", "Falta la sesión. Reinicia el juego.", "Session missing. Restart the game." },
        { "login.missing_fields", "Faltan datos de la cuenta.", "Account data is missing." },
        { "login.resources_error", "No se pudieron cargar tus recursos.", "Could not load your resources." },
        { "login.welcome", "¡Bienvenido, {0}!", "Welcome, {0}!" },
        { "login.entering", "Entrando al mundo…", "Entering the world…" },
        { "login.server_checking", "Servidor: comprobando...", "Server: checking..." },
        { "login.server_online", "Servidor: en línea", "Server: online" },
        { "login.server_offline", "Servidor: fuera de línea", "Server: offline" },
        { "login.show", "Ver", "Show" },
        { "login.hide", "Ocultar", "Hide" },

        { "hud.repair", "Reparar", "Repair" },
        { "hud.repair_bullet", "Bala reparadora", "Repair shot" },
        { "hud.speed", "Velocidad", "Speed" },
        { "hud.rocket", "Cohete", "Rocket" },
        { "hud.bullet", "Bala", "Shot" },
        { "hud.bullets", "Balas", "Shots" },
        { "hud.harpoon", "Arpón", "Harpoon" },
        { "hud.harpoons", "Arpones", "Harpoons" },
        { "hud.harpoons_bronze", "Arpones Bronce", "Bronze harpoons" },
        { "hud.harpoons_silver", "Arpones Plata", "Silver harpoons" },
        { "hud.harpoons_gold", "Arpones Oro", "Gold harpoons" },
        { "hud.items", "Objetos", "Items" },
        { "hud.fire", "Disparar", "Fire" },

        { "item.llave_cofre", "Llave de cofre", "Chest key" },
        { "item.llave_evento", "Llave de evento", "Event key" },
        { "item.mojo", "Botella de mojo", "Mojo bottle" },
        { "item.impulso_velocidad", "Impulso de velocidad", "Speed boost" },
        { "item.kit_reparacion", "Kit de reparación", "Repair kit" },
        { "item.oro", "Oro", "Gold" },
        { "item.perlas", "Perlas", "Pearls" },
        { "item.mojos", "Mojos", "Mojo bottles" },
        { "item.llaves", "Llaves", "Keys" },
        { "item.llaves_evento", "Llaves de evento", "Event keys" },
        { "item.exp", "Experiencia", "Experience" },
        { "item.pel", "Puntos élite", "Elite points" },
        { "item.velocidad", "Impulsos de velocidad", "Speed boosts" },
        { "item.reparar", "Kits de reparación", "Repair kits" },
        { "item.polvora", "Pólvora", "Gunpowder" },
        { "item.placas", "Placas", "Armour plates" },
        { "item.cohete", "Cohetes", "Rockets" },
        { "item.bala_fuego", "Bala de fuego", "Fire shot" },
        { "item.bala_luminosa", "Bala luminosa", "Flare shot" },
        { "item.bala_reparadora", "Bala reparadora", "Repair shot" },
        { "item.arpon_bronce", "Arpón de bronce", "Bronze harpoon" },
        { "item.arpon_plata", "Arpón de plata", "Silver harpoon" },
        { "item.arpon_oro", "Arpón de oro", "Gold harpoon" },

        { "aviso.acercate_al_caldero", "Acércate al caldero.", "Move closer to the cauldron." },
        { "aviso.need_level", "Necesitas nivel {0} para entrar a {1}.", "You need level {0} to enter {1}." },
        { "aviso.need_mojo", "Necesitas {0} mojos.", "You need {0} mojo bottles." },
        { "aviso.you_won", "Has ganado {0}", "You won {0}" },

        { "caldero.title", "Caldero de mojos", "Mojo cauldron" },
        { "caldero.info", "Cómo funciona", "How it works" },
        { "caldero.log_hint", "Aquí aparecerán tus premios.", "Your prizes will show up here." },
        { "caldero.start", "Empezar", "Start" },
        { "caldero.lore", "Echa mojos al caldero y prueba suerte.\nCada tirada cuesta 1 mojo.\nElige cuántas tiradas con las flechas y pulsa Empezar.\nLos premios van directos a tus recursos.",
            "Throw mojos into the cauldron and try your luck.\nEach brew costs 1 mojo.\nPick how many brews with the arrows and press Start.\nPrizes go straight to your resources." },
        { "caldero.boiling", "El caldero está hirviendo…", "The cauldron is boiling…" },
        { "caldero.fail_net", "Sin conexión. Inténtalo de nuevo.", "No connection. Try again." },
        { "caldero.fail", "El conjuro ha fallado.", "The brew failed." },
        { "caldero.ready", "¡Conjuro completado!", "Brew complete!" },
        { "caldero.rare_prize", "¡Premio raro: cubierta del caldero!", "Rare prize: cauldron deck!" },

        { "afk.title", "¿Sigues ahí?", "Are you still there?" },
        { "afk.hint", "Escribe el código para seguir jugando.", "Type the code to keep playing." },
        { "afk.confirm", "Confirmar", "Confirm" },
        { "afk.ph", "Código", "Code" },
        { "afk.timer", "Tiempo restante: {0} s", "Time left: {0} s" },
        { "afk.kicked", "Desconectado por inactividad.", "Disconnected for inactivity." },
        { "afk.ok", "¡Gracias! Sigue jugando.", "Thanks! Keep playing." },
        { "afk.expired", "Se acabó el tiempo.", "Time is up." },
        { "afk.wrong", "Código incorrecto.", "Wrong code." },
        { "afk.need4", "Escribe las 4 cifras.", "Enter all 4 digits." },

        { "cuaderno.empty", "El cuaderno está vacío.", "The notebook is empty." },
        { "cuaderno.page", "Página {0}", "Page {0}" },
        { "cuaderno.page_empty", "Página {0} (vacía)", "Page {0} (empty)" },
        { "cuaderno.copy_id", "Copiar ID", "Copy ID" },

        { "cfg.title", "Configuración", "Settings" },
        { "cfg.cam_section", "Cámara", "Camera" },
        { "cfg.up", "Arriba", "Up" },
        { "cfg.down", "Abajo", "Down" },
        { "cfg.right", "Derecha", "Right" },
        { "cfg.left", "Izquierda", "Left" },
        { "cfg.center", "Centrar", "Center" },
        { "cfg.atk_section", "Ataque", "Attack" },
        { "cfg.attack", "Atacar", "Attack" },
        { "cfg.repair", "Reparar", "Repair" },
        { "cfg.skill_section", "Habilidades", "Skills" },
        { "cfg.rocket", "Cohete", "Rocket" },
        { "cfg.speed", "Velocidad", "Speed" },
        { "cfg.other_section", "Otros", "Other" },
        { "cfg.change_map", "Mapa", "Map" },
        { "cfg.profile", "Perfil", "Profile" },
        { "cfg.settings", "Ajustes", "Settings" },
        { "cfg.press_key", "Pulsa una tecla para: {0}", "Press a key for: {0}" },
        { "cfg.gfx_section", "Gráficos", "Graphics" },
        { "cfg.gfx_applied", "Gráficos: {0} ({1} FPS)", "Graphics: {0} ({1} FPS)" },
        { "cfg.ui_section", "Interfaz", "Interface" },
        { "cfg.window", "Ventana", "Window" },
        { "cfg.reset_ui", "Restablecer interfaz", "Reset interface" },
        { "cfg.reset_ok", "Interfaz y teclas restablecidas.", "Interface and keys reset." },
        { "cfg.hud_lock", "Bloquear HUD", "Lock HUD" },
        { "cfg.hud_locked", "HUD bloqueado.", "HUD locked." },
        { "cfg.hud_edit_mobile", "Modo edición: arrastra los botones con el dedo.", "Edit mode: drag the buttons with your finger." },
        { "cfg.hud_edit_pc", "HUD desbloqueado: arrastra los botones con el ratón.", "HUD unlocked: drag the buttons with the mouse." },
        { "cfg.hud_hint_mobile", "Desbloquea el HUD para mover los botones; bloquéalo al terminar.", "Unlock the HUD to move the buttons; lock it when done." },
        { "cfg.fog", "Niebla", "Fog" },
        { "cfg.fog_on", "Niebla activada.", "Fog on." },
        { "cfg.fog_off", "Niebla desactivada.", "Fog off." },
        { "cfg.fog_hint", "Niebla alrededor de tu barco.", "Fog around your ship." },
        { "cfg.rain", "Lluvia", "Rain" },
        { "cfg.rain_on", "Lluvia activada.", "Rain on." },
        { "cfg.rain_off", "Lluvia desactivada.", "Rain off." },
        { "cfg.rain_hint", "Lluvia en los mapas bono.", "Rain on bonus maps." },

        { "clan.bar", "Clan", null },   // igual en inglés
        { "clan.title", "Clanes", "Clans" },
        { "clan.members", "Miembros", "Members" },
        { "clan.notebook", "Anuncios", "Board" },
        { "clan.gold_box", "Caja", "Vault" },
        { "clan.islands", "Islas", "Islands" },
        { "clan.ally", "Alianzas", "Alliances" },
        { "clan.leave", "Salir del clan", "Leave clan" },
        { "clan.create", "Crear clan", "Create clan" },
        { "clan.create_fee", "Crear un clan cuesta {0} de oro.", "Creating a clan costs {0} gold." },
        { "clan.create_title", "Crear un clan", "Create a clan" },
        { "clan.create_help", "Elige un nombre y una sigla de 3 letras. Coste: {0} de oro.", "Pick a name and a 3-letter tag. Cost: {0} gold." },
        { "clan.name_ph", "Nombre del clan", "Clan name" },
        { "clan.tag_ph", "Sigla", "Tag" },
        { "clan.back_search", "Volver a buscar", "Back to search" },
        { "clan.search_ph", "Nombre o sigla del clan", "Clan name or tag" },
        { "clan.search", "Buscar", "Search" },
        { "clan.search_hint", "Busca un clan por nombre o sigla.", "Search for a clan by name or tag." },
        { "clan.not_found", "No se encontró ningún clan.", "No clan found." },
        { "clan.request", "Solicitar", "Request" },
        { "clan.col_name", "Nombre", "Name" },
        { "clan.col_tag", "Sigla", "Tag" },
        { "clan.col_pirates", "Piratas", "Pirates" },
        { "clan.col_gold", "Oro", "Gold" },
        { "clan.col_player", "Jugador", "Player" },
        { "clan.col_online", "En línea", "Online" },
        { "clan.col_rank", "Rango", "Rank" },
        { "clan.no_members", "Sin miembros.", "No members." },
        { "clan.announcements", "Anuncios del clan", "Clan announcements" },
        { "clan.no_announcements", "Todavía no hay anuncios.", "No announcements yet." },
        { "clan.post_announcement", "Publicar anuncio", "Post announcement" },
        { "clan.vault_line", "Caja del clan: {0} {1} · {2} {3}", "Clan vault: {0} {1} · {2} {3}" },
        { "clan.allies", "Aliados", "Allies" },
        { "clan.enemies", "Enemigos", "Enemies" },
        { "clan.pact", "Pacto con otro clan", "Pact with another clan" },
        { "clan.none", "Ninguno.", "None." },
        { "clan.islands_title", "Conquista de islas", "Island conquest" },
        { "clan.island_zone_hint", "Entra en un mapa con isla para ver sus torres.", "Enter a map with an island to see its towers." },
        { "clan.map_now", "Mapa actual: {0}", "Current map: {0}" },
        { "clan.loading_towers", "Cargando torres…", "Loading towers…" },
        { "clan.island_load_fail", "No se pudo cargar la isla.", "Could not load the island." },
        { "clan.owner", "Dueño: [{0}]", "Owner: [{0}]" },
        { "clan.owner_neutral", "Isla neutral, sin dueño.", "Neutral island, no owner." },
        { "clan.inside_island", "Estás dentro de la isla.", "You are inside the island." },
        { "clan.outside_island", "Estás fuera de la isla.", "You are outside the island." },
        { "clan.place_tower", "Colocar torre", "Place tower" },
        { "clan.enter_island_place", "Entra en la isla para colocar torres.", "Enter the island to place towers." },
        { "clan.tower_wait", "Slot {0}: libre en {1} min", "Slot {0}: free in {1} min" },
        { "clan.towers_full", "Todos los slots están ocupados.", "All slots are taken." },
        { "clan.conquer_first", "Tu clan debe conquistar esta isla primero.", "Your clan must conquer this island first." },
        { "evento.titulo", "Evento", "Event" },
        { "evento.tiempo", "Tiempo: {0}:{1:00}", "Time: {0}:{1:00}" },
        { "evento.esbirros", "Esbirros", "Minions" },
        { "evento.bala", "Bala de evento: {0} (x{1:0.#})", "Event shot: {0} (x{1:0.#})" },
        { "barbosa.title", "Barbosa: ¿a dónde navegamos?", "Barbosa: where do we sail?" },
        { "mapa.world_title", "Mapa del mundo", "World map" },
        { "bono.wave", "Oleada {0}/{1}", "Wave {0}/{1}" },
        { "bono.final", "¡Oleada final!", "Final wave!" },
        { "bono.left", "Quedan {0} enemigos", "{0} enemies left" },
        { "bono.next", "¡Oleada superada! Llega la siguiente…", "Wave cleared! The next one is coming…" },
        { "bono.loot", "Botín de la oleada {0}", "Wave {0} loot" },
        { "bono.done", "¡Mapa bono completado!", "Bonus map cleared!" },
        { "placa.ausente", " (ausente)", " (away)" },
        { "chat.global", "Global", null },
        { "chat.clan", "Clan", null },
        { "chat.barco", "Barco", "Ship" },
        { "chat.send", "Enviar", "Send" },
        { "chat.ph", "Escribe un mensaje…", "Type a message…" },
        { "reloj.servidor", "Hora del servidor (Colombia): {0}", "Server time (Colombia): {0}" },
        { "astillero.title", "Astillero", "Shipyard" },
        { "astillero.pel", "Tus PEL: {0}", "Your PEL: {0}" },
        { "astillero.pel_req", "PEL requerido: {0}", "Required PEL: {0}" },
        { "astillero.elegir", "Elegir", "Select" },
        { "astillero.en_uso", "En uso", "In use" },
        { "astillero.bloqueado", "Bloqueado", "Locked" },
        { "perfil.datos", "Pirata: {0}\nID: {1}\nNivel: {2}\nPEL: {3}\nClan: {4}", "Pirate: {0}\nID: {1}\nLevel: {2}\nPEL: {3}\nClan: {4}" },
        { "perfil.sin_clan", "Sin clan", "No clan" },
    };

    // Avisos fijos en español que envían el servidor o el propio juego.
    static readonly string[,] Avisos =
    {
        { "Compra exitosa", "Purchase complete" },
        { "No se pudo comprar.", "The purchase failed." },
        { "No se pudo pujar.", "The bid failed." },
        { "No se pudo cargar el mercado. Reintentando...", "Could not load the market. Retrying..." },
        { "Respuesta inválida del muelle.", "Invalid answer from the dock." },
        { "No se pudo contactar el servidor.", "Could not reach the server." },
        { "Has ganado una recompensa.", "You got a reward." },
        { "Sin conexión al servidor.", "No connection to the server." },
        { "Únete a un clan para usar esa sala.", "Join a clan to use that room." },
        { "No puedes atacar a un jugador en mapas PvE. El combate entre piratas empieza en el mapa 3.", "You can't attack players on PvE maps. Pirate combat starts on map 3." },
        { "No puedes atacar NPC en mapas PVE si otro jugador está disparándole.", "On PvE maps you can't attack an NPC another player is shooting." },
        { "Objetivo en otro mapa.", "Target is on another map." },
        { "Elige un arpón (Bronce/Plata/Oro).", "Choose a harpoon (Bronze/Silver/Gold)." },
        { "No tienes arpones de ese tipo.", "You have no harpoons of that type." },
        { "La bala reparadora solo cura a otros jugadores.", "The repair shot only heals other players." },
        { "Elige a un jugador para repararlo.", "Choose a player to repair." },
        { "Selecciona un objetivo.", "Select a target." },
        { "Acércate más para usar el arpón.", "Get closer to use the harpoon." },
        { "No tienes esa munición.", "You don't have that ammo." },
        { "No tienes cohetes.", "You have no rockets." },
        { "Los monstruos solo se cazan con arpones.", "Monsters can only be hunted with harpoons." },
        { "Fuera de rango.", "Out of range." },
        { "Objetivo ya hundido.", "Target already sunk." },
        { "Estás hundido. Usa Reaparecer.", "You are sunk. Use Respawn." },
        { "Necesitas al menos 1 llave para abrir este cofre.", "You need at least 1 key to open this chest." },
        { "Necesitas al menos 1 llave para abrir el cofre.", "You need at least 1 key to open the chest." },
        { "Este cofre es de evento: necesitas Llaves de evento (las llaves normales no sirven).", "This is an event chest: you need event keys (normal keys won't work)." },
        { "Necesitas una Llave de evento para abrir este cofre.", "You need an event key to open this chest." },
        { "No tienes impulso de velocidad.", "You have no speed boost." },
        { "Debes darle click en el mar", "You must click on the sea" },
        { "No se puede reparar hundido.", "You can't repair while sunk." },
        { "Tu casco ya está reparado.", "Your hull is already repaired." },
        { "No tienes kits de reparación.", "You have no repair kits." },
        { "No tienes balas de reparar.", "You have no repair shots." },
        { "Tu cuenta se abrió en otro dispositivo.", "Your account was opened on another device." },
        { "Debes estar dentro de la isla para hacer eso.", "You must be inside the island to do that." },
        { "No puedes entrar a zona PvE bajo ataque.", "You can't enter a PvE zone while under attack." },
        { "No puedes entrar dos veces a la vez.", "You can't enter twice at once." },
        { "¡Tienes que ganar Shutterbug y Barril de ron otra vez antes de bucear!", "You must win Shutterbug and Rum Barrel again before diving!" },
        { "No tienes monedas suficientes para viajar.", "You don't have enough coins to travel." },
        { "El servidor se reiniciará en 10 segundos. Guarda tu posición.", "The server restarts in 10 seconds. Save your position." },
        { "El servidor se reiniciará en 1 minuto.", "The server restarts in 1 minute." },
        { "El servidor se está reiniciando. Serás desconectado.", "The server is restarting. You will be disconnected." },
    };

    // Avisos con datos: patrón en español → formato inglés ({1}, {2}… son los grupos, también traducidos).
    static readonly string[,] Patrones =
    {
        { @"^Has ganado (\S+) (.+?)\.?$", "You won {1} {2}." },
        { @"^Has comprado x(\S+) (.+)$", "You bought x{1} {2}" },
        { @"^Recogiste un cofre: (.+)$", "You opened a chest: {1}" },
        { @"^Cofre: (.+)$", "Chest: {1}" },
        { @"^Brillo: (.+)$", "Sparkle: {1}" },
        { @"^Cohete en cooldown \((\d+)s\)\.$", "Rocket on cooldown ({1}s)." },
        { @"^Velocidad en cooldown \((\d+)s\)\.$", "Speed on cooldown ({1}s)." },
        { @"^Te reparaste: (\S+) HP\.$", "You repaired yourself: {1} HP." },
        { @"^Reparaste a (.+): (\S+) HP\.$", "You repaired {1}: {2} HP." },
        { @"^Bala de reparar: (\S+) HP\.$", "Repair shot: {1} HP." },
        { @"^Un aliado te reparó: (\S+) HP\.$", "An ally repaired you: {1} HP." },
        { @"^¡Nivel (\d+) desbloqueado!$", "Level {1} unlocked!" },
        { @"^ID (.+) copiado\.$", "ID {1} copied." },
        { @"^La Isla del (.+) fue tomada por (.+)$", "The island of {1} was taken by {2}" },
        { @"^La isla del mapa (.+) está bajo ataque$", "The island of map {1} is under attack" },
        { @"^Faltan (\d+) para que aparezca (.+)$", "{1} left until {2} appears" },
        { @"^El servidor se reiniciará en (\d+) minutos\.$", "The server restarts in {1} minutes." },
    };
}
