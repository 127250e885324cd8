using UnityEngine;

namespace AlbeVik
{
    // Carrying the removed stone back to the player.
    internal static class RestoreStone
    {
        internal const string StonePrefab = "Stone";
        internal static float s_credit;

        // Hands over amount items as clones of the given item, in stacks no larger than its
        // maximum stack size. Whatever does not fit in the inventory is dropped in front of the
        // player.
        internal static void Give(Player pl, Inventory inv, ItemDrop id, GameObject prefab, int amount)
        {
            while (amount > 0)
            {
                ItemDrop.ItemData item = id.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // At least 1 per stack, so a max stack size of 0 still ends the loop; 45 with a
                // max of 20 gives 20, 20, 5.
                item.m_stack = Mathf.Max(1, Mathf.Min(amount, item.m_shared.m_maxStackSize));
                amount -= item.m_stack;
                // Placed ahead of and above the player rather than inside them.
                if (!inv.AddItem(item))
                    ItemDrop.DropItem(item, item.m_stack, pl.transform.position + pl.transform.forward + Vector3.up, Quaternion.identity);
            }
        }
    }
}
