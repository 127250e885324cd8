// Stand-in for the Custom Raids member that CalvaTec part C reaches: its check that no raid starts while one is active.
namespace Valheim.CustomRaids.Patches
{
    public static class RandEventSystem_StartRandomEvent_Patch
    {
        public static bool DontStartWhileActive()
        {
            RandEventSystem rs = RandEventSystem.instance;
            return rs != null && rs.GetCurrentRandomEvent() != null;
        }
    }
}
