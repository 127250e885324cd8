/*
 * Registers the mod with BepInEx, then uses one Harmony instance to apply a long, fixed list of
 * patch classes during Awake. Each class goes through Safe or SafeCounted, so a class whose patch
 * throws is recorded by name and handed to the shared HookReport, and the calls after it still
 * run. Key bindings are read from the config before any patch is applied. When the list is done,
 * one warning names every skipped class and HookReport prints its summary. The two patch classes
 * at the end replace the game's taming time and breeding cap with values from Balance.Current, but
 * only when those values are positive.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using PrireTo;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec
{
    /// <summary>
    /// Soft dependencies set load order only. When one of these plugins is installed, BepInEx loads
    /// it before this one, so it is already in place when the patching in Awake runs. When it is
    /// missing, this plugin still loads. The order of these attributes, including the Jotunn one
    /// after BepInPlugin, does not matter.
    /// </summary>
    [BepInDependency("goldenrevolver.quick_stack_store", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("blacks7ar.FineWoodBuildPieces", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("marcopogo.PlanBuild", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("asharppen.valheim.custom_raids", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("cjayride.persistentraids", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("balrond.astafaraios.BalrondLightkeeper", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("balrond.astafaraios.BalrondShipyard", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("balrond.astafaraios.BalrondHearthMarks", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("shudnal.Seasons", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("chazman.RunicDisplayStands", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("advize.PlantEverything", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInDependency("Azumatt.AzuCraftyBoxes", BepInDependency.DependencyFlags.SoftDependency)]
    [BepInPlugin(GUID, NAME, VERSION)]
    [BepInDependency("com.jotunn.jotunn", BepInDependency.DependencyFlags.SoftDependency)]
    public class QualityOfLifePlugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same string serves three roles: the BepInEx plugin id, the key passed to Kill.Off,
        /// and the id of the Harmony instance that owns every patch applied in Awake.
        /// </summary>
        public const string GUID = "zalnenex.qualityoflife";
        /// <summary>
        /// Passed to HookReport and used at the start of the final "loaded" log line.
        /// </summary>
        public const string NAME = "Quality of Life";
        /// <summary>
        /// Appears both in the BepInPlugin registration and in the final log line, so the two
        /// always show the same version.
        /// </summary>
        public const string VERSION = "1.8.0";

        /// <summary>
        /// Static copy of this plugin's Logger, assigned as the first step of Awake. It stays null
        /// until Awake runs.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Created fresh on each Awake before the first Safe call. Every patch outcome, success or
        /// exception, is reported to it, and Summary is called once after the whole list.
        /// </summary>
        private HookReport m_hooks;

        // patch classes whose target didn't resolve; the summary log line lists them
        private static readonly List<string> s_failed = new List<string>();

        // patch one class; a failure (renamed target) skips just that set, never the rest
        private void Safe(Harmony h, Type patch)
        {
            // The count that Patch returns is discarded here. The catch records the class name for
            // the warning at the end of Awake and passes the exception itself to HookReport.
            // Because the try wraps a single class, the next call in Awake still runs.
            try { m_hooks.Patch(h, patch); }
            catch (Exception e) { s_failed.Add(patch.Name); m_hooks.Failed(patch, e); }
        }

        // like Safe, but logs how many methods each PlanBuild hook patched
        private void SafeCounted(Harmony h, Type patch)
        {
            // Uses the same failure path as Safe. The only difference is the info line written on
            // success.
            try
            {
                // A return of 0 does not throw, so it is logged as "0 method(s) patched" and is
                // not added to s_failed. Only an exception marks a class as skipped. For example,
                // a hook that finds nothing to patch logs "PlanBuild hook X: 0 method(s) patched",
                // and no warning appears.
                int n = m_hooks.Patch(h, patch);
                // One info line per counted class. This lets the log show how many methods each
                // PlanBuild-related hook actually reached, which Safe does not report.
                Logger.LogInfo("PlanBuild hook " + patch.Name + ": " + n + " method(s) patched");
            }
            catch (Exception e) { s_failed.Add(patch.Name); m_hooks.Failed(patch, e); }
        }

        /// <summary>
        /// Runs once when BepInEx creates the plugin component. The order is fixed: logger, kill
        /// check, Harmony instance, reset of failure state, key binding, the patch list, then the
        /// summary lines. Each step depends on the ones before it.
        /// </summary>
        private void Awake()
        {
            // Set before the kill check, so Log is usable even when the plugin turns itself off
            // right after.
            Log = Logger;
            // When Kill.Off returns true, the component is disabled and Awake returns at once. No
            // keys are bound, no patch is applied, and neither the summary nor the "loaded" line
            // is written.
            if (Kill.Off(GUID, Logger)) { enabled = false; return; }

            // One instance, keyed by GUID, is shared by every Safe and SafeCounted call below.
            Harmony harmony = new Harmony(GUID);

            // s_failed is static, so it outlives this instance. Clearing it here keeps names from
            // an earlier Awake out of this run's count and list.
            s_failed.Clear();
            // This must come before the first Safe call. The catch blocks in Safe and SafeCounted
            // call m_hooks.Failed, and with no HookReport that call would throw from inside the
            // catch.
            m_hooks = new HookReport(Logger, NAME);

            // bind the shortcut keys first so the patches below have
            // real config entries to read
            try { PackKeys.Bind(Config); }
            catch (Exception e) { Logger.LogWarning("ZalneNex keys: " + e.Message); }

            // bind the weapon-set keys likewise
            try { WeaponSetKeys.Bind(Config); }
            catch (Exception e) { Logger.LogWarning("ZalneNex weapon set keys: " + e.Message); }

            // From here on, classes are patched one by one, in exactly this order. A class that
            // throws is added to s_failed and the loop of calls simply continues. Several features
            // are split across many small classes, such as the separate ZNetScene, ObjectDB and
            // Player hooks under one suffix. If one of those classes fails, the others with the
            // same suffix are still applied.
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
            // These three Lightkeeper coverage classes are separate Safe calls. A failure in one
            // leaves the other two applied.
            Safe(harmony, typeof(ZNetScene_Awake_LightkeeperCoverage));
            Safe(harmony, typeof(Game_Start_LightkeeperCoverage));
            Safe(harmony, typeof(Player_OnSpawned_LightkeeperCoverage));
            Safe(harmony, typeof(CraftyBoxes_ItemCount_Exclude));
            Safe(harmony, typeof(CraftyBoxes_Take_Exclude));
            Safe(harmony, typeof(QuickStack_AreaGate_Lightkeeper));
            Safe(harmony, typeof(Lightkeeper_KeepOwnership));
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
            Safe(harmony, typeof(PieceBalance_ApplyTo_GrandGates));
            Safe(harmony, typeof(Pickable_Awake_SmallPickables));
            Safe(harmony, typeof(Destructible_Damage_SmallPickables));
            Safe(harmony, typeof(TerrainComp_DoOperation_SmallPickables));
            Safe(harmony, typeof(Heightmap_Regenerate_SmallPickables));
            Safe(harmony, typeof(Player_OnSpawned_FloatingPickables));
            // This class is named with its PrireTo namespace. Most classes in this list are used
            // without a prefix or through other namespaces such as ObdeNix or AlroVel.
            Safe(harmony, typeof(PrireTo.PieceTable_UpdateAvailable_ArchTab));
            Safe(harmony, typeof(ZNetScene_Awake_Beam67));
            Safe(harmony, typeof(ObjectDB_Awake_Beam67));
            Safe(harmony, typeof(ObjectDB_CopyOtherDB_Beam67));
            Safe(harmony, typeof(Player_OnSpawned_Beam67));
            Safe(harmony, typeof(Pickable_Awake_NoRespawn));
            Safe(harmony, typeof(Pickable_ShouldRespawn_NoRespawn));
            Safe(harmony, typeof(MonsterAI_SetEventCreature_RaidMark));
            Safe(harmony, typeof(Plant_TimeSincePlanted_Rain));
            Safe(harmony, typeof(Plant_TimeSincePlanted_Guard));
            Safe(harmony, typeof(ZNetView_OnDestroy_RainBank));
            Safe(harmony, typeof(ZNetScene_Destroy_RainBank));
            Safe(harmony, typeof(ZDOMan_PrepareSave_RainBank));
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
            // The FentaRix ship-load classes are applied independently. Losing one, for example
            // the HUD hook, does not remove the physics or damage hooks.
            Safe(harmony, typeof(FentaRix.ShipLoad_Physics));
            Safe(harmony, typeof(FentaRix.ShipLoad_Damage));
            Safe(harmony, typeof(FentaRix.ShipLoad_Hover));
            Safe(harmony, typeof(FentaRix.ShipLoad_OverloadNotice));
            Safe(harmony, typeof(FentaRix.ShipLoad_HelmHud));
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
            // The WeaponSets classes read keys from WeaponSetKeys. If binding those keys failed
            // earlier, only a warning was logged and these patches are still applied.
            Safe(harmony, typeof(ZInput_GetButtonDown_WeaponSets));
            Safe(harmony, typeof(Player_Update_WeaponSets));
            Safe(harmony, typeof(Humanoid_SetupVisEquipment_WeaponSets));
            Safe(harmony, typeof(Humanoid_EquipItem_WeaponSets));
            Safe(harmony, typeof(Humanoid_UnequipItem_WeaponSets));
            Safe(harmony, typeof(Humanoid_ShowHandItems_WeaponSets));
            Safe(harmony, typeof(Player_Save_WeaponSets));
            Safe(harmony, typeof(Minimap_UpdateExplore_MapReveal));
            Safe(harmony, typeof(Minimap_UpdatePins_PinSwitches));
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
            // The portal-block classes are reached through the ZalneNexPortals name, as written.
            Safe(harmony, typeof(ZalneNexPortals.ObjectDB_Awake_PortalBlock));
            Safe(harmony, typeof(ZalneNexPortals.ObjectDB_CopyOtherDB_PortalBlock));
            Safe(harmony, typeof(ZalneNexPortals.Inventory_IsTeleportable_PortalBlock));
            Safe(harmony, typeof(ZalneNexPortals.Inventory_Changed_PortalBlock));
            Safe(harmony, typeof(PrileDor.GameCamera_UpdateCamera_ShipZoom340));
            Safe(harmony, typeof(PrileDor.ZNetScene_Awake_ShipZoom340));
            Safe(harmony, typeof(GameplaySettings_Initialize_MapItem338));
            Safe(harmony, typeof(GameplaySettings_OnOkAsync_MapItem338));
            // This block of eight classes uses SafeCounted, so each one writes its patched-method
            // count to the log as well as taking part in failure tracking.
            SafeCounted(harmony, typeof(PlacementComponent_PlaceBlueprint_PlanBuildGuard));
            SafeCounted(harmony, typeof(EvbeZa.PlacementComponent_PlaceBlueprint_Locked));
            SafeCounted(harmony, typeof(EvbeZa.ObjectDB_Awake_PlanBuildCosts));
            SafeCounted(harmony, typeof(EvbeZa.ObjectDB_CopyOtherDB_PlanBuildCosts));
            SafeCounted(harmony, typeof(EvbeZa.Player_OnSpawned_PlanBuildCosts));
            SafeCounted(harmony, typeof(EvbeZa.PieceTable_UpdateAvailable_PlanBuildMirror));
            SafeCounted(harmony, typeof(EvbeZa.Player_SetPlaceMode_PlanBuildRescan));
            SafeCounted(harmony, typeof(GarviFen.PlanDB_ScanPieceTables_HammerMerge));
            // The list switches back to Safe here. Of the GarviFen hooks, only
            // PlanDB_ScanPieceTables_HammerMerge above gets a logged count.
            Safe(harmony, typeof(GarviFen.DungeonDB_Start_HammerMerge));
            Safe(harmony, typeof(GarviFen.PieceTable_UpdateAvailable_HammerMerge));
            Safe(harmony, typeof(GarviFen.Player_OnSpawned_HammerMerge));
            // The KeyBindings classes are applied after the keys were bound at the start of Awake,
            // so the config entries already exist when these patches are installed.
            Safe(harmony, typeof(KeyBindings_Initialize));
            Safe(harmony, typeof(KeyBindings_Ok));
            Safe(harmony, typeof(KeyBindings_Back));
            Safe(harmony, typeof(KeyBindings_Reset));
            Safe(harmony, typeof(KeyBindings_MainMenu));
            Safe(harmony, typeof(ObjectDB_CopyOtherDB_NoSkillDrain));
            Safe(harmony, typeof(Player_Awake_NoSkillDrain));
            Safe(harmony, typeof(Door_GetHoverText_NoWard));
            Safe(harmony, typeof(Door_Interact_NoWard));
            Safe(harmony, typeof(Door_UseItem_NoWard));
            Safe(harmony, typeof(ZNetScene_Awake_DoorWards));
            Safe(harmony, typeof(PrivateArea_CheckAccess_Terrain));
            Safe(harmony, typeof(Attack_SpawnOnHitTerrain_Ward));
            Safe(harmony, typeof(Player_UpdatePlacementGhost_Ward));
            Safe(harmony, typeof(Player_UpdatePlacementGhost_AshlandsCrops));
            Safe(harmony, typeof(WardFreeUse_Lift));
            Safe(harmony, typeof(Player_ToggleDebugFly_NoFly));
            Safe(harmony, typeof(Player_Update_NoFly));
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
            // The GarnoTia vanilla-capture, recipe, ship and raid classes are all separate
            // entries. A failure in any of them is listed by its own class name in the final
            // warning.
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
            Safe(harmony, typeof(GarnoTia.RandEventSystem_Awake_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.RandEventSystem_Start_VanillaRaidsProof));
            Safe(harmony, typeof(GarnoTia.RandEventSystem_GetPossible_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.RandEventSystem_SetRandomEvent_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.CustomRaids_IndividualChecks_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.PersistentRaids_RulesActive_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.PersistentRaids_VoidHooks_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.PersistentRaids_BoolHooks_VanillaRaids));
            Safe(harmony, typeof(GarnoTia.PersistentRaids_Cap_VanillaRaids));
            // The RaidSpread, RaidPersist, RaidCircle and RaidAI classes are spread across this
            // range and interleaved with one another. Each is still isolated by its own Safe call.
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
            // This is the last patch call. Everything that failed before this point is already in
            // s_failed when the warning below is built.
            Safe(harmony, typeof(PrivateArea_UpdateStatus_WardRadius));

            // The warning is written only when at least one class threw. The ToArray call hands
            // string.Join a string array. For example, two failures named A and B produce "2
            // feature patch(es) skipped (their target changed): A, B".
            if (s_failed.Count > 0)
                Logger.LogWarning(s_failed.Count + " feature patch(es) skipped (their target changed): " + string.Join(", ", s_failed.ToArray()));
            // Called once, after every Patch and Failed report for this run has reached m_hooks.
            m_hooks.Summary();

            // This line is reached whenever Kill.Off returned false, even if some patches were
            // skipped. It goes through the static Log, which here is the same source as Logger.
            Log.LogInfo(NAME + " " + VERSION + " loaded (taming, breeding, chest names; auto-repair, piece stats + comfort info and build search by mod are in ZalneNex Client Tweaks).");
        }
    }

    // ---------------------------------------------------------------
    // Taming / Breeding numbers
    // ---------------------------------------------------------------

    [HarmonyPatch(typeof(Tameable), "Awake")]
    internal static class Tameable_Awake
    {
        /// <summary>
        /// Harmony runs this after Tameable.Awake on each tameable instance. The triple-underscore
        /// parameter gives by-ref access to that instance's private m_tamingTime field, so the
        /// assignment changes the live object. Balance.Current is read on every call, so a changed
        /// value applies to instances that awaken after the change.
        /// </summary>
        private static void Postfix(ref float ___m_tamingTime)
        {
            // Read as a float, in the same units the game stores in m_tamingTime.
            float t = Balance.Current.TamingTime;
            // Only a value above zero replaces the field. A value of 0 or less keeps the game's
            // own time. For example, TamingTime 600 sets the field to 600, while TamingTime 0
            // leaves it untouched.
            if (t > 0f) ___m_tamingTime = t;
        }
    }

    /// <summary>
    /// Harmony runs this after Procreation.Awake on each instance. It uses the same positive-only
    /// rule as the taming patch, applied here to the private m_maxCreatures field.
    /// </summary>
    [HarmonyPatch(typeof(Procreation), "Awake")]
    internal static class Procreation_Awake
    {
        /// <summary>
        /// The field is injected by reference, so the write below changes the cap stored on this
        /// Procreation component.
        /// </summary>
        private static void Postfix(ref int ___m_maxCreatures)
        {
            // Balance.Current is read each time a Procreation component awakens. Instances that
            // awoke before a change keep the cap they already received.
            int n = Balance.Current.BreedingLimit;
            // A limit of 0 or less leaves the game's cap as it was. A positive value replaces it,
            // so BreedingLimit 10 sets m_maxCreatures to 10 for this instance.
            if (n > 0) ___m_maxCreatures = n;
        }
    }
}
