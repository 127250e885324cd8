// Stand-in for the game's types that the mods name: declared here once; members are added where the parts need them.
using System;
using UnityEngine;

public partial class ItemDrop : MonoBehaviour { }
public partial class Ship : MonoBehaviour { }
public partial class Pickable : MonoBehaviour { }
public partial class Minimap : MonoBehaviour { }
public partial class TerrainComp : MonoBehaviour { }
public partial class Plant : MonoBehaviour { }
public partial class Container : MonoBehaviour { }
public partial class PieceTable : MonoBehaviour { }
public partial class SpawnSystem : MonoBehaviour { }
public partial class Fireplace : MonoBehaviour { }
public partial class TerrainOp : MonoBehaviour { }
public partial class MineRock5 : MonoBehaviour { }
public partial class MineRock : MonoBehaviour { }
public partial class GameCamera : MonoBehaviour { }
public partial class Heightmap : MonoBehaviour { }
public partial class Hud : MonoBehaviour { }
public partial class Projectile : MonoBehaviour { }
public partial class Door : MonoBehaviour { }
public partial class Aoe : MonoBehaviour { }
public partial class PrivateArea : MonoBehaviour { }
public partial class RandEventSystem : MonoBehaviour { }
public partial class CharacterDrop : MonoBehaviour { }
public partial class TreeBase : MonoBehaviour { }
public partial class SpawnArea : MonoBehaviour { }
public partial class Ladder : MonoBehaviour { }
public partial class CraftingStation : MonoBehaviour { }
public partial class Cinder : MonoBehaviour { }
public partial class SmokeSpawner : MonoBehaviour { }
public partial class Skills : MonoBehaviour { }
public partial class CinderSpawner : MonoBehaviour { }
public partial class ArmorStand : MonoBehaviour { }
public partial class Tameable : MonoBehaviour { }
public partial class InventoryGui : MonoBehaviour { }
public partial class Destructible : MonoBehaviour { }

public partial class TeleportWorld : MonoBehaviour { }
public partial class Switch : MonoBehaviour { }
public partial class Pathfinding : MonoBehaviour { }
public partial class LiquidVolume : MonoBehaviour { }
public partial class Fire : MonoBehaviour { }
public partial class MapTable : MonoBehaviour { }
public partial class ItemStand : MonoBehaviour { }
public partial class InventoryGrid : MonoBehaviour { }
public partial class Fermenter : MonoBehaviour { }
public partial class CameraEffects : MonoBehaviour { }
public partial class ZSFX : MonoBehaviour { }
public partial class TriggerSpawner : MonoBehaviour { }
public partial class TextsDialog : MonoBehaviour { }
public partial class StaticTarget : MonoBehaviour { }
public partial class ShipControlls : MonoBehaviour { }
public partial class OfferingBowl : MonoBehaviour { }
public partial class EffectArea : MonoBehaviour { }
public partial class DropOnDestroyed : MonoBehaviour { }
public partial class CreatureSpawner : MonoBehaviour { }
public partial class VisEquipment : MonoBehaviour { }
public partial class TreeLog : MonoBehaviour { }
public partial class TerrainModifier : MonoBehaviour { }
public partial class Procreation : MonoBehaviour { }
public partial class CharacterAnimEvent : MonoBehaviour { }
public partial class Bed : MonoBehaviour { }
public partial class BaseAI : MonoBehaviour { }
public partial class MonsterAI : BaseAI { }
public partial class SEMan { }
public partial class HitData { }
public partial class Attack { }
public partial class RandomEvent { }
public partial class DropTable { }
public partial class ZDOMan { }
public partial class EnvSetup { }
public partial class EffectList { }
public partial class BuildUiPieceButton { }
public partial class ZNetPeer { }
public partial class ZInput { }
public partial class ByUsagePieceList { }
public partial class ZPackage { }
public partial class ZRpc { }
public static partial class ZLog { }
public partial class Inventory { }
public partial class StatusEffect : ScriptableObject { }
public partial struct ZDOID { }
public partial struct Vector2i { }
public partial interface TextReceiver { }
public partial interface ISocket { }
public partial interface IDestructible { }

public partial class Character
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger }
}

public partial class Piece
{
    public enum PieceCategory { Misc = 0, Crafting = 1, BuildingWorkbench = 2, BuildingStonecutter = 3, Furniture = 4, Feasts = 5, Food = 6, Meads = 7, Max = 8, All = 100, Building = 2 }
    // Doors and Windows is one flag, which the code names Door, GateDoor and 262144.
    [Flags] public enum UsageTagFlags { None = 0, Wall = 1, Hinge = 8, LeftHanded = 16, LongPickup = 32, CannotUse = 64, SconceLowEnemyDamage = 128, SconceLowPlayerDamage = 256, Door = 262144, GateDoor = Door }
    public partial class Requirement { }
}

public partial class ItemDrop
{
    public partial class ItemData
    {
        public enum ItemType { None = 0, Material = 1, Consumable = 2, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Ammo = 9, Customization = 10, Legs = 11, Hands = 12, Trophy = 13, TwoHandedWeapon = 14, Torch = 15, Misc = 16, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20, Fish = 21, TwoHandedWeaponLeft = 22, AmmoNonEquipable = 23 }
        public partial class SharedData { }
    }
}

public partial class Heightmap
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    [Flags] public enum BiomeArea { Edge = 1, Median = 2, Everything = 3 }
}

public partial class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, ElementalMagic, BloodMagic, Unarmed, Pickaxes, WoodCutting, Crossbows, Jump = 100, Sneak, Run, Swim, Fishing, Cooking, Farming, Crafting, Ride = 110, All = 999 }
}

public partial class HitData
{
    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak }
    public partial struct DamageTypes { }
    public partial struct DamageModifiers { }
    [Flags] public enum DamageType { Blunt = 1, Slash = 2, Pierce = 4, Chop = 8, Pickaxe = 16, Fire = 32, Frost = 64, Lightning = 128, Poison = 256, Spirit = 512 }
}

public partial class EffectArea
{
    [Flags] public enum Type { None = 0, Heat = 1, Fire = 2, PlayerBase = 4, Burning = 8, Teleport = 16, NoMonsters = 32, WarmCozyArea = 64, PrivateProperty = 128 }
}

public partial class Minimap
{
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
}

public partial class StatusEffect
{
    [Flags] public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, SailingPower = 4 }
}

public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public partial class SpawnSystem { public partial class SpawnData { } }
public partial class SpawnArea { public partial class SpawnData { } }
public partial class TerrainOp { public partial class Settings { } }
public partial class CharacterDrop { public partial class Drop { } }
public partial class Ship { public enum Speed { Stop, Back, Slow, Half, Full } }
public partial class TerrainModifier { public enum PaintType { Dirt, Cultivate, Paved, Reset, ClearVegetation } }
public partial class Minimap
{
    public enum MapMode { None, Small, Large }
    public partial class PinData { }
}
public partial class Plant { public enum Status { Healthy, NoSun, NotEnoughSpace, WrongBiome, NoAttachPiece, TooHot, TooCold } }
