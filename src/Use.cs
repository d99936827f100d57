/*
 * Replaces item use for every Salvage item; only kinds below 2 held by the local owner forward the
 * button state.
 */
using GameNetcodeStuff;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;

namespace VolatileScrap {
	[HarmonyPatch(typeof(GrabbableObject), nameof(GrabbableObject.UseItemOnClient))]
	internal static class Use {
		private static bool Prefix(GrabbableObject __instance, bool __0) {
			if (!__instance.TryGetComponent<Salvage>(out var item)) return true;

			if (item.Kind < 2 && __instance.IsOwner && __instance.playerHeldBy == Wire.Me)
				item.Button(__0);
			return false;
		}
	}
}
