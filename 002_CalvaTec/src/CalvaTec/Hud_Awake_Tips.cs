/*
 * Adds this pack's gameplay hints to the loading-screen tip list after the HUD wakes. It fills the
 * current dig depth into any tip that holds the depth token, and it skips tips already in the
 * list, so running again adds no copies.
 */
using HarmonyLib;
using System.Globalization;

namespace CalvaTec;

/// <summary>
/// The loading screen shows a random tip each load. Adds pack-specific ones to the pool. The
/// "{depth}" token is filled from the current dig depth, so the tip can't drift from the setting.
/// </summary>
[HarmonyPatch(typeof(Hud), "Awake")]
internal static class Hud_Awake_Tips
{
	/// <summary>
	/// Replace matches this exact text, with the same case, so a tip must spell the token this way
	/// to get the depth.
	/// </summary>
	private const string DepthToken = "{depth}";

	/// <summary>
	/// Tips are appended in this order after the game's own tips. Only the dig-depth tip uses the
	/// token; the others go in unchanged.
	/// </summary>
	private static readonly string[] Tips = new[]
	{
		"Press J to show the world grid. Build pieces snap to it while it is on. (ZalneNex Extras)",
		"With a hammer out, look at any piece to see its health and support. (ZalneNex Extras)",
		"The build menu shows each piece's comfort. Only your best piece of each comfort type counts. (ZalneNex Extras)",
		"You can dig " + DepthToken + " m down. A deep thud and icy ground mean you've hit bedrock.",
		"Torches, braziers and candles need fuel. Keep them stocked or they go dark.",
		"A lit torch keeps the cold off, but it will never give you Rested.",
		"On a hot summer day, carrying a lit torch in your hand heats you up.",
		"Fires burn fuel twice as fast in winter, and four times slower in summer.",
		"Deep winter is dangerous: long cold, wet clothes and the dead of night make you Freezing.",
		"Sleeping skips at most 8 minutes of night; then you must wait for dawn.",
		"Using a crafting station repairs every item in your bag that it can repair. (ZalneNex Extras)",
		"Holster your hammer with R, then press Shift + E on a chest to name it.",
		"With your inventory open, press P to stack your items into chests within 20 m that already hold them. (ZalneNex Extras)",
		"If Q no longer auto-runs: Settings > Controls > Auto-run > press Q.",
		"A heavy hold slows a ship and makes it lean. The helm shows your load and speed.",
		"Storms push an empty, unanchored boat out to sea and pound it in deep water. Beach it or drop the anchor.",
		"Running a ship into rock, ice or shore hurts it. The faster and heavier, the worse.",
		"Serpents hunt at night and in storms. Nights on deck are wet and cold - bring a frost mead or a roof.",
		"Once the Elder is dead, fire from enemies spreads to your buildings, slowly. A hammer repair swing or rain puts it out.",
		"Chests, crafting stations, smelters, kilns and fermenters never burn.",
		"Starred creatures drop trophies and rare items more often, not more hide or leather.",
		"Bosses are tougher here: more health, harder hits, and more health for every extra player nearby.",
		"Raise ground costs stone, Lower ground flint, paved roads flint, cultivated grass dandelions - more for a bigger brush.",
		"Snow won't put out a torch, but rain will. Falling snow doesn't make you wet either.",
		"With the hoe's Water or Level tool out, scroll sets the height and Shift + scroll the size.",
		"Most keys the pack adds are in the Compendium (inventory screen): ZalneNex: Controls.",
		"With the hammer out, press ` (left of 1) to jump to Repair. Press it again to go back to your piece. (ZalneNex Extras)",
		"Torches and sconces that burn Resin also take Tar, and one Tar lasts as long as two Resin. The Lightkeeper refuels them with Tar too.",
		"Plot fences come in 1, 2 and 3 m and their gates in 2 and 3 m. The Plot Fence 2m and Plot Fence Gate 3m are in the ZalneNex Architecture tab.",
		"The Grand FineWood Gate and Grand Wood Gate are 3 m wide and 6 m tall. Find them in the hammer's ZalneNex Architecture tab.",
		"Every ZalneNex building piece is in one hammer tab, ZalneNex Architecture: arches, longhouse and octagon roofs, gates, fences, the 6 m ladder and sloped beams.",
		"With Gizmo (ZalneNex Extras), Right Alt steps the build rotation: off, turn, tilt forward/back, tilt side to side.",
	};

	/// <summary>
	/// Harmony runs this after Hud.Awake because of the method name. It passes in the HUD that just
	/// woke.
	/// </summary>
	private static void Postfix(Hud __instance)
	{
		// If there is no tip list on this HUD, nothing is added and the game's own tips stay as
		// they are.
		if (__instance == null || __instance.m_loadingTips == null) return;
		// The format keeps at most one decimal place and drops a trailing zero. For example, 12.0
		// gives "12" and 7.5 gives "7.5". The invariant culture makes sure the decimal mark is
		// always a point, never a comma.
		string depth = AlbeVik.DigDepth.Depth().ToString("0.#", CultureInfo.InvariantCulture);
		foreach (string raw in Tips)
		{
			// The depth is put in before the duplicate check. If the depth changes between loads,
			// the list gets a second dig tip beside the old one instead of replacing it.
			string tip = raw.Replace(DepthToken, depth);
			// Contains checks strings by value, so tips that already match exactly are skipped.
			if (!__instance.m_loadingTips.Contains(tip))
				__instance.m_loadingTips.Add(tip);
		}
	}
}
