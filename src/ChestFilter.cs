namespace EasyRoofing
{
    /// <summary>
    /// Refus d'un objet par le coffre du rituel : le joueur apprend pourquoi il ne rentre pas.
    /// </summary>
    internal static class ChestFilter
    {
        /// <summary>
        /// Always false, so a calling prefix can return it to skip the move.
        /// </summary>
        internal static bool Refuse(ItemDrop.ItemData item, RitualChest ritual)
        {
            Player player = Player.m_localPlayer;
            if (player == null || item == null)
            {
                return false;
            }

            // An item the chest wants but already holds enough of gets its own message.
            bool wanted = false;
            foreach (string prefab in ritual.Required.Keys)
            {
                if (RitualChest.SharedName(prefab) == item.m_shared.m_name)
                {
                    wanted = true;
                    break;
                }
            }

            player.Message(MessageHud.MessageType.Center, wanted
                ? Lang.Format("item_full", Lang.Game(item.m_shared.m_name))
                : Lang.Get("item_refused"));
            return false;
        }
    }
}
