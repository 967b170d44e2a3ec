/*
 * Provides the mod's display text. English and French default tables are built into the code and
 * written out as editable "key = text" files in the config folder. Get builds one table per
 * language: the matching defaults, overlaid by the entries parsed from that language's file. It
 * caches that table and rebuilds it when the game's selected language changes. Lookups fall back
 * from the current table to the English defaults and then to the key itself, so a missing entry
 * never throws.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace EasyRoofing;

/// <summary>
/// Accès aux textes affichés du mod. Les textes sont dans des fichiers simples
/// BepInEx/config/EasyRoofing/Languages/<Langue>.txt : on peut les modifier sans recompiler,
/// et on peut ajouter une langue (sa proposition suit la langue du jeu ; sinon anglais).
/// </summary>
internal static class Lang
{
    /// <summary>
    /// Recomputed on every access as the config path joined with EasyRoofing and then Languages;
    /// nothing caches it.
    /// </summary>
    private static string Folder => Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "EasyRoofing"), "Languages");

    /// <summary>
    /// Null until the first Get, which forces the initial load; afterwards it holds the merged
    /// table for _currentLanguage.
    /// </summary>
    private static Dictionary<string, string>? _current;
    /// <summary>
    /// Compared with the game's selected language on every Get; a mismatch discards the cached
    /// table and loads the new language.
    /// </summary>
    private static string _currentLanguage = "";

    // ---------------- chargement des fichiers ----------------

    internal static void EnsureFiles()
    {
        // Any failure, such as a missing permission or a locked file, is only logged, because Get
        // still works from the built-in tables without any file on disk.
        try
        {
            Directory.CreateDirectory(Folder);
            // English is handled before French inside one try, so an exception while writing
            // English also skips French.
            WriteOrComplete("English", English);
            WriteOrComplete("French", French);
        }
        catch (Exception ex)
        {
            // The exception is swallowed after this warning, so startup continues.
            Plugin.Log.LogWarning("Fichiers de langue impossibles à créer : " + ex.Message);
        }
    }

    /// <summary>
    /// Crée le fichier d'une langue, ou lui ajoute les clés qui lui manquent (apparues dans une
    /// version plus récente) ; les textes déjà présents dans le fichier sont gardés.
    /// </summary>
    private static void WriteOrComplete(string language, Dictionary<string, string> defaults)
    {
        var path = Path.Combine(Folder, language + ".txt");
        // Parse returns an empty table for a missing file, which makes every default key count as
        // missing below.
        var kept = Parse(path);

        var sb = new System.Text.StringBuilder();
        // An existing file receives a blank line before the appended keys so they start on a fresh
        // line; a new file gets a comment header instead, which Parse skips because each line
        // starts with "#".
        if (File.Exists(path))
            sb.AppendLine();
        else
        {
            sb.AppendLine("# EasyRoofing - " + language);
            sb.AppendLine("# Format : cle = texte   (\\n = retour a la ligne, {0} {1} = valeurs). Redemarre le jeu apres modification.");
            sb.AppendLine();
        }

        var added = 0;
        // Only keys absent from the file are written, so values the player has edited are never
        // overwritten.
        foreach (var (key, value) in defaults)
        {
            if (kept.ContainsKey(key))
                continue;
            // Real newlines are escaped as backslash-n so each entry stays on one line; Parse
            // turns them back into newlines. Placeholders such as {0} are written unchanged.
            sb.AppendLine(key + " = " + value.Replace("\n", "\\n"));
            added++;
        }

        // If every key already exists, the file is left untouched and nothing is appended.
        if (added == 0)
            return;

        // AppendAllText creates the file when it is absent, and the encoding writes UTF-8 without
        // a byte-order mark.
        File.AppendAllText(path, sb.ToString(), new System.Text.UTF8Encoding(false));
    }

    /// <summary>Texte d'affichage dans la langue du jeu ; la clé elle-même si elle est inconnue.</summary>
    internal static string Get(string key)
    {
        // Without a Localization instance, English is used so that text is still available.
        var language = Localization.instance != null ? Localization.instance.GetSelectedLanguage() : "English";
        if (_current == null || _currentLanguage != language)
        {
            _current = Load(language);
            _currentLanguage = language;
        }

        // Lookup order: the merged table for the language, then the built-in English defaults,
        // then the key itself. For example, an unknown "foo" returns "foo".
        return _current.TryGetValue(key, out var text)
            ? text
            : English.TryGetValue(key, out var fallback) ? fallback : key;
    }

    /// <summary>Affichage avec valeurs {0}, {1}... dans la langue du joueur.</summary>
    internal static string Format(string key, params object?[]? args)
    {
        try
        {
            // For example, "limit_reached" with 50 gives "Limit reached: 50 pieces".
            return string.Format(Get(key), args);
        }
        catch (FormatException)
        {
            // A player-edited text with a malformed placeholder, or one that refers to {1} when
            // only one value is passed, throws FormatException; the unformatted text is returned
            // instead of failing.
            return Get(key);
        }
    }

    /// <summary>Nom tel que le jeu l'affiche (traduction native : items et emplacements).</summary>
    internal static string Game(string token)
    {
        // Null or empty tokens give an empty string, not a localization call.
        if (string.IsNullOrEmpty(token))
            return string.Empty;
        // Falls back to the raw token when the game's localization is not available yet.
        return Localization.instance != null ? Localization.instance.Localize(token) : token;
    }

    private static Dictionary<string, string> Load(string language)
    {
        // Only the exact name "French" starts from the French defaults; every other language
        // starts from the English defaults. The copy uses ordinal, case-sensitive keys, so edits
        // never touch the built-in tables.
        var result = new Dictionary<string, string>(
            language == "French" ? French : English, StringComparer.Ordinal);

        // Le choix du joueur l'emporte sur les textes d'origine, ligne par ligne.
        var chosen = Path.Combine(Folder, $"{language}.txt");
        // A language without its own file uses English.txt. For example, German with no German.txt
        // gets the English defaults overlaid by English.txt.
        if (!File.Exists(chosen))
            chosen = Path.Combine(Folder, "English.txt");
        // Each key found in the file replaces the default entry, so a file may redefine only part
        // of the keys.
        foreach (var (key, value) in Parse(chosen))
            result[key] = value;
        return result;
    }

    private static Dictionary<string, string> Parse(string path)
    {
        // Keys are case-sensitive, like the tables they overlay.
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!File.Exists(path))
            return result;

        try
        {
            foreach (var raw in File.ReadAllLines(path, System.Text.Encoding.UTF8))
            {
                var line = raw.Trim();
                // Lines are trimmed before this test, so an indented "#" line is still a comment.
                if (line.Length == 0 || line.StartsWith("#"))
                    continue;
                var separator = line.IndexOf('=');
                // Lines without "=" or starting with "=" have no usable key and are skipped.
                if (separator <= 0)
                    continue;
                // Only the first "=" separates key and value. For example, "a = b = c" gives key
                // "a" and value "b = c".
                var key = line[..separator].Trim();
                // The value is trimmed on both sides, so leading or trailing spaces cannot be
                // kept; the two-character sequence backslash-n becomes a newline.
                var value = line[(separator + 1)..].Trim().Replace("\\n", "\n");
                // A key repeated in the file keeps its last value.
                result[key] = value;
            }
        }
        catch (Exception ex)
        {
            // ReadAllLines reads the whole file before the loop, so a read failure leaves the
            // table empty and callers keep the built-in defaults.
            Plugin.Log.LogWarning($"Lecture de {path} impossible : {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Reference set of keys: written to English.txt, used as the base for every language other
    /// than French, and used as the last fallback in Get before the raw key. Values may contain {n}
    /// placeholders for Format and rich-text color tags.
    /// </summary>
    private static readonly Dictionary<string, string> English = new()
    {
        ["hammer_name"] = "Roofer's Hammer",
        ["hammer_desc"] = "A green hammer that paints roofs. Right click: choose the new roof. Hold left click: paint the roofs to transform. Right click: validate.",
        ["rune_name"] = "Thunder Rune",
        ["rune_description"] = "Use it on a filled Ritual Chest: lightning strikes the roof and transforms it.",
        ["chest_name"] = "Ritual Chest",
        ["chest_description"] = "Holds exactly the resources needed to transform a roof.",

        ["menu_title"] = "Roofer's Hammer",
        ["menu_subtitle"] = "Choose the new roof",
        ["menu_shapes"] = "{0} shapes",
        ["menu_per_piece"] = "Per piece: {0}",
        ["menu_free"] = "free",
        ["menu_empty"] = "No roof found in the hammer's building menu.",
        ["menu_hint"] = "Click a roof to choose it   •   Esc: close",

        ["target_set"] = "New roof: {0}",
        ["need_target"] = "Choose the new roof first (right click).",
        ["nothing_selected"] = "Nothing to transform.",
        ["limit_reached"] = "Limit reached: {0} pieces",
        ["too_big"] = "Too many resources: the chest would need {0} slots (max {1}). Remove some pieces.",
        ["validated"] = "Place the Ritual Chest near the roof.",
        ["chest_placed"] = "Fill the chest, then use a Thunder Rune on it.",
        ["cancelled"] = "Selection cleared.",

        ["hover_needed"] = "Needed for the ritual:",
        ["hover_ready"] = "<color=#9BE07A>Ready!</color> Use a <color=#F2B855>Thunder Rune</color> on the chest (hotbar key).",
        ["hover_done"] = "<color=#9BE07A>Ritual complete</color>",

        ["ritual_incomplete"] = "The chest is still missing resources.",
        ["ritual_busy"] = "Someone is using the chest.",
        ["ritual_running"] = "The ritual is already in progress.",
        ["ritual_nothing"] = "No roof piece of this ritual was found nearby.",
        ["ritual_done"] = "{0} piece(s) transformed!",

        ["item_refused"] = "Only the resources needed for the ritual go in this chest.",
        ["item_full"] = "The chest already has enough {0}.",

        ["key_lmb"] = "Left click",
        ["key_rmb"] = "Right click",
        ["key_mmb"] = "Middle click",
        ["key_wheel"] = "Wheel",
        ["keycode_Backspace"] = "Backspace",

        ["act_choose"] = "Choose the new roof",
        ["act_change"] = "Change roof",
        ["act_paint"] = "Paint (hold)",
        ["act_erase"] = "Erase (hold)",
        ["act_size"] = "Brush size",
        ["act_validate"] = "Validate",
        ["act_clear"] = "Clear",
        ["act_place"] = "Place the chest",
        ["act_cancel"] = "Cancel",

        ["hint_no_target"] = "Roofer's Hammer — choose the new roof to start",
        ["hint_target"] = "New roof: {0}",
        ["hint_pieces"] = "{0} piece(s)",
        ["hint_brush"] = "Brush {0} m",
        ["hint_chest"] = "Place the Ritual Chest near the roof (free)",
        ["hint_help"] = "Guide: ? button in the menu",
        ["guide_button"] = "Guide",
        ["guide_title"] = "How it works",
        ["guide_back"] = "Got it!",
        ["guide_1_t"] = "Choose the new roof",
        ["guide_1_d"] = "Right click with the hammer opens this menu. Pick the material your roofs will become.",
        ["guide_2_t"] = "Paint your roofs",
        ["guide_2_d"] = "Hold left click and sweep over the roofs. Yellow: will be added. Orange: will be erased (middle click). Red: no equivalent shape. The wheel resizes the brush.",
        ["guide_3_t"] = "Validate and place the chest",
        ["guide_3_d"] = "Right click validates. The hammer then places a Ritual Chest, free and sized to exactly the resources needed.",
        ["guide_4_t"] = "Fill the chest",
        ["guide_4_d"] = "It only accepts the resources of the new roof, never more. Look at it to see what is still missing.",
        ["guide_5_t"] = "Call the lightning",
        ["guide_5_d"] = "Look at the full chest and use a Thunder Rune (hotbar key). Thunder rumbles, lightning strikes, the roof changes piece by piece. The chest then holds the old roof's resources.",
        ["hover_ephemeral"] = "Ephemeral chest: it vanishes once emptied after the ritual.",
        ["hover_noloot"] = "If destroyed, its contents are lost.",
        ["hover_take"] = "Take your resources: nothing more can be added.",

        ["lore_topic"] = "Thunder Rune",
        ["lore_wake_1"] = "The rune awakens and crackles in your hands... The sky has heard it.",
        ["lore_wake_2"] = "Thunder rolls in the distance. Thor turns his gaze toward your roof.",
        ["lore_wake_3"] = "The clouds darken. The rune calls for lightning.",
        ["lore_strike_1"] = "\"Let thunder reforge what your hands have built!\"",
        ["lore_strike_2"] = "\"Thor grants you his aid, roofer. Stand clear!\"",
        ["lore_strike_3"] = "\"By the lightning, let the old roof be reborn!\"",
    };

    /// <summary>
    /// Base table for "French" only, and written to French.txt. It carries the same keys as the
    /// English table, so a key missing here would be filled by WriteOrComplete only if it were
    /// added to this table.
    /// </summary>
    private static readonly Dictionary<string, string> French = new()
    {
        ["hammer_name"] = "Marteau du Couvreur",
        ["hammer_desc"] = "Un marteau vert qui peint les toits. Clic droit : choisir le nouveau toit. Clic gauche maintenu : peindre les toits à transformer. Clic droit : valider.",
        ["rune_name"] = "Rune de foudre",
        ["rune_description"] = "Utilise-la sur un Coffre du rituel rempli : la foudre frappe le toit et le transforme.",
        ["chest_name"] = "Coffre du rituel",
        ["chest_description"] = "Contient exactement les ressources nécessaires pour transformer un toit.",

        ["menu_title"] = "Marteau du Couvreur",
        ["menu_subtitle"] = "Choisis le nouveau toit",
        ["menu_shapes"] = "{0} formes",
        ["menu_per_piece"] = "Par pièce : {0}",
        ["menu_free"] = "gratuit",
        ["menu_empty"] = "Aucun toit trouvé dans le menu de construction du marteau.",
        ["menu_hint"] = "Clique sur un toit pour le choisir   •   Échap : fermer",

        ["target_set"] = "Nouveau toit : {0}",
        ["need_target"] = "Choisis d'abord le nouveau toit (clic droit).",
        ["nothing_selected"] = "Rien à transformer.",
        ["limit_reached"] = "Limite atteinte : {0} pièces",
        ["too_big"] = "Trop de ressources : le coffre aurait besoin de {0} cases (max {1}). Retire des pièces.",
        ["validated"] = "Pose le Coffre du rituel près du toit.",
        ["chest_placed"] = "Remplis le coffre, puis utilise une Rune de foudre dessus.",
        ["cancelled"] = "Sélection effacée.",

        ["hover_needed"] = "Nécessaire pour le rituel :",
        ["hover_ready"] = "<color=#9BE07A>Prêt !</color> Utilise une <color=#F2B855>Rune de foudre</color> sur le coffre (touche de la barre rapide).",
        ["hover_done"] = "<color=#9BE07A>Rituel accompli</color>",

        ["ritual_incomplete"] = "Il manque encore des ressources dans le coffre.",
        ["ritual_busy"] = "Quelqu'un utilise le coffre.",
        ["ritual_running"] = "Le rituel est déjà en cours.",
        ["ritual_nothing"] = "Aucune pièce de ce rituel n'a été trouvée à proximité.",
        ["ritual_done"] = "{0} pièce(s) transformée(s) !",

        ["item_refused"] = "Seules les ressources du rituel vont dans ce coffre.",
        ["item_full"] = "Le coffre contient déjà assez de {0}.",

        ["key_lmb"] = "Clic gauche",
        ["key_rmb"] = "Clic droit",
        ["key_mmb"] = "Clic molette",
        ["key_wheel"] = "Molette",
        ["keycode_Backspace"] = "Retour arrière",

        ["act_choose"] = "Choisir le nouveau toit",
        ["act_change"] = "Changer de toit",
        ["act_paint"] = "Peindre (maintenu)",
        ["act_erase"] = "Effacer (maintenu)",
        ["act_size"] = "Taille du pinceau",
        ["act_validate"] = "Valider",
        ["act_clear"] = "Tout effacer",
        ["act_place"] = "Poser le coffre",
        ["act_cancel"] = "Annuler",

        ["hint_no_target"] = "Marteau du Couvreur — choisis le nouveau toit pour commencer",
        ["hint_target"] = "Nouveau toit : {0}",
        ["hint_pieces"] = "{0} pièce(s)",
        ["hint_brush"] = "Pinceau {0} m",
        ["hint_chest"] = "Pose le Coffre du rituel près du toit (gratuit)",
        ["hint_help"] = "Guide : bouton ? dans le menu",
        ["guide_button"] = "Guide",
        ["guide_title"] = "Comment ça marche",
        ["guide_back"] = "Compris !",
        ["guide_1_t"] = "Choisis le nouveau toit",
        ["guide_1_d"] = "Le clic droit avec le marteau ouvre ce menu. Choisis le matériau que deviendront tes toits.",
        ["guide_2_t"] = "Peins tes toits",
        ["guide_2_d"] = "Maintiens le clic gauche et balaie les toits. Jaune : sera ajouté. Orange : sera effacé (clic molette). Rouge : pas de forme équivalente. La molette règle la taille du pinceau.",
        ["guide_3_t"] = "Valide et pose le coffre",
        ["guide_3_d"] = "Le clic droit valide. Le marteau pose alors un Coffre du rituel, gratuit et taillé au plus juste pour les ressources nécessaires.",
        ["guide_4_t"] = "Remplis le coffre",
        ["guide_4_d"] = "Il n'accepte que les ressources du nouveau toit, jamais plus. Regarde-le pour voir ce qu'il manque encore.",
        ["guide_5_t"] = "Appelle la foudre",
        ["guide_5_d"] = "Vise le coffre plein et utilise une Rune de foudre (touche de la barre rapide). Le tonnerre gronde, la foudre frappe, le toit change pièce par pièce. Le coffre contient ensuite les ressources de l'ancien toit.",
        ["hover_ephemeral"] = "Coffre éphémère : il disparaît une fois vidé après le rituel.",
        ["hover_noloot"] = "S'il est détruit, son contenu est perdu.",
        ["hover_take"] = "Récupère tes ressources : plus rien ne peut y être ajouté.",

        ["lore_topic"] = "Rune de foudre",
        ["lore_wake_1"] = "La rune s'éveille et crépite entre tes doigts... Le ciel l'a entendue.",
        ["lore_wake_2"] = "Un grondement roule au loin. Thor tourne son regard vers ton toit.",
        ["lore_wake_3"] = "Les nuages s'assombrissent. La rune réclame la foudre.",
        ["lore_strike_1"] = "« Que le tonnerre reforge ce que tes mains ont bâti ! »",
        ["lore_strike_2"] = "« Thor t'accorde son aide, couvreur. Écarte-toi ! »",
        ["lore_strike_3"] = "« Par la foudre, que l'ancien toit renaisse ! »",
    };
}
