/*
 * Checks plugin startup through a hosted session. The plugin must be loaded, with its Harmony
 * patches covering the listed game and FreightB1 methods. The catalog must build four inactive
 * item prefabs and register them once with the network manager and once in the round's item list.
 * The host-only chat command that places one of each item is checked, along with its refusals for
 * non-hosts and dead players.
 */
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace VolatileScrap.Tests;

public class StartTests
{
    [Fact]
    public void LoadingPatchesTheGameAndFreightLoot()
    {
        Play.Host();
        Assert.True(Chainloader.PluginInfos.ContainsKey("fennotec.volatilescrap"));
        // Gathers Type.Method names of every patched method whose owners include the plugin's
        // Harmony id.
        var patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("fennotec.volatilescrap"))
            .Select(m => m.DeclaringType.Name + "." + m.Name).ToList();
        foreach (var name in new[] { "GameNetworkManager.Start", "StartOfRound.Awake", "RoundManager.SpawnScrapInLevel",
                     "RoundManager.SyncScrapValuesClientRpc", "HUDManager.SubmitChat_performed", "GrabbableObject.UseItemOnClient", "Plugin.SeedLoot" })
            Assert.Contains(name, patched);
    }

    [Fact]
    public void CatalogBuildsFourItemsFromTheEngineTemplateAndRegistersThemOncePerManager()
    {
        var s = Play.Host();
        for (int k = 0; k < 4; k++)
        {
            // For each kind k, label and credits come from Rules. Kinds 2 and 3 are two-handed,
            // and weight is 1 plus Pounds[k]/105.
            var item = Catalog.Items[k];
            Assert.Equal(Rules.Labels[k], item.itemName);
            Assert.Equal(Rules.Credits[k], item.minValue);
            Assert.Equal(k >= 2, item.twoHanded);
            Assert.Equal(1 + Rules.Pounds[k] / 105f, item.weight, 4);
            Assert.Same(Art.Icons[k], item.itemIcon);
            var prefab = item.spawnPrefab;
            // Templates are kept inactive under one shared parent, so they are not live objects in
            // the scene.
            Assert.Equal("Volatile Scrap templates", prefab.transform.parent.name);
            Assert.False(prefab.activeInHierarchy);
            Assert.IsType<PhysicsProp>(prefab.GetComponent<GrabbableObject>());
            Assert.Equal(k, prefab.GetComponent<Salvage>().Kind);
            // Each prefab's network hash is a fixed base plus its kind, giving the four kinds
            // distinct, stable hashes.
            Assert.Equal(0xB327EA80u + (uint)k, AccessTools.Field(typeof(NetworkObject), "GlobalObjectIdHash").GetValue(prefab.GetComponent<NetworkObject>()));
            Assert.Equal(Rules.Size[k], prefab.GetComponent<BoxCollider>().size);
        }
        // The manager's prefab list must be exactly the four templates, in kind order.
        Assert.Equal(Catalog.Items.Select(i => i.spawnPrefab), s.Net.Prefabs);
        // A repeated Start on the same manager registers nothing again (a second registration would throw).
        AccessTools.Method(typeof(GameNetworkManager), "Start").Invoke(GameNetworkManager.Instance, null);
        var prefabs = Catalog.Items.Select(i => i.spawnPrefab).ToList();
        // A new hosted session must hold the very same template objects, so the catalog reuses its
        // prefabs rather than rebuilding them.
        Assert.Equal(prefabs, Play.Host().Net.Prefabs);
    }

    [Fact]
    public void RoundItemListGetsTheFourItemsOnce()
    {
        var s = Play.Host();
        // Running Awake a second time must not add a second copy of any item.
        AccessTools.Method(typeof(StartOfRound), "Awake").Invoke(s.Round, null);
        var list = s.Round.allItemsList.itemsList;
        foreach (var item in Catalog.Items) Assert.Single(list, item);
    }

    static void Say(Session s, string text)
    {
        // Marks the player as typing, as a real chat submission would, before filling the field
        // and submitting.
        s.Player.isTypingChat = true;
        s.Hud.chatTextField.text = text;
        s.Hud.SubmitChat_performed(new InputAction.CallbackContext(true));
    }

    [Fact]
    public void ChatCommandGivesTheHostOneOfEach()
    {
        var s = Play.Host();
        // Surrounding spaces and letter case are ignored. The command is consumed: the field is
        // cleared, nothing reaches chat, and a tip is shown instead.
        Say(s, "  give ALL explosives ");
        Assert.Equal("", s.Hud.chatTextField.text);
        Assert.Empty(s.Hud.chat);
        Assert.Equal("One of each placed at your feet.", s.Hud.tipBody);
        var given = Object.FindObjectsOfType<Salvage>().OrderBy(x => x.Kind).ToList();
        Assert.Equal(new[] { 0, 1, 2, 3 }, given.Select(x => x.Kind));
        // Each item is network-spawned and lies within 3 units of the host.
        Assert.All(given, x => Assert.True(x.Grab.IsSpawned && Vector3.Distance(x.transform.position, s.Player.transform.position) < 3));
        Assert.Equal(Rules.Credits.Sum(), s.Map.totalScrapValueInLevel);
        // Ordinary text still passes through to chat.
        Say(s, "hello");
        Assert.Equal(new[] { "hello" }, s.Hud.chat);
    }

    [Fact]
    public void ChatCommandRefusesNonHostsAndTheDead()
    {
        var s = Play.Host();
        // A nonzero local client id makes this instance a non-host.
        s.Net.LocalClientId = 5;
        Say(s, "Give all explosives");
        Assert.Equal("Only the host can give explosives.", s.Hud.tipBody);
        s.Net.LocalClientId = 0;
        // A dead host gets the alive tip. Neither refusal spawns anything, and both still clear
        // the field.
        s.Player.isPlayerDead = true;
        Say(s, "Give all explosives");
        Assert.Equal("Use this while alive in orbit or after landing.", s.Hud.tipBody);
        Assert.Empty(Object.FindObjectsOfType<Salvage>());
        Assert.Equal("", s.Hud.chatTextField.text);
    }
}
