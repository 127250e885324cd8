/*
 * Serves as the BepInEx entry point for the mod: on Awake it either drops into a registration-only
 * mode and turns itself off, or binds the config-backed key and grid settings and then applies
 * several hundred Harmony patch classes one at a time. Every patch class goes through Safe or
 * SafeCounted, which hand it to one shared PrireTo.HookReport and, when binding throws, record the
 * class name in a static failure list instead of letting the exception end startup. After the last
 * patch the failures are logged as one warning and the report prints its summary. The normal path
 * has a fixed order: logger, kill check, report creation, config binds, patches, then reporting.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace CalvaTec
{
    // Soft dependencies don't make the listed plugins required. BepInEx only loads any of them
    // that are present before this one, so their own setup has already run by the time Awake
    // applies patches. Removing an entry drops that load-order guarantee for that plugin, not the
    // ability to start without it.
    [BepInDependency("marcopogo.PlanBuild", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("balrond.astafaraios.BalrondShipyard", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("asharppen.valheim.custom_raids", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("redseiko.valheim.enhuddlement", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("advize.PlantEverything", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cjayride.persistentraids", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.ExtraSlots", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("blacks7ar.FineWoodBuildPieces", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("chazman.RunicDisplayStands", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("balrond.astafaraios.BalrondHearthMarks", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("balrond.astafaraios.BalrondLightkeeper", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, NAME, VERSION)]
    public class QualityOfLifePlugin : BaseUnityPlugin
    {
        // GUID is used in three places: as the BepInEx plugin id, as the Harmony id that every
        // patch here is registered under, and as the key passed to PrireTo.Kill.Off and
        // PrireTo.ModSplit.RegisterOnly. Changing it changes all three at once.
        public const string GUID    = "zalnenex.qualityoflife";
        // NAME is both the display name in the plugin attribute and the label handed to HookReport
        // and to RegisterOnly.
        public const string NAME    = "Quality of Life";
        public const string VERSION = "1.8.0";
        // Static copy of the plugin's logger, so code outside this instance can write to it. It
        // stays null until the first line of Awake assigns it, which happens on both the normal
        // and the registration-only path.
        internal static ManualLogSource Log;

        // Names of patch classes that threw while binding. The field is static and readonly, so
        // the same list object lives for the whole process, but its contents are cleared at the
        // start of each normal Awake. Because of that clearing, a repeated Awake never reports
        // names left over from an earlier run.
        private static readonly List<string> s_failed = new List<string>();
        // Performs each patch and collects the outcomes. It is only created on the normal Awake
        // path, so Safe, SafeCounted and Summary must not be reached before Awake assigns it.
        private PrireTo.HookReport m_hooks;
        // a feature whose patches fail to bind gets skipped (and named) while the rest still run
        private void Safe(Harmony h, Type patch)
        {
            // The count that Patch returns is ignored here. If Patch throws, the class name goes
            // into s_failed, the exception is passed to Failed, and the caller moves on to the
            // next class. The catch block itself calls m_hooks, so the report must already exist
            // when this runs.
            try { m_hooks.Patch(h, patch); }
            catch (Exception e) { s_failed.Add(patch.Name); m_hooks.Failed(patch, e); }
        }

        // same guard, but also logs the bound count
        private void SafeCounted(Harmony h, Type patch)
        {
            // Failure handling is the same as in Safe. The only difference is that a successful
            // bind also logs how many methods the report says it patched.
            try
            {
                // n is whatever Patch reports. For example, a class that binds two methods logs
                // "PlanBuild hook X: 2 method(s) patched". A result of 0 is logged the same way
                // and is not treated as a failure.
                int n = m_hooks.Patch(h, patch);
                // The "PlanBuild hook" prefix is fixed text, so every class sent through
                // SafeCounted carries that label whatever it patches.
                Logger.LogInfo("PlanBuild hook " + patch.Name + ": " + n + " method(s) patched");
            }
            catch (Exception e) { s_failed.Add(patch.Name); m_hooks.Failed(patch, e); }
        }

        // Unity calls this once when the plugin component wakes. On the normal path the report is
        // created before any Safe call, the config binds run before the patches, and the failure
        // warning and Summary come after the last patch so that they cover every attempt.
        private void Awake()
        {
            Log = Logger;
            // When Kill.Off returns true, the plugin applies none of its own patches. It calls
            // RegisterOnly with a fresh Harmony under the same GUID, logs a warning rather than
            // throwing if that fails, disables itself and returns. In this branch m_hooks stays
            // null and s_failed is neither cleared nor filled.
            if (PrireTo.Kill.Off(GUID, Logger))
            {
                // The warning here includes the full exception text, while the config binds below
                // log only the exception message.
                try { PrireTo.ModSplit.RegisterOnly(new Harmony(GUID), Logger, NAME, GUID); }
                catch (Exception e) { Logger.LogWarning("registration-only mode failed: " + e); }
                // Setting enabled to false stops Unity from calling this component's per-frame
                // methods. It does not remove anything RegisterOnly already applied.
                enabled = false;
                return;
            }
            // This one Harmony instance is shared by every Safe and SafeCounted call below, so all
            // patches applied on this path are owned by GUID.
            var harmony = new Harmony(GUID);
            s_failed.Clear();
// Must be created before the first Safe call. Safe's catch block calls m_hooks.Failed, so a null
// report would turn the first binding failure into an exception that escapes Awake.
m_hooks = new PrireTo.HookReport(Logger, NAME);
            // Each config bind sits in its own try. A failing bind only logs a warning with the
            // exception message; it neither blocks the other binds nor stops the patching that
            // follows. All three binds finish before any patch class is applied.
            try { PackKeys.Bind(Config); }
            catch (Exception e) { Logger.LogWarning("ZalneNex keys: " + e.Message); }
            try { WeaponSetKeys.Bind(Config); }
            catch (Exception e) { Logger.LogWarning("ZalneNex weapon set keys: " + e.Message); }
            try { NortaNex.GridState.Bind(Config); }
            catch (Exception e) { Logger.LogWarning("ZalneNex grid: " + e.Message); }
            // From here on, every line is one independent attempt: a class that throws is skipped
            // and named, and the next line still runs. Classes that share a suffix, such as the
            // AutoFeed set below, are separate attempts. One of them can fail while its siblings
            // stay applied, which leaves that feature partly active.
            Safe(harmony, typeof(Tameable_Awake));
            Safe(harmony, typeof(ObdeNix.MonsterAI_UpdateConsumeItem_AutoFeed));
            Safe(harmony, typeof(ObdeNix.Tameable_Awake_AutoFeed));
            Safe(harmony, typeof(ObdeNix.Container_Awake_AutoFeed));
            Safe(harmony, typeof(ObdeNix.Container_OnDestroyed_AutoFeed));
            Safe(harmony, typeof(ObdeNix.WearNTear_Damage_AutoFeed));
            Safe(harmony, typeof(Procreation_Awake));
            Safe(harmony, typeof(ChestNames));
            Safe(harmony, typeof(Player_OnSpawned_TestKit));
            Safe(harmony, typeof(Hud_Awake_Tips));
            Safe(harmony, typeof(CharacterDrop_RaidDrops));
            Safe(harmony, typeof(FishnetTrap_Update_Nerf));
            Safe(harmony, typeof(FishnetTrap_GetDeltaTime_NoCatchUp));
            Safe(harmony, typeof(FishnetTrap_RollFish_Banned));
            Safe(harmony, typeof(Lightkeeper_CountFuel_Woods));
            Safe(harmony, typeof(Lightkeeper_RemoveFuel_Woods));
            Safe(harmony, typeof(Fireplace_Interact_Tar));
            Safe(harmony, typeof(Fireplace_UseItem_Tar));
            Safe(harmony, typeof(Fireplace_GetHoverText_Tar));
            Safe(harmony, typeof(Fireplace_TryGetItems_Tar));
            Safe(harmony, typeof(Fireplace_CanUseItems_Tar));
            Safe(harmony, typeof(ZNetScene_Awake_LightkeeperCoverage));
            Safe(harmony, typeof(Game_Start_LightkeeperCoverage));
            Safe(harmony, typeof(Player_OnSpawned_LightkeeperCoverage));
            Safe(harmony, typeof(CraftyBoxes_ItemCount_Exclude));
            Safe(harmony, typeof(CraftyBoxes_Take_Exclude));
            Safe(harmony, typeof(QuickStack_AreaGate_Lightkeeper));
            Safe(harmony, typeof(Lightkeeper_KeepOwnership));
            // The LadderSix, DoorCategory, HeavyGateWood, FenceSizes and GrandGates sets each
            // register their classes in consecutive lines. Nothing ties a set together, so the
            // failure warning is the only sign that a set went in incomplete.
            Safe(harmony, typeof(ZNetScene_Awake_LadderSix));
            Safe(harmony, typeof(ObjectDB_Awake_LadderSix));
            Safe(harmony, typeof(ObjectDB_CopyOtherDB_LadderSix));
            Safe(harmony, typeof(Player_OnSpawned_LadderSix));
            Safe(harmony, typeof(Ladder_Interact_LadderSix));
            Safe(harmony, typeof(Ladder_GetHoverText_LadderSix));
            Safe(harmony, typeof(ObjectDB_Awake_DoorCategory));
            Safe(harmony, typeof(ObjectDB_CopyOtherDB_DoorCategory));
            Safe(harmony, typeof(ZNetScene_Awake_DoorCategory));
            Safe(harmony, typeof(Player_OnSpawned_DoorCategory));
            Safe(harmony, typeof(ByUsagePieceList_UpdateAvailableTags_DoorCategory));
            Safe(harmony, typeof(ZNetScene_Awake_HeavyGateWood));
            Safe(harmony, typeof(ObjectDB_Awake_HeavyGateWood));
            Safe(harmony, typeof(ObjectDB_CopyOtherDB_HeavyGateWood));
            Safe(harmony, typeof(Player_OnSpawned_HeavyGateWood));
            Safe(harmony, typeof(ZNetScene_Awake_FenceSizes));
            Safe(harmony, typeof(ObjectDB_Awake_FenceSizes));
            Safe(harmony, typeof(ObjectDB_CopyOtherDB_FenceSizes));
            Safe(harmony, typeof(Player_OnSpawned_FenceSizes));
            Safe(harmony, typeof(ZNetScene_Awake_GrandGates));
            Safe(harmony, typeof(ObjectDB_Awake_GrandGates));
            Safe(harmony, typeof(ObjectDB_CopyOtherDB_GrandGates));
            Safe(harmony, typeof(Player_OnSpawned_GrandGates));
            Safe(harmony, typeof(PieceBalance_ApplyTo_Derived));
            Safe(harmony, typeof(PieceBalance_ApplyTo_GrandGates));
            Safe(harmony, typeof(PieceBalance_ApplyTo_PushFamilies));

            // Placement in this list does not change how an entry is counted or reported. Every
            // Safe entry is handled identically, and only the SafeCounted entries further down add
            // a count line.
            Safe(harmony, typeof(Pickable_Awake_SmallPickables));
            Safe(harmony, typeof(Destructible_Damage_SmallPickables));
            Safe(harmony, typeof(Attack_DoMeleeAttack_SmallPickables));
            Safe(harmony, typeof(TerrainComp_DoOperation_SmallPickables));
            Safe(harmony, typeof(Heightmap_Regenerate_SmallPickables));
            Safe(harmony, typeof(Player_OnSpawned_FloatingPickables));
            Safe(harmony, typeof(PrireTo.PieceTable_UpdateAvailable_ArchTab));
            Safe(harmony, typeof(ZNetScene_Awake_Beam67));
            Safe(harmony, typeof(ObjectDB_Awake_Beam67));
            Safe(harmony, typeof(ObjectDB_CopyOtherDB_Beam67));
            Safe(harmony, typeof(Player_OnSpawned_Beam67));
            Safe(harmony, typeof(Pickable_Awake_NoRespawn));
            Safe(harmony, typeof(Pickable_ShouldRespawn_NoRespawn));
            Safe(harmony, typeof(MonsterAI_SetEventCreature_RaidMark));
            // Harmony runs prefixes and postfixes of equal priority on the same target in the
            // order they were registered. Where several classes here patch one method, for example
            // any that share a leading name like the TimeSincePlanted entries, moving a line can
            // change which patch sees the call first.
            Safe(harmony, typeof(Plant_TimeSincePlanted_Rain));
            Safe(harmony, typeof(Plant_TimeSincePlanted_Guard));
            Safe(harmony, typeof(ElmeTix.InventoryGui_DoCrafting_Forge));
            Safe(harmony, typeof(MonsterAI_SetEventCreature_RaidSize));
            Safe(harmony, typeof(ElmeTix.ObjectDB_Awake_IdolRecipes));
            Safe(harmony, typeof(ElmeTix.ObjectDB_CopyOtherDB_IdolRecipes));
            Safe(harmony, typeof(ElmeTix.ZNetScene_Awake_IdolRecipes));
            Safe(harmony, typeof(DorveDex.ObjectDB_Awake_SizeMeads));
            Safe(harmony, typeof(DorveDex.ObjectDB_CopyOtherDB_SizeMeads));
            Safe(harmony, typeof(DorveDex.ZNetScene_Awake_SizeMeads));
            Safe(harmony, typeof(DorveDex.Player_GetTotalFoodValue_SizeMeads));
            Safe(harmony, typeof(DorveDex.Player_CanConsumeItem_SizeMeads));
            Safe(harmony, typeof(DorveDex.Player_Update_SizeMeads));
            Safe(harmony, typeof(DorveDex.Player_TeleportTo_SizeMeads));
            Safe(harmony, typeof(DorveDex.GameCamera_GetCameraPosition_SizeMeads));
            Safe(harmony, typeof(DorveDex.Player_UpdateEnvStatusEffects_BlissfulDeath));
            Safe(harmony, typeof(DorveDex.Character_ApplyDamage_BlissfulDeath));
            Safe(harmony, typeof(Plant_SUpdate_Net));
            Safe(harmony, typeof(StaticPhysics_SUpdate_Net));
            Safe(harmony, typeof(ZNet_Update_PlantCheck));
            Safe(harmony, typeof(ZNetView_OnDestroy_RainBank));
            Safe(harmony, typeof(ZNetScene_Destroy_RainBank));
            Safe(harmony, typeof(ZDOMan_PrepareSave_RainBank));
            // Where a patch targets code from one of the soft-dependency plugins, it relies on the
            // attributes above for load order. If that plugin is absent and binding throws, only
            // this entry is skipped and listed in the warning.
            Safe(harmony, typeof(PlantEverything_FormatTime_Days));
            Safe(harmony, typeof(Seasons_GetSecondsToGrowPlant_Biome));
            Safe(harmony, typeof(Seasons_GetSecondsLeft_Biome));
            Safe(harmony, typeof(Seasons_GetSecondsToRespawnPickable_Berry));
            Safe(harmony, typeof(Seasons_GetPlantsGrowthMultiplier_Berry));
            Safe(harmony, typeof(Plant_GetHoverText_Speed));
            Safe(harmony, typeof(Pickable_GetHoverText_Speed));
            Safe(harmony, typeof(RunicStand_SwapEquip_Timed));
            Safe(harmony, typeof(Fermenter_GetHoverText_Days));
            Safe(harmony, typeof(Minimap_AddSharedMapData_NoPins));
            Safe(harmony, typeof(DalriLix.ZNetScene_Awake_OctagonRoofs));
            Safe(harmony, typeof(DalriLix.ObjectDB_Awake_OctagonRoofs));
            Safe(harmony, typeof(DalriLix.Player_OnSpawned_OctagonRoofs));
            Safe(harmony, typeof(BralaRen.ZNetScene_Awake_LonghousePieces));
            Safe(harmony, typeof(BralaRen.ObjectDB_Awake_LonghousePieces));
            Safe(harmony, typeof(BralaRen.Player_OnSpawned_LonghousePieces));
            Safe(harmony, typeof(VelreVan.ZNetScene_Awake_ArchPieces));
            Safe(harmony, typeof(VelreVan.ObjectDB_Awake_ArchPieces));
            Safe(harmony, typeof(VelreVan.Player_OnSpawned_ArchPieces));
            Safe(harmony, typeof(Plant_Awake_SeasonExempt));
            Safe(harmony, typeof(Pickable_Awake_SeasonExempt));
            Safe(harmony, typeof(Plant_Grow_SeasonExempt));
            Safe(harmony, typeof(TreeBase_Awake_SeasonExempt));
            Safe(harmony, typeof(Game_SetProfile_SeasonExempt));
            Safe(harmony, typeof(Piece_SetCreator_SeasonExempt));
            Safe(harmony, typeof(Seasons_IsIgnoredPosition_SeasonExempt));
            Safe(harmony, typeof(SeasonState_Multipliers_SeasonExempt));
            Safe(harmony, typeof(SEMan_AddStatusEffect_SeasonExempt));
            Safe(harmony, typeof(Player_OnSpawned_SeasonExempt));
            Safe(harmony, typeof(SummerHeat_EnsureForPlayer_SeasonExempt));
            Safe(harmony, typeof(SE_Season_Stats_SeasonExempt));
            // Entries qualified by a prefix such as FentaRix are passed like any other type.
            // Type.Name, which s_failed records, drops everything up to the last dot, so a failure
            // shows only the final name, and two failing classes with the same final name look
            // identical in the warning.
            Safe(harmony, typeof(FentaRix.ShipLoad_Physics));
            Safe(harmony, typeof(FentaRix.ShipLoad_Damage));
            Safe(harmony, typeof(FentaRix.ShipLoad_Hover));
            Safe(harmony, typeof(FentaRix.ShipLoad_OverloadNotice));
            Safe(harmony, typeof(FentaRix.ShipLoad_HelmHud));
            Safe(harmony, typeof(FentaRix.GameCamera_UpdateCamera_PassengerZoom));
            Safe(harmony, typeof(AlroVel.EnemyFire_Register));
            Safe(harmony, typeof(AlroVel.EnemyFire_CanSpawnCinder));
            Safe(harmony, typeof(AlroVel.EnemyFire_SpawnCinderContext));
            Safe(harmony, typeof(AlroVel.EnemyFire_CinderSetup));
            Safe(harmony, typeof(AlroVel.EnemyFire_CinderOnHit));
            Safe(harmony, typeof(AlroVel.EnemyFire_CanBurnFireproof));
            Safe(harmony, typeof(AlroVel.EnemyFire_FireDamage));
            Safe(harmony, typeof(AlroVel.EnemyFire_FireproofDamage));
            Safe(harmony, typeof(AlroVel.EnemyFire_PieceGone));
            Safe(harmony, typeof(AlroVel.EnemyFire_HammerPutsOut));
            Safe(harmony, typeof(AlroVel.EnemyFire_ProjectileSparks));
            Safe(harmony, typeof(AlroVel.EnemyFire_AoeSparks));
            Safe(harmony, typeof(Aoe_OnHit_FireWear));
            Safe(harmony, typeof(AlroVel.EnemyFire_MeleeSwing));
            Safe(harmony, typeof(AlroVel.EnemyFire_AreaSwing));
            Safe(harmony, typeof(AlroVel.EnemyFire_MeleeSparks));
            Safe(harmony, typeof(AlroVel.EnemyFire_SpawnOnHitContext));
            Safe(harmony, typeof(AlroVel.EnemyFire_AoeJoinsChain));
            Safe(harmony, typeof(AlroVel.FireAll_ProjectileSetup));
            Safe(harmony, typeof(AlroVel.FireAll_AoeHit));
            Safe(harmony, typeof(AlroVel.FireAll_MeleeSwing));
            Safe(harmony, typeof(AlroVel.FireAll_AreaSwing));
            Safe(harmony, typeof(AlroVel.FireAll_MeleeHit));
            // Entries without a prefix and prefixed entries are mixed freely. Safe needs only a
            // Type, so any class the report can patch can be added at any point in this list.
            Safe(harmony, typeof(Character_ApplyDamage_BossDifficulty));
            Safe(harmony, typeof(Character_RPC_Damage_BossDots));
            Safe(harmony, typeof(Pickable_Awake_ScytheBerries));
            Safe(harmony, typeof(ZNetScene_Awake_ScytheBerries));
            Safe(harmony, typeof(AlbeVik.Player_UpdatePlacement_TerrainCost));
            Safe(harmony, typeof(AlbeVik.Player_TryPlacePiece_TerrainCost));
            Safe(harmony, typeof(AlbeVik.Player_GetBuildStamina_TerrainCost));
            Safe(harmony, typeof(AlbeVik.Player_GetPlaceDurability_TerrainCost));
            Safe(harmony, typeof(AlbeVik.Player_Message_RestoreCost));
            Safe(harmony, typeof(WelvoTec.OceanStorm_ShipAwake));
            Safe(harmony, typeof(WelvoTec.OceanStorm_Slam));
            Safe(harmony, typeof(WelvoTec.OceanStorm_Drift));
            Safe(harmony, typeof(WelvoTec.OceanStorm_Roll));
            Safe(harmony, typeof(WelvoTec.OceanStorm_Serpents));
            Safe(harmony, typeof(WelvoTec.OceanStorm_SerpentClock));
            Safe(harmony, typeof(WelvoTec.OceanStorm_NightCold));
            Safe(harmony, typeof(RenroVio.OceanIce_MoreFloes));
            Safe(harmony, typeof(RenroVio.OceanIce_BiggerFloes));
            Safe(harmony, typeof(CharacterDrop_DropRates));
            Safe(harmony, typeof(TalsaVan.StarScaling_SpawnSystem));
            Safe(harmony, typeof(TalsaVan.StarScaling_Chance));
            Safe(harmony, typeof(TalsaVan.StarScaling_CreatureSpawner));
            Safe(harmony, typeof(TalsaVan.StarScaling_SpawnArea));
            Safe(harmony, typeof(TalsaVan.StarScaling_SpawnAreaPick));
            Safe(harmony, typeof(TalsaVan.StarScaling_SpawnAreaChance));
            Safe(harmony, typeof(TalsaVan.StarScaling_TriggerSpawner));
            Safe(harmony, typeof(TalsaVan.StarScaling_BossSummon));
            Safe(harmony, typeof(TalsaVan.StarScaling_BossCapture));
            Safe(harmony, typeof(TalsaVan.StarScaling_BossDeath));
            Safe(harmony, typeof(TalsaVan.StarScaling_TwoStarDisplay));
            Safe(harmony, typeof(TalsaVan.StarScaling_TwoStarIcons));
            Safe(harmony, typeof(TreeBase_RPC_Damage_WoodResin));
            Safe(harmony, typeof(TreeLog_Destroy_WoodResin));
            Safe(harmony, typeof(DropOnDestroyed_OnDestroyed_WoodResin));
            Safe(harmony, typeof(DropTable_GetDropList_WoodResin));
            Safe(harmony, typeof(Player_UpdateEnvStatusEffects_SeasonExempt));
            Safe(harmony, typeof(EnvMan_Cold_SeasonExempt));
            Safe(harmony, typeof(Fireplace_UpdateFireplace_Rain));
            Safe(harmony, typeof(EnvMan_IsWet_SnowDry));
            Safe(harmony, typeof(Fireplace_IsBurning_Rain));
            Safe(harmony, typeof(Fireplace_CanBeRemoved_Rain));
            Safe(harmony, typeof(Switch_UseItem_RunicStand));
            Safe(harmony, typeof(ItemStand_UseItem_RunicStand));
            Safe(harmony, typeof(Switch_GetHoverText_RunicStand));
            Safe(harmony, typeof(ItemStand_GetHoverText_RunicStand));
            Safe(harmony, typeof(Player_Update_RunicSwapKey));
            Safe(harmony, typeof(RunicLoadoutSwap_ArmorOnly));
            Safe(harmony, typeof(RunicArmorStandSlots_GetItem_ArmorOnly));
            Safe(harmony, typeof(TextsDialog_UpdateTextsList_Controls));
            Safe(harmony, typeof(AlbeVo.Player_Interact_PadCombos));
            Safe(harmony, typeof(AlbeVo.Player_Update_PadCombos));
            Safe(harmony, typeof(AlbeVo.Minimap_UpdateMap_PadCombos));
            Safe(harmony, typeof(AlbeVo.BalrondHover_PadPrompts));
            Safe(harmony, typeof(AlbeVo.AzuFillAll_IsKeyHeld_Pad));
            Safe(harmony, typeof(AlbeVo.AzuFillAll_Fireplace_Pad));
            Safe(harmony, typeof(MessageHud_QueueUnlockMsg_Quiet));
            Safe(harmony, typeof(ZNetScene_CreateObject_MissingPrefab));
            Safe(harmony, typeof(ZDOMan_Update_WorldCleanup));
            Safe(harmony, typeof(ZDOMan_SendZDOs_NetStats));
            Safe(harmony, typeof(ZNet_Update_ServerFrames));
            Safe(harmony, typeof(WearNTear_GetMaterialProperties_Support));
            Safe(harmony, typeof(Player_Interact_HarvestRadius));
            Safe(harmony, typeof(Pickable_Interact_HarvestRadius));
            Safe(harmony, typeof(ObjectDB_Awake_NoSkillDrain));
            Safe(harmony, typeof(SEMan_AddStatusEffect_SoftDeathLog));
            Safe(harmony, typeof(ZNet_Update_SeasonExempt));
            Safe(harmony, typeof(RunicTransfer_Finish_Rebaseline));
            Safe(harmony, typeof(Player_GetJogSpeedFactor_PathSpeed));
            Safe(harmony, typeof(Player_GetRunSpeedFactor_PathSpeed));
            Safe(harmony, typeof(Player_CheckRun_PathSpeed));
            // These WeaponSets classes are bound after WeaponSetKeys.Bind has run at the top of
            // Awake, even when that bind failed. Its failure only logs, so the patches still apply
            // either way.
            Safe(harmony, typeof(ZInput_GetButtonDown_WeaponSets));
            Safe(harmony, typeof(Player_Update_WeaponSets));
            Safe(harmony, typeof(Humanoid_SetupVisEquipment_WeaponSets));
            Safe(harmony, typeof(Humanoid_EquipItem_WeaponSets));
            Safe(harmony, typeof(Humanoid_UnequipItem_WeaponSets));
            Safe(harmony, typeof(Humanoid_ShowHandItems_WeaponSets));
            Safe(harmony, typeof(Player_Save_WeaponSets));
            Safe(harmony, typeof(Minimap_UpdateExplore_MapReveal));
            Safe(harmony, typeof(Minimap_UpdateMap_ZoomCloser));
            Safe(harmony, typeof(Minimap_UpdatePins_PinSwitches));
            Safe(harmony, typeof(Game_Start_TarMap));
            Safe(harmony, typeof(LiquidVolume_Awake_TarMap));
            Safe(harmony, typeof(LiquidVolume_OnDestroy_TarMap));
            Safe(harmony, typeof(Minimap_Update_TarMap));
            Safe(harmony, typeof(Game_Start_PhotoMap));
            Safe(harmony, typeof(Minimap_Update_PhotoMap));
            Safe(harmony, typeof(ObjectDB_Awake_MapItem338));
            Safe(harmony, typeof(ObjectDB_CopyOtherDB_MapItem338));
            Safe(harmony, typeof(ZNetScene_Awake_MapItem338));
            Safe(harmony, typeof(Player_OnSpawned_MapItem338));
            Safe(harmony, typeof(Minimap_SetMapMode_MapItem338));
            Safe(harmony, typeof(Minimap_Update_MapItem338));
            Safe(harmony, typeof(Minimap_UpdateExplore_MapItem338));
            Safe(harmony, typeof(MapTable_OnRead_MapItem338));
            Safe(harmony, typeof(MapTable_OnWrite_MapItem338));
            Safe(harmony, typeof(MapTable_HoverText_MapItem338));
            Safe(harmony, typeof(Player_CreateTombStone_MapItem338));
            Safe(harmony, typeof(Terminal_InitTerminal_MapItem338));
            Safe(harmony, typeof(Minimap_DiscoverLocation_MapItem338));
            Safe(harmony, typeof(Humanoid_EquipItem_MapItem338));
            Safe(harmony, typeof(ZalneNexPortals.ObjectDB_Awake_PortalBlock));
            Safe(harmony, typeof(ZalneNexPortals.ObjectDB_CopyOtherDB_PortalBlock));
            Safe(harmony, typeof(ZalneNexPortals.Inventory_IsTeleportable_PortalBlock));
            Safe(harmony, typeof(ZalneNexPortals.Inventory_Changed_PortalBlock));
            Safe(harmony, typeof(InventoryGui_RightClick_Split));
            Safe(harmony, typeof(InventoryGui_UpdateItemDrag_KeepRight));
            Safe(harmony, typeof(IxveZo.Slot_ItemFits_XS));
            Safe(harmony, typeof(IxveZo.Slot_IsFreeQuickSlot_XS));
            Safe(harmony, typeof(IxveZo.Inventory_AddItem_XS));
            Safe(harmony, typeof(IxveZo.Inventory_CanAddItem_XS));
            Safe(harmony, typeof(IxveZo.Humanoid_Pickup_XS));
            Safe(harmony, typeof(IxveZo.ExtraSlots_OnDeathPostfix_XS));
            Safe(harmony, typeof(PrileDor.GameCamera_UpdateCamera_ShipZoom340));
            Safe(harmony, typeof(PrileDor.ZNetScene_Awake_ShipZoom340));
            Safe(harmony, typeof(ObriRen.Ship_GetSailForce_Wind));
            Safe(harmony, typeof(ObriRen.Ship_CustomFixedUpdate_WindHeel));
            Safe(harmony, typeof(ObriRen.WearNTear_RPC_Damage_ShipFF));
            Safe(harmony, typeof(ObriRen.GameCamera_LateUpdate_StormCamera));
            Safe(harmony, typeof(IxteVel.TeleportWorld_Teleport_PetPortal));
            Safe(harmony, typeof(IxteVel.Player_Update_PetPortal));
            Safe(harmony, typeof(IxteVel.Game_Start_PetPortal));
            Safe(harmony, typeof(IxteVel.Character_CustomFixedUpdate_PetShip));
            Safe(harmony, typeof(IxteVel.MonsterAI_UpdateAI_PetShip));
            Safe(harmony, typeof(IxteVel.Tameable_RPC_Command_PetShip));
            Safe(harmony, typeof(IxteVel.Pathfinding_SetupAgents_Climb));
            Safe(harmony, typeof(IxteVel.Character_CustomFixedUpdate_Climb));
            // These two share the MapItem338 suffix with the block above but are registered later.
            // For patches on the same method, their registration position, not their naming,
            // decides their relative order.
            Safe(harmony, typeof(GameplaySettings_Initialize_MapItem338));
            Safe(harmony, typeof(GameplaySettings_OnOkAsync_MapItem338));
            // SafeCounted is used only for this run of classes, so each success logs its bound
            // method count. The classes that follow return to plain Safe and log no count.
            SafeCounted(harmony, typeof(PlacementComponent_PlaceBlueprint_PlanBuildGuard));
            SafeCounted(harmony, typeof(EvbeZa.PlacementComponent_PlaceBlueprint_Locked));
            SafeCounted(harmony, typeof(EvbeZa.ObjectDB_Awake_PlanBuildCosts));
            SafeCounted(harmony, typeof(EvbeZa.ObjectDB_CopyOtherDB_PlanBuildCosts));
            SafeCounted(harmony, typeof(EvbeZa.Player_OnSpawned_PlanBuildCosts));
            SafeCounted(harmony, typeof(EvbeZa.PieceTable_UpdateAvailable_PlanBuildMirror));
            SafeCounted(harmony, typeof(EvbeZa.Player_SetPlaceMode_PlanBuildRescan));
            // This GarviFen class is counted and labelled "PlanBuild hook" like the EvbeZa ones
            // before it, while the three GarviFen classes right after it are not.
            SafeCounted(harmony, typeof(GarviFen.PlanDB_ScanPieceTables_HammerMerge));
            Safe(harmony, typeof(GarviFen.DungeonDB_Start_HammerMerge));
            Safe(harmony, typeof(GarviFen.PieceTable_UpdateAvailable_HammerMerge));
            Safe(harmony, typeof(GarviFen.Player_OnSpawned_HammerMerge));
            Safe(harmony, typeof(KeyBindings_Initialize));
            Safe(harmony, typeof(KeyBindings_Ok));
            Safe(harmony, typeof(KeyBindings_Back));
            Safe(harmony, typeof(KeyBindings_Reset));
            Safe(harmony, typeof(KeyBindings_MainMenu));
            Safe(harmony, typeof(ObjectDB_CopyOtherDB_NoSkillDrain));
            Safe(harmony, typeof(Player_Awake_NoSkillDrain));
            Safe(harmony, typeof(DeathSkillLoss));
            Safe(harmony, typeof(TreeBase_Awake_Floating));
            Safe(harmony, typeof(Destructible_Awake_Floating));
            Safe(harmony, typeof(MineRock_Start_Floating));
            Safe(harmony, typeof(Door_GetHoverText_NoWard));
            Safe(harmony, typeof(Door_Interact_NoWard));
            Safe(harmony, typeof(Door_UseItem_NoWard));
            Safe(harmony, typeof(ZNetScene_Awake_DoorWards));
            Safe(harmony, typeof(PrivateArea_CheckAccess_Terrain));
            Safe(harmony, typeof(Attack_SpawnOnHitTerrain_Ward));
            Safe(harmony, typeof(Player_UpdatePlacementGhost_Ward));
            Safe(harmony, typeof(Player_UpdatePlacementGhost_AshlandsCrops));
            // The grid patches apply whether or not NortaNex.GridState.Bind succeeded at the top
            // of Awake. A failed bind only produced a warning.
            Safe(harmony, typeof(NortaNex.Player_UpdatePlacementGhost_Grid));
            Safe(harmony, typeof(NortaNex.Player_PieceRayTest_Grid));
            Safe(harmony, typeof(WardFreeUse_Lift));
            Safe(harmony, typeof(Player_ToggleDebugFly_NoFly));
            Safe(harmony, typeof(Player_Update_NoFly));
            Safe(harmony, typeof(Player_Update_Clock));
            Safe(harmony, typeof(Player_OnSpawned_KnownPieces));
            Safe(harmony, typeof(Player_Update_KnownPieces));
            Safe(harmony, typeof(ZNet_Update_SeasonsLookOnly));
            Safe(harmony, typeof(SeasonState_GameplayFloats_LookOnly));
            Safe(harmony, typeof(SeasonState_GameplayBools_LookOnly));
            Safe(harmony, typeof(Seasons_PlacementSeason_LookOnly));
            Safe(harmony, typeof(Seasons_PerishInWinter_LookOnly));
            Safe(harmony, typeof(Seasons_SwimmingFreeze_LookOnly));
            Safe(harmony, typeof(Plant_TimeSincePlanted_SeasonsLookOnly));
            Safe(harmony, typeof(Seasons_GetSecondsToRespawnPickable_LookOnly));
            Safe(harmony, typeof(Seasons_GetSecondsToGrowPlant_LookOnly));
            Safe(harmony, typeof(GarnoTia.ZNetScene_Awake_VanillaCapture));
            Safe(harmony, typeof(GarnoTia.ObjectDB_Awake_VanillaCapture));
            Safe(harmony, typeof(GarnoTia.ObjectDB_CopyOtherDB_VanillaRecipes));
            Safe(harmony, typeof(GarnoTia.PieceTable_UpdateAvailable_VanillaRecipes));
            Safe(harmony, typeof(GarnoTia.Player_GetAvailableRecipes_VanillaRecipes));
            Safe(harmony, typeof(GarnoTia.Ship_Awake_VanillaShips));
            Safe(harmony, typeof(GarnoTia.Ship_CustomFixedUpdate_VanillaShips));
            Safe(harmony, typeof(GarnoTia.Ship_OnDisable_VanillaShips));
            Safe(harmony, typeof(GarnoTia.Container_Load_VanillaCargo));
            Safe(harmony, typeof(GarnoTia.Shipyard_ManagerStats_VanillaShips));
            Safe(harmony, typeof(GarnoTia.Shipyard_RamDamage_VanillaShips));
            Safe(harmony, typeof(GarnoTia.Shipyard_RuntimeCompatibility_VanillaShips));
            // Several classes from here on share the RandEventSystem_SetRandomEvent leading name
            // but sit at different points in the list. If they patch one method at equal priority,
            // the earlier line's patch runs first.
            Safe(harmony, typeof(GarnoTia.RandEventSystem_Awake_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.RandEventSystem_Start_VanillaRaidsProof));
            Safe(harmony, typeof(GarnoTia.RandEventSystem_GetPossible_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.RandEventSystem_SetRandomEvent_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.RandEventSystem_SetRandomEvent_NoRepeat));
            Safe(harmony, typeof(GarnoTia.CustomRaids_IndividualChecks_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.PersistentRaids_RulesActive_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.PersistentRaids_VoidHooks_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.PersistentRaids_BoolHooks_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.PersistentRaids_Cap_VanillaRaids));
            Safe(harmony, typeof(RandEventSystem_Awake_RaidSpread));
            Safe(harmony, typeof(RandEventSystem_SetRandomEvent_RaidSpread));
            Safe(harmony, typeof(RandEventSystem_FixedUpdate_RaidSpread));
            Safe(harmony, typeof(RandEventSystem_SendCurrent_RaidSpread));
            Safe(harmony, typeof(RandEventSystem_Reset_RaidSpread));
            Safe(harmony, typeof(BaseAI_MoveAwayAndDespawn_RaidPersist));
            Safe(harmony, typeof(MonsterAI_HuntPlayer_RaidPersist));
            Safe(harmony, typeof(BaseAI_SetAlerted_RaidPersist));
            Safe(harmony, typeof(BaseAI_SetHuntPlayer_RaidPersist));
            Safe(harmony, typeof(BaseAI_Flee_RaidPersist));
            Safe(harmony, typeof(MonsterAI_UpdateAI_RaidPersist));
            Safe(harmony, typeof(MonsterAI_Awake_RaidPersist));
            Safe(harmony, typeof(MonsterAI_SetEventCreature_RaidPersist));
            Safe(harmony, typeof(MonsterAI_SetDespawnInDay_RaidPersist));
            Safe(harmony, typeof(RandEventSystem_FixedUpdate_RaidPersist));
            Safe(harmony, typeof(RandEventSystem_Awake_RaidCircle));
            Safe(harmony, typeof(RandEventSystem_Start_RaidCircle));
            Safe(harmony, typeof(RandEventSystem_SetRandomEvent_RaidCircle));
            Safe(harmony, typeof(RandEventSystem_SendCurrent_RaidCircle));
            Safe(harmony, typeof(RandEventSystem_RPCSetEvent_RaidCircle));
            Safe(harmony, typeof(MonsterAI_SetEventCreature_RaidCircle));
            Safe(harmony, typeof(BaseAI_FindRandomStaticTarget_RaidAI));
            Safe(harmony, typeof(BaseAI_FindClosestStaticPriorityTarget_RaidAI));
            Safe(harmony, typeof(MonsterAI_UpdateTarget_RaidAI));
            Safe(harmony, typeof(SpawnSystem_UpdateSpawnList_RaidAI));
            Safe(harmony, typeof(SpawnSystem_FindBaseSpawnPoint_RaidAI));
            Safe(harmony, typeof(Pathfinding_Buildtiles_RaidAI));
            Safe(harmony, typeof(Pathfinding_BuildCost_RaidAI));
            Safe(harmony, typeof(RandEventSystem_ValidPoints_RaidSpread));
            Safe(harmony, typeof(CustomRaids_DontStartWhileActive_RaidSpread));
            Safe(harmony, typeof(PersistentRaids_Stash_RaidSpread));
            Safe(harmony, typeof(RandEventSystem_RPCSetEvent_RaidSpread));
            Safe(harmony, typeof(RandomEvent_OnActivate_RaidSpread));
            Safe(harmony, typeof(TelveTra.ObjectDB_Awake_FunDrinks));
            Safe(harmony, typeof(TelveTra.ObjectDB_CopyOtherDB_FunDrinks));
            Safe(harmony, typeof(TelveTra.ZNetScene_Awake_FunDrinks));
            Safe(harmony, typeof(TelveTra.GameCamera_LateUpdate_Drunk));
            Safe(harmony, typeof(TelveTra.CameraEffects_LateUpdate_Drunk));
            Safe(harmony, typeof(TelveTra.Character_UpdateHeatEffects_Drunk));
            Safe(harmony, typeof(TelveTra.GameCamera_OnDestroy_Drunk));
            Safe(harmony, typeof(TelveTra.Player_OnDestroy_Drunk));
            Safe(harmony, typeof(Plant_HaveRoof_Greenhouse));
            Safe(harmony, typeof(Seasons_PlantPerish_Crops));
            Safe(harmony, typeof(ZNetScene_Awake_WardRadius));
            Safe(harmony, typeof(PrivateArea_Awake_WardRadius));
            Safe(harmony, typeof(PrivateArea_UpdateStatus_WardRadius));
            // Logged only when something failed. The names are joined with ", " in the order the
            // classes were registered; with two failures the warning reads "2 feature patch(es)
            // skipped (their target changed): A, B". The parenthetical is fixed text and is
            // printed whatever the exception was.
            if (s_failed.Count > 0)
                Logger.LogWarning(s_failed.Count + " feature patch(es) skipped (their target changed): " + string.Join(", ", s_failed.ToArray()));
            // Runs after every Patch and Failed call has reached the report, so it covers the
            // whole list. Calling it earlier would leave later entries out of the summary.
            m_hooks.Summary();
            // Logged on every normal startup, even when some patches failed, since failures only
            // add the warning above. By this point Log is the same logger as Logger.
            Log.LogInfo("Quality of Life 1.8.0 loaded (taming, breeding, chest names; auto-repair, piece stats + comfort info and build search by mod are in ZalneNex Client Tweaks).");
        }
    }
}
