/*
 * Entry component for the loader. Awake binds every setting to the plugin's config file, prepares
 * the language files and applies all Harmony patches in the assembly. It then disables itself, so
 * Unity calls Update only while RooferController keeps it enabled. While enabled, each frame runs
 * the roofer controller and then the menu tick. The static fields hold the settings and the log
 * for the rest of the plugin, and they are null until Awake runs.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace EasyRoofing
{
    /// <summary>
    /// Point d'entrée chargé par BepInEx : réglages, textes et patchs. Le greffon reste désactivé
    /// tant que le couvreur n'est pas actif ; RooferController l'active.
    /// </summary>
    [BepInPlugin(Guid, "EasyRoofing", "1.0.0")]
    internal sealed class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also names the Harmony instance, and the loader names the config file after it as
        /// GUID.cfg.
        /// </summary>
        internal const string Guid = "zenbedor.easyroofing";

        internal static Plugin Instance;
        internal static ManualLogSource Log;

        internal static ConfigEntry<float> BrushRadius;
        internal static ConfigEntry<float> AimRange;
        internal static ConfigEntry<int> MaxPieces;
        internal static ConfigEntry<KeyCode> CancelKey;
        internal static ConfigEntry<bool> OnlyOwnPieces;
        internal static ConfigEntry<float> ContactMargin;
        internal static ConfigEntry<bool> ShowHints;
        internal static ConfigEntry<float> WindowScale;
        internal static ConfigEntry<bool> GuideSeen;
        internal static ConfigEntry<string> TraderName;
        internal static ConfigEntry<int> HammerPrice;
        internal static ConfigEntry<string> HammerRequiredKey;
        internal static ConfigEntry<int> RunePrice;
        internal static ConfigEntry<string> RuneRequiredKey;
        internal static ConfigEntry<float> ThunderDelay;
        internal static ConfigEntry<bool> LoreTexts;
        private static ConfigEntry<bool> _fullLogs;

        internal static bool FullLogs
        {
            // Reads false until Awake binds the entry, so Debug stays silent then instead of
            // failing on a null entry.
            get { return _fullLogs != null && _fullLogs.Value; }
        }

        /// <summary>
        /// Detailed lines, written only with the full-logs switch on.
        /// </summary>
        internal static void Debug(string text)
        {
            // Callers still build the message string even when nothing is written.
            if (FullLogs)
            {
                Log.LogInfo(text);
            }
        }

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // The 0.5 to 10 range appears only in the description; Bind gets no range, so a file
            // value outside it is read as is.
            BrushRadius = Config.Bind("Pinceau", "BrushRadius", 2f, "Rayon du pinceau en mètres (0,5 à 10) ; la molette le change.");
            AimRange = Config.Bind("Pinceau", "AimRange", 50f, "Distance de visée maximale en mètres.");
            MaxPieces = Config.Bind("Pinceau", "MaxPieces", 200, "Nombre maximal de pièces dans une sélection.");
            ContactMargin = Config.Bind("Pinceau", "ContactMargin", 0.05f, "Marge de contact entre deux pièces voisines, en mètres.");
            OnlyOwnPieces = Config.Bind("Pinceau", "OnlyOwnPieces", false, "Ne peindre que ses propres pièces.");
            CancelKey = Config.Bind("Touches", "CancelKey", KeyCode.Backspace, "Touche qui efface la sélection.");
            ShowHints = Config.Bind("Interface", "ShowHints", true, "Afficher le cartouche des touches au-dessus des barres.");
            WindowScale = Config.Bind("Interface", "WindowScale", 1f, "Échelle du menu des toits (0,5 à 2).");
            GuideSeen = Config.Bind("Interface", "GuideSeen", false, "Le guide a déjà été montré (il s'ouvre seul la première fois).");
            TraderName = Config.Bind("Marchand", "TraderName", "Haldor", "Marchand qui vend le marteau et la rune (vide : aucun).");
            HammerPrice = Config.Bind("Marchand", "HammerPrice", 120, "Prix du Marteau du Couvreur.");
            HammerRequiredKey = Config.Bind("Marchand", "HammerRequiredKey", "defeated_eikthyr", "Clé globale requise pour le marteau (vide : toujours en vente).");
            RunePrice = Config.Bind("Marchand", "RunePrice", 40, "Prix de la Rune de foudre.");
            RuneRequiredKey = Config.Bind("Marchand", "RuneRequiredKey", "defeated_gdking", "Clé globale requise pour la rune (vide : toujours en vente).");
            ThunderDelay = Config.Bind("Rituel", "ThunderDelay", 0f, "Délai entre la rune et la foudre en secondes (0 : celui de l'oblitérateur).");
            LoreTexts = Config.Bind("Rituel", "LoreTexts", true, "Afficher les paroles de la rune au-dessus du coffre.");
            _fullLogs = Config.Bind("Debug", "FullLogs", false, "Journal détaillé.");

            Lang.EnsureFiles();
            // Patches are applied before the component disables itself; Harmony patches do not
            // depend on a behaviour's enabled state, so they stay active while Update is off.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            // RooferController turns the plugin on while the roofer is active.
            enabled = false;
            Log.LogInfo("EasyRoofing 1.0.0 chargé.");
        }

        private void Update()
        {
            // The controller runs first, so the menu's tick sees the controller state from this
            // same frame.
            RooferController.Update();
            RoofMenu.Tick();
        }
    }
}
