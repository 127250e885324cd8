/*
 * Spawns a woodwall in front of the player and moves its health and cost away from the prefab's.
 * It then calls PushToStanding twice: with only stone_wall_1x1 listed the wall must keep its
 * changed values, and with woodwall listed it must take the prefab's. The wall is destroyed in a
 * finally block whatever the outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace TalriRo
{
	// The piece push reaches pieces ALREADY STANDING, and leaves pieces
	// whose prefab is not listed alone.
	internal static class PiecePushTest
	{
		internal static IEnumerator Run(
			Action<string>                  log,
			Func<string, bool, string, bool> check,
			Action<string, string>          skip)
		{
			ZNetScene scene = ZNetScene.instance;
			Player    player = Player.m_localPlayer;
			GameObject pf = scene != null ? scene.GetPrefab("woodwall") : null;
			if (pf == null || player == null || ZoneSystem.instance == null) {
				skip.Invoke("piecepush", "needs a world, a player and woodwall");
				yield break;
			}

			Vector3 at = player.transform.position + player.transform.forward * 5f;
			at.y = ZoneSystem.instance.GetGroundHeight(at);
			GameObject wall = UnityEngine.Object.Instantiate(pf, at, Quaternion.identity);
			try {
				// One frame passes before the wall's components are read.
				yield return null;
				WearNTear wnt  = wall.GetComponent<WearNTear>();
				WearNTear base_ = pf.GetComponent<WearNTear>();
				Piece     piece = wall.GetComponent<Piece>();
				Piece     bp    = pf.GetComponent<Piece>();
				if (wnt == null || base_ == null || piece == null || bp == null) {
					check.Invoke("piecepush", false, "woodwall has no WearNTear / Piece");
					yield break;
				}
				// Move the standing wall off the prefab's health and cost,
				// so a push that changed them would show.
				wnt.m_health   = base_.m_health + 123f;
				piece.m_resources = new Piece.Requirement[0];

				// The count returned here covers other stone_wall_1x1 pieces already standing in
				// the world, not this wall.
				int unlisted = ZNetScene_Awake_PieceBalance.PushToStanding(
					scene, new HashSet<string> { "stone_wall_1x1" });
				check.Invoke("piecepush FAIL-FIRST: not listed - the wall keeps its own health / cost",
					wnt.m_health == base_.m_health + 123f
					&& piece.m_resources.Length == 0,
					"changed " + unlisted + " other standing stone_wall_1x1 (the world's own), health "
					+ wnt.m_health + ", cost lines " + piece.m_resources.Length);

				int pushed = ZNetScene_Awake_PieceBalance.PushToStanding(
					scene, new HashSet<string> { "woodwall" });
				// pushed can exceed 1 because other standing woodwalls count too. The cost must be
				// the prefab's own array, compared by reference.
				check.Invoke("piecepush: pushed - the standing wall now has the prefab's health and cost",
					pushed >= 1
					&& wnt.m_health == base_.m_health
					&& piece.m_resources == bp.m_resources,
					"changed " + pushed + ", health " + wnt.m_health
					+ " (prefab " + base_.m_health + "), cost same array "
					+ (piece.m_resources == bp.m_resources));
			} finally {
				if (wall != null) {
					ZNetView nv = wall.GetComponent<ZNetView>();
					if (nv != null && nv.IsValid()) {
						// Ownership is claimed before the networked destroy. A wall without a
						// valid net view is destroyed locally instead.
						nv.ClaimOwnership();
						ZNetScene.instance.Destroy(wall);
					} else {
						UnityEngine.Object.Destroy(wall);
					}
				}
			}
		}
	}
}
