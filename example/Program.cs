// The start: does the host's part. Loads the plug-ins named on the command line (by default FreightB1,
// KillInvincibleMobs and VolatileScrap) through the Chainloader, hosts a landed round, gives the explosives by chat,
// throws the pop grenade and lets it burst.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;

var plugins = args.Length > 0 ? args : new[] { "FreightB1", "KillInvincibleMobs", "VolatileScrap" };
Chainloader.Load(plugins.Select(name => Path.Combine(AppContext.BaseDirectory, name + ".dll")).ToArray());

var session = Session.Host();
Console.WriteLine("Prefabs registered: " + string.Join(", ", session.Net.Prefabs.Select(p => p.name)));
Console.WriteLine("Round items: " + string.Join(", ", session.Round.allItemsList.itemsList.Select(i => i.itemName)));

session.Player.isTypingChat = true;
session.Hud.chatTextField.text = "Give all explosives";
session.Hud.SubmitChat_performed(new InputAction.CallbackContext(true));
Console.WriteLine($"Chat: {session.Hud.tipHeader}: {session.Hud.tipBody}");
Engine.Step();

var grenade = UnityEngine.Object.FindObjectsOfType<GrabbableObject>().FirstOrDefault(g => g.itemProperties.itemName == "Pop grenade");
if (!grenade) return;
session.Player.GrabObject(grenade);
grenade.UseItemOnClient(true);
Engine.Step();
grenade.UseItemOnClient(false);
Engine.Step();
Console.WriteLine("Pop grenade thrown from " + session.Player.gameplayCamera.transform.position);
var at = grenade.transform.position;
for (int frame = 0; frame < 300 && grenade; frame++) { at = grenade.transform.position; Engine.Step(); }
Console.WriteLine($"It burst at {at}; screen shake {session.Hud.shake}; player health {session.Player.health}; removed: {!grenade}");
