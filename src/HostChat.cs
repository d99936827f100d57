/*
 * Turns a chat submission matching the command phrase into a host-only grant: the field is
 * cleared, the sender must be the host's own living player in orbit or on a landed ship that is
 * not leaving, then Spawn places each catalog entry beside them, a failing entry only being
 * logged.
 */
using System;
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VolatileScrap {
	[HarmonyPatch(typeof(HUDManager), "SubmitChat_performed")]
	internal static class HostChat {
		internal static bool Matches(string? text) => string.Equals(text?.Trim(), "Give all explosives", StringComparison.OrdinalIgnoreCase);
		// Intercepted before the standard command so this never becomes public chat.

		[HarmonyPrefix, HarmonyPriority(Priority.First)]
		private static void Submit(HUDManager __instance, InputAction.CallbackContext __0) {
			if (!__0.performed) return;
			var p = Wire.Me;
			var f = __instance.chatTextField;
			if (!p || !p.isTypingChat || !f || !Matches(f.text)) return;
			// Cleared before the permission checks, so rejected attempts leave an empty field too.
			f.SetTextWithoutNotify("");

			var n = NetworkManager.Singleton;
			if (!n || !n.IsHost || !p.IsOwner || p.actualClientId != n.LocalClientId) {
				__instance.DisplayTip("Volatile Scrap", "Only the host can give explosives.");
				return;
			}

			var round = StartOfRound.Instance;
			var map = RoundManager.Instance;
			bool allowed = round && map && !p.isPlayerDead && p.isPlayerControlled &&
				(round.inShipPhase || round.shipHasLanded && !round.shipIsLeaving);
			if (!allowed) {
				__instance.DisplayTip("Volatile Scrap", "Use this while alive in orbit or after landing.");
				return;
			}

			int placed = 0;
			for (int i = 0; i < Catalog.Items.Length; i++) {
				try { if (Spawn(p, round, map, i)) placed++; }
				catch (Exception e) { Debug.LogError("[Volatile Scrap] Could not give item " + i + " " + e); }
			}
			__instance.DisplayTip("Volatile Scrap", placed == 4 ? "One of each placed at your feet." : placed + " of 4 items placed nearby.");
		}

		private static bool Spawn(PlayerControllerB p, StartOfRound round, RoundManager map, int kind) {
			var entry = Catalog.Items[kind];
			if (!entry || !entry.spawnPrefab) return false;
			// On the ship the item is parented to the elevator and persisted; elsewhere it joins
			// level scrap and its value is counted below.
			bool ship = round.inShipPhase || p.isInElevator || p.isInHangarShipRoom;
			var container = ship ? round.elevatorTransform : map.spawnedScrapContainer;

			var feet = p.transform.position + Vector3.up * 0.72F;
			var flat = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
			var side = Vector3.Cross(Vector3.up, flat);
			// Kinds 0 and 1 sit 0.65 ahead and 0.32 to the side; kinds 2 and 3 sit 1.55 ahead and
			// 0.55 to the side, even kinds to the left.
			var position = feet + flat * (kind < 2 ? 0.65F : 1.55F) + side * ((kind % 2 == 0 ? -1 : 1) * (kind < 2 ? 0.32F : 0.55F));
			// Falls back to the feet point when the path there is blocked or no ground lies within
			// 1.65 below.
			if (Physics.Linecast(feet, position, 385878273, QueryTriggerInteraction.Ignore) ||
			    !Physics.Raycast(position, Vector3.down, 1.65F, 385878273, QueryTriggerInteraction.Ignore))
				position = feet;

			var clone = UnityEngine.Object.Instantiate(entry.spawnPrefab, position, Quaternion.identity, container);
			var grab = clone.GetComponent<GrabbableObject>();
			grab.fallTime = 0;
			grab.isInFactory = p.isInsideFactory;
			grab.isInElevator = ship;
			grab.isInShipRoom = round.inShipPhase || p.isInHangarShipRoom;
			grab.scrapPersistedThroughRounds = ship;
			// If the network spawn throws, the local clone is removed and the error goes on to the
			// caller's log.
			try { grab.NetworkObject.Spawn(destroyWithScene: false); }
			catch { UnityEngine.Object.Destroy(clone); throw; }
			grab.SetScrapValue(Rules.Credits[kind]);
			if (!ship) map.totalScrapValueInLevel += grab.scrapValue;
			return true;
		}
	}
}
