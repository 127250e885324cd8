// Stand-in for the Quick Stack Store mod: its plugin and the rule of its area quick stack and restock about chests another player owns.
using BepInEx;

namespace QuickStackStore
{
    [BepInPlugin("goldenrevolver.quick_stack_store", "Quick Stack - Store - Sort - Trash - Restock", "1.0.0")]
    public class QSSPlugin : BaseUnityPlugin { }

    public static class AreaStackRestockHelper
    {
        // A chest is stacked into or restocked from when this machine owns it, or when area stacking may reach others' chests.
        public static bool ShouldAffectNonOwnerContainer(Container container, long playerID, bool allowNonOwner)
        {
            return container != null && (allowNonOwner || container.IsOwner());
        }
    }
}
