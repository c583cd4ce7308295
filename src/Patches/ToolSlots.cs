namespace BeastRunes.Patches
{
    /// <summary>
    /// One reserved slot per tool kind. A filled slot holds its tool outside the player's inventory;
    /// checkout moves the tool into the inventory and empties the slot, return takes it back out of
    /// the inventory into the slot.
    /// </summary>
    internal static class ToolSlots
    {
        private static ItemDrop.ItemData _knife;
        private static ItemDrop.ItemData _pickaxe;
        private static ItemDrop.ItemData _axe;

        public static ItemDrop.ItemData PeekKnife() => _knife;
        public static ItemDrop.ItemData PeekPickaxe() => _pickaxe;
        public static ItemDrop.ItemData PeekAxe() => _axe;

        public static ItemDrop.ItemData CheckoutKnife(Player player) => Checkout(ref _knife, player);
        public static ItemDrop.ItemData CheckoutPickaxe(Player player) => Checkout(ref _pickaxe, player);
        public static ItemDrop.ItemData CheckoutAxe(Player player) => Checkout(ref _axe, player);

        public static bool ReturnKnifeToSlot(Player player, ItemDrop.ItemData item) => Return(ref _knife, player, item);
        public static bool ReturnPickaxeToSlot(Player player, ItemDrop.ItemData item) => Return(ref _pickaxe, player, item);
        public static bool ReturnAxeToSlot(Player player, ItemDrop.ItemData item) => Return(ref _axe, player, item);

        private static ItemDrop.ItemData Checkout(ref ItemDrop.ItemData slot, Player player)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            if (slot == null || inventory == null)
                return null;

            ItemDrop.ItemData item = slot;
            inventory.AddItem(item);
            slot = null;
            return item;
        }

        private static bool Return(ref ItemDrop.ItemData slot, Player player, ItemDrop.ItemData item)
        {
            Inventory inventory = player != null ? player.GetInventory() : null;
            // The slot takes only one tool, and only one that is in the inventory to take back.
            if (slot != null || item == null || inventory == null || !inventory.ContainsItem(item))
                return false;

            if (player.IsItemEquiped(item))
                player.UnequipItem(item, false);

            inventory.RemoveItem(item);
            slot = item;
            return true;
        }
    }
}
