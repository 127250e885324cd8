using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace CalvaTec;

// wood_substitutes - extra woods offered to Lightkeeper's required-fuel lookup. A null return leaves vanilla fuel
// rules untouched.
internal static class LightkeeperWood
{
	internal const int Cap = 20;
	internal static bool s_inside;

	// Merged woods for Lightkeeper's plain wood fuel. null for an item that isn't that wood or that Lightkeeper
	// already lists as its own fuel. Validated through ObjectDB.
	internal static List<string> ExtrasFor( string itemName )
	{
		PrireTo.Balance b = PrireTo.Balance.Current;

		// While s_inside is set, or no substitutes are configured, or the item database is not
		// loaded yet, no extras are offered and vanilla rules apply.
		if ( s_inside || b == null || b.LightkeeperWoods.Count == 0 || string.IsNullOrEmpty( itemName )
			|| ObjectDB.instance == null )
			return null;

		string self;
		if ( LightkeeperFuel.FuelsFor( itemName, out self ) != null )
			return null;

		// Compares shared item names, not prefab names, so itemName must be the shared name.
		if ( itemName != SharedName( "Wood" ) )
			return null;

		List<string> extras = new List<string>();
		foreach ( string prefab in b.LightkeeperWoods )
		{
			string name = SharedName( prefab );
			// Skips unknown prefabs, plain wood itself, and prefabs that share an already added
			// name.
			if ( name != null && name != itemName && !extras.Contains( name ) )
				extras.Add( name );
		}

		return extras.Count > 0 ? extras : null;
	}

	// m_itemData.m_shared.m_name of the item prefab.
	// Cached on success only; an unknown prefab warns once and is re-checked on every call.
	internal static string SharedName( string prefab )
	{
		if ( s_names.TryGetValue( prefab, out string name ) )
			return name;

		// Requires ObjectDB.instance to be set; ExtrasFor checks it first.
		GameObject go = ObjectDB.instance.GetItemPrefab( prefab );
		ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
		name = drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null ? drop.m_itemData.m_shared.m_name : null;

		// Failures are not cached, so a prefab registered later still resolves.
		if ( name == null )
		{
			if ( !s_warned.Contains( prefab ) )
			{
				s_warned.Add( prefab );
				Debug.LogWarning( "[ZalneNex] [lightkeeper] wood_substitutes: no item prefab '" + prefab + "' - skipped" );
			}
			return null;
		}

		s_names[ prefab ] = name;
		return name;
	}

	internal static readonly System.Type ServiceType = AccessTools.TypeByName( "LightController.LightControllerFuelService" );

	private static readonly Dictionary<string, string> s_names = new Dictionary<string, string>();
	private static readonly HashSet<string> s_warned = new HashSet<string>();
}
