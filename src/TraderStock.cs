using System.Collections.Generic;
using HarmonyLib;

namespace EasyRoofing
{
    /// <summary>
    /// Offre du marchand choisi : la pierre du tonnerre et le marteau y sont
    /// ajoutés, au prix réglable, une fois la clé globale requise débloquée.
    /// </summary>
    [HarmonyPatch(typeof(Trader), "GetAvailableItems")]
    internal static class TraderStock
    {
        private static void Postfix(Trader __instance, List<Trader.TradeItem> __result)
        {
            // The returned list is extended on every call, hence the duplicate check in Add.
            if (__instance == null || __result == null || !IsChosenTrader(__instance))
            {
                return;
            }
            Add(__result, RooferItems.HammerDrop, Plugin.HammerPrice.Value,
                Plugin.HammerRequiredKey.Value);
            Add(__result, RooferItems.RuneDrop, Plugin.RunePrice.Value,
                Plugin.RuneRequiredKey.Value);
        }

        /// <summary>Marchand choisi : correspondance insensible à la casse et
        /// aux espaces sur le nom du préfab, le nom interne ou le nom traduit du
        /// marchand. Champ vide : aucun marchand.</summary>
        private static bool IsChosenTrader(Trader trader)
        {
            // The setting is trimmed, lowercased and stripped of spaces, so "My Trader" becomes
            // "mytrader". The match is a substring test, so a short value can select several
            // traders.
            string wanted = (Plugin.TraderName.Value ?? string.Empty).Trim()
                .ToLowerInvariant().Replace(" ", string.Empty);
            if (wanted.Length == 0)
            {
                return false;
            }
            string internalName = (trader.m_name ?? string.Empty).ToLowerInvariant()
                .Replace(" ", string.Empty);
            string prefabName = Utils.GetPrefabName(trader.gameObject).ToLowerInvariant()
                .Replace(" ", string.Empty);
            string localizedName = Lang.Game(trader.m_name).ToLowerInvariant()
                .Replace(" ", string.Empty);
            return internalName.Contains(wanted) || prefabName.Contains(wanted) ||
                   localizedName.Contains(wanted);
        }

        private static void Add(List<Trader.TradeItem> stock, ItemDrop item, int price,
            string requiredKey)
        {
            if (item == null)
            {
                return;
            }
            foreach (Trader.TradeItem entry in stock)
            {
                // Compared by ItemDrop reference.
                if (entry != null && entry.m_prefab == item)
                {
                    return;
                }
            }
            // Clé globale requise : tant qu'elle n'est pas posée, l'objet n'apparaît
            // pas au marchand.
            string requirement = (requiredKey ?? string.Empty).Trim();
            // With a key set, the item is hidden until that global key exists. An empty key means
            // the item is always listed.
            if (requirement.Length > 0 &&
                (ZoneSystem.instance == null || !ZoneSystem.instance.GetGlobalKey(requirement)))
            {
                return;
            }
            ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
            // m_requiredGlobalKey stays empty because the key was already checked above.
            stock.Add(new Trader.TradeItem
            {
                m_prefab = item,
                m_stack = 1,
                m_price = price,
                m_requiredGlobalKey = string.Empty,
                m_name = shared.m_name,
                m_tooltip = shared.m_description ?? string.Empty,
                m_icon = shared.m_icons != null && shared.m_icons.Length > 0 ? shared.m_icons[0] : null,
                m_buyKey = string.Empty,
                m_incrementKey = string.Empty,
                m_buyPlayerEffects = new EffectList { m_effectPrefabs = new EffectList.EffectData[0] }
            });
        }
    }
}
