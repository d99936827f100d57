/*
 * Runs one explosive salvage item on every client. It swaps the stock renderers for its own model,
 * shows the countdown on digit meshes and the scan header, and turns local input (the mouse button
 * through Button, holding R at a floored item) into numbered requests sent through Wire. Wire
 * feeds results back through Apply and SetFlight: arming sets Deadline and builds the indicator
 * light, a throw marks the item Thrown so LateUpdate replays its Flight each frame, and action 3
 * marks it Spent, plays sound and effects and runs Blast. LateUpdate ticks the timer, pulses light
 * and sound, and on the server calls Wire.Explode once Deadline passes, then despawns the object
 * shortly after.
 */
using System;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.InputSystem;

namespace VolatileScrap;

[DefaultExecutionOrder(603)]
public sealed class Salvage : MonoBehaviour
{
    /// <summary>
    /// Indexes Rules arrays and Art.Models. Kind 1 must be lit before it can be aimed, and only
    /// Kinds 2 and 3 get digit displays, a held pose and the floor hold-R interaction.
    /// </summary>
    public int Kind;
    internal GrabbableObject Grab;
    /// <summary>
    /// Spent makes Apply ignore every later action. Thrown moves the item along Path instead of
    /// leaving it where it lies. Inside gates the exit-link search and the muffled audio heard
    /// through exits.
    /// </summary>
    internal bool Spent, Thrown, Inside;
    ExitLink[] links;
    /// <summary>
    /// Wire.Now time after which an empty link search may run again.
    /// </summary>
    double retryLinks;
    AudioSource doorway;
    AudioLowPassFilter muffler;
    /// <summary>
    /// Wire.Now time of the explosion. Zero or less means the item is not armed.
    /// </summary>
    internal double Deadline;
    internal ulong User;
    /// <summary>
    /// Last value drawn by Show. -1 forces the next Show call to redraw.
    /// </summary>
    int shown = -1;
    internal Transform Body;
    MeshFilter[] digits;
    ScanNodeProperties scan;
    AudioSource sound;
    Light signal;
    Transform spark;
    /// <summary>
    /// pulse is the time of the next tick, dim is when the current flash ends, and clear is when
    /// the server despawns a spent item.
    /// </summary>
    double pulse, clear, dim;
    /// <summary>
    /// Seconds R has been held while looking at the item on the floor. One second starts the timer.
    /// </summary>
    float hold;
    bool posed, active, aiming;
    /// <summary>
    /// Wire.Now times before which a repeated light or throw request is suppressed.
    /// </summary>
    double requestedLight, requestedToss;
    ThrowGuide guide;
    internal bool Grounded => !Grab.isHeld && !Grab.isPocketed && !Grab.isHeldByEnemy && (Grab.hasHitGround || Grab.reachedFloorTarget);
    internal Flight Path;
    double nextCorrection;
    bool sentRest;
    internal bool Aiming => aiming;
    internal bool PreviewVisible => guide != null && guide.Visible;
    /// <summary>
    /// Reads the guide that the first aiming frame creates, so it needs PreviewVisible to be true.
    /// </summary>
    internal Vector3 PreviewEnd => guide.End;

    void Awake()
    {
        Grab = GetComponent<GrabbableObject>();
        // Hides every stock mesh renderer except those on layer 14, leaving Body as the visible
        // model.
        foreach (var renderer in GetComponentsInChildren<MeshRenderer>(true))
        {
            if (renderer.gameObject.layer != 14) renderer.forceRenderingOff = true;
        }

        Body = Art.Child(transform, Rules.Labels[Kind], Vector3.zero);
        Body.gameObject.layer = gameObject.layer;
        Art.Visible(Body, Art.Models[Kind], Art.Enamel);
        // Kind 3 gets its own audio source settings, distinct from those of the other kinds.
        sound = Art.Audio(gameObject, Kind == 3 ? 17 : 2, Kind == 3 ? 135 : 24);
        scan = GetComponentInChildren<ScanNodeProperties>(true);
        if (Kind >= 2)
        {
            digits = new MeshFilter[2];
            for (int i = 0; i < 2; i++)
            {
                // Offsets of ±.0375 along x put the tens digit on the left (i = 0) and the ones
                // digit on the right.
                var digit = Art.Child(Body, "Seconds", new Vector3((i - .5f) * .075f, Kind == 2 ? .083f : .282f, Kind == 2 ? -.337f : -.326f));
                Art.Visible(digit, Art.Digit(0), Art.Ember);
                digits[i] = digit.GetComponent<MeshFilter>();
            }
        }
        // Shows the full fuse length before the item is armed, for example Rules.Seconds[Kind] =
        // 12 reads "12".
        Show(Rules.Seconds[Kind]);
    }

    void Start()
    {
        Wire.Connect();
        var level = StartOfRound.Instance;
        // On a client, an item that spawns in the ship phase, under the elevator or inside the
        // ship bounds is flagged as in the ship and persisted across rounds.
        if (level && !Grab.IsServer && !Grab.isHeld &&
            (level.inShipPhase || transform.IsChildOf(level.elevatorTransform) ||
             level.shipBounds && level.shipBounds.bounds.Contains(transform.position)))
        {
            Grab.isInElevator = true;
            Grab.isInShipRoom = level.inShipPhase || level.shipInnerRoomBounds && level.shipInnerRoomBounds.bounds.Contains(transform.position);
            Grab.scrapPersistedThroughRounds = true;
        }
        Grab.SetScrapValue(Rules.Credits[Kind]);
        if (scan) scan.headerText = Rules.Labels[Kind];
        // Only non-server instances send request code 4, once on start.
        if (!Grab.IsServer) Wire.Request(this, 4);
    }
    void Show(int seconds)
    {
        // Clamps to the two digits available, so 47 becomes meshes 4 and 7, and 120 shows 99.
        seconds = Mathf.Clamp(seconds, 0, 99);
        if (seconds == shown) return;
        shown = seconds;
        if (digits != null)
        {
            digits[0].sharedMesh = Art.Digit(seconds / 10);
            digits[1].sharedMesh = Art.Digit(seconds % 10);
        }
        // The seconds are appended to the scan label only once Deadline is set.
        if (scan) scan.headerText = Rules.Labels[Kind] + (Deadline > 0 ? "  " + seconds + "s" : "");
        // Kind 1 has no digits, so while the local player holds it lit and unthrown, the countdown
        // appears in the control tip instead.
        if (Kind == 1 && Deadline > 0 && Grab.playerHeldBy && Grab.playerHeldBy == Wire.Me && !Grab.isPocketed && Grab.isHeld && !Thrown)
            HUDManager.Instance.ChangeControlTipMultiple([
                "Aim : [Hold LMB]   Throw : [Release]   " + seconds + "s"], true, Grab.itemProperties);
    }
    /// <summary>
    /// All of these must hold every frame: the local owner holds this item in hand, is alive and
    /// free of menus, chat and animations, and the fuse has not run out.
    /// </summary>
    bool CanAim(PlayerControllerB player) => !Spent && !Thrown && Grab.IsOwner &&
        Grab.isHeld && !Grab.isPocketed && player && player == Wire.Me &&
        player.isPlayerControlled && !player.isPlayerDead &&
        player.currentlyHeldObjectServer == Grab && !player.inTerminalMenu &&
        !player.isTypingChat && !player.inSpecialInteractAnimation &&
        !player.quickMenuManager.isMenuOpen && !player.isGrabbingObjectAnimation &&
        (Deadline <= 0 || Wire.Now < Deadline);

    void CancelAim()
    {
        aiming = false;
        guide?.Hide();
    }

    void OnDisable() => CancelAim();

    void OnDestroy()
    {
        guide?.Dispose();
        if (doorway && !doorway.transform.parent) Destroy(doorway.gameObject);
    }

    /// <summary>
    /// A press starts aiming, and a release sends throw request 2. Any failed CanAim check drops
    /// the aim at once.
    /// </summary>
    internal void Button(bool down)
    {
        var player = Grab.playerHeldBy;
        if (!CanAim(player)) { CancelAim(); return; }
        if (down)
        {
            // Ignores presses while already aiming or during the .85 s after a throw request.
            if (aiming || requestedToss > Wire.Now) return;
            // An unlit Kind 1 spends its first press on request 1 to light it, rate-limited to
            // once every 1.5 s, instead of aiming.
            if (Kind == 1 && Deadline <= 0 && requestedLight <= Wire.Now)
            {
                requestedLight = Wire.Now + 1.5;
                Wire.Request(this, 1);
                return;
            }
            aiming = true;
        }
        else if (aiming)
        {
            CancelAim();
            requestedToss = Wire.Now + .85;
            Wire.Request(this, 2);
        }
    }

    internal void SetFlight(Flight path)
    {
        Path = path;
        // The first server correction is due .15 s of flight time after the path starts.
        nextCorrection = path.Clock + .15;
    }

    void Travel(double now)
    {
        // Flight never simulates past Deadline, so the explosion happens where the path stands at
        // that moment.
        double target = Math.Min(Deadline, now);
        // Fixed 1/60 s steps keep the simulation the same on every machine whatever the frame
        // rate. Once the deadline is reached, the leftover fraction is stepped so that Clock lands
        // exactly on it.
        while (!Path.Stopped && Path.Clock + Flight.Step <= target)
            Path.Advance(Kind, Flight.Step);
        if (!Path.Stopped && target >= Deadline && Path.Clock < target)
            Path.Advance(Kind, (float)(target - Path.Clock));
        // The server sends a correction every .15 s of flight time, then one last one when the
        // path stops, after which sentRest ends the sending.
        if (Grab.IsServer && !sentRest && (Path.Stopped || Path.Clock >= nextCorrection))
        {
            Wire.Correct(this);
            sentRest = Path.Stopped;
            nextCorrection = Path.Clock + .15;
        }
        var path = Path;
        // Advances by the part of a frame still left before target, so the drawn pose matches the
        // current time.
        if (!path.Stopped && target > path.Clock + .00001)
            path.Advance(Kind, (float)(target - path.Clock));
        // A loose item moves its root and marks its fall as finished at the new spot, with Body
        // reset to the root. While held, only Body follows the path.
        if (!Grab.isHeld && !Grab.isPocketed)
        {
            transform.SetPositionAndRotation(path.Point, path.Rotation);
            Grab.targetFloorPosition = Grab.startFallingPosition = transform.localPosition;
            Grab.fallTime = 1;
            Grab.reachedFloorTarget = Grab.hasHitGround = true;
            Body.localPosition = Vector3.zero;
            Body.localRotation = Quaternion.identity;
        }
        else Body.SetPositionAndRotation(path.Point, path.Rotation);
    }

    internal bool InReach(PlayerControllerB p)
    {
        // Other players' eyes are approximated 1.85 units above their feet. Reach is under 3.65
        // units with no room or default collider in between.
        var eye = p == Wire.Me ? p.gameplayCamera.transform.position : p.transform.position + Vector3.up * 1.85f;
        return Vector3.Distance(eye, transform.position) < 3.65f && !Physics.Linecast(
            eye, transform.position, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore);
    }

    void FloorInteraction()
    {
        var player = Wire.Me;
        if (!player || player.isPlayerDead || !player.isPlayerControlled || player.inTerminalMenu ||
            player.isTypingChat || player.inSpecialInteractAnimation || player.quickMenuManager.isMenuOpen ||
            !Grounded || !InReach(player))
        { hold = 0; return; }
        var eye = player.gameplayCamera.transform;
        // The crosshair ray must hit a collider on this item's own layer, within 3.4 units, that
        // belongs to this Salvage.
        if (!Physics.Raycast(eye.position, eye.forward, out var hit, 3.4f, 1 << gameObject.layer, QueryTriggerInteraction.Collide) ||
            hit.collider.GetComponentInParent<Salvage>() != this)
        { hold = 0; return; }
        // An armed item only reports its remaining time and accepts no new hold.
        if (Deadline > 0) { player.cursorTip.text = "Timer active   " + shown + "s"; return; }
        // Releasing R resets progress. Held for .5 s, the tip shows 50%.
        hold = Keyboard.current?.rKey.isPressed == true ? hold + Time.deltaTime : 0;
        player.cursorTip.text = "Grab [E]   /   Start " + Rules.Seconds[Kind] + "s timer [Hold R]" +
            (hold > 0 ? " " + Mathf.Min(100, (int)(hold * 100)) + "%" : "");
        // After a full second the hold resets and timer request 1 is sent.
        if (hold >= 1) { hold = 0; Wire.Request(this, 1); }
    }

    ExitLink[] Links()
    {
        // An item outside the facility never searches for exits.
        if (!Inside) return Array.Empty<ExitLink>();
        if (links == null || (links.Length == 0 && Wire.Now >= retryLinks))
        {
            links = ExitLink.Find();
            retryLinks = Wire.Now + 2;
        }
        return links;
    }

    void TickSound(float left)
    {
        var listener = BlastSound.Listener();
        var clip = Art.Clips[Kind == 3 ? 4 : 5];
        // Kind 3's pitch rises as time runs out: 1 at 18 s left, 1.14 at 9 s, 1.28 at 0.
        float pitch = Kind == 3 ? 1 + .28f * (1 - left / 18) : 1;
        float volume = Kind == 3 ? 1.1f : .31f;
        // With no listener, or a listener on the same side of the facility wall, the tick plays
        // directly from the item.
        if (!listener || listener.isInsideFactory == Inside)
        {
            sound.pitch = pitch;
            sound.PlayOneShot(clip, volume);
            return;
        }
        // Only an item inside heard by a listener outside is routed through an exit. The opposite
        // case stays silent.
        if (!Inside) return;
        float weight = BlastSound.Best(Links(), Kind, Thrown ? Path.Point : transform.position,
            BlastSound.Ear(listener), true, out var point);
        // A zero weight means no exit carries the sound.
        if (weight <= 0) return;
        if (!doorway)
        {
            // The muffled source is parented to the item unless it was thrown. An unparented one
            // is destroyed in OnDestroy.
            var node = Art.Child(Thrown ? null : transform, "Volatile Scrap | Muffled timer", Vector3.zero).gameObject;
            doorway = Art.Audio(node, 55, 56);
            muffler = node.AddComponent<AudioLowPassFilter>();
            muffler.lowpassResonanceQ = 1;
        }
        doorway.transform.position = point;
        doorway.pitch = pitch;
        // A stronger link opens the low-pass filter, from 740 Hz at weight 0 to 1320 Hz at weight
        // 1, and it also scales the volume.
        muffler.cutoffFrequency = Mathf.Lerp(740, 1320, weight);
        doorway.PlayOneShot(clip, volume * .62f * weight);
    }

    void LateUpdate()
    {
        if (!Grab || !Grab.IsSpawned) return;
        if (Spent)
        {
            // Gives clients .65 s after the explosion to play effects before the server despawns
            // the object.
            if (Grab.IsServer && Wire.Now > clear) Grab.NetworkObject.Despawn();
            return;
        }
        var player = Grab.playerHeldBy;
        if (aiming)
        {
            // An unlit Kind 1 stops aiming once its light-request window lapses without the item
            // being armed.
            if (!CanAim(player) || (Kind == 1 && Deadline <= 0 && Wire.Now >= requestedLight)) CancelAim();
            else
            {
                guide ??= new ThrowGuide(transform);
                // The guide gets the remaining fuse time, or the full fuse when the item is
                // unarmed.
                guide.Draw(Kind, player.gameplayCamera.transform, Deadline > 0 ? Deadline - Wire.Now : Rules.Seconds[Kind]);
            }
        }
        if (Thrown) Travel(Wire.Now);
        else if (Kind >= 2 && player && Grab.isHeld && !Grab.isPocketed && !player.isPlayerDead)
        {
            posed = true;
            if (player == Wire.Me)
            {
                var eye = player.gameplayCamera.transform;
                // Kinds 2 and 3 are posed in front of the local camera at a fixed offset. Other
                // players see Body at the holder's position and facing.
                var pose = Kind == 3 ? new Vector3(.41f, -.47f, 1.14f) : new Vector3(.22f, -.39f, .94f);
                Body.SetPositionAndRotation(eye.TransformPoint(pose), eye.rotation * Quaternion.Euler(-9, -12, 0));
            }
            else Body.SetPositionAndRotation(transform.position, player.transform.rotation);
        }
        else if (posed)
        {
            posed = false;
            Body.localPosition = Vector3.zero;
            Body.localRotation = Quaternion.identity;
        }
        if (Kind >= 2) FloorInteraction();
        if (Deadline <= 0) return;
        double now = Wire.Now;
        // Only the server decides the explosion. Clients keep counting until action 3 arrives.
        if (now >= Deadline && Grab.IsServer) { Wire.Explode(this); return; }
        var left = (float)(Deadline - now);
        Show(Mathf.CeilToInt(left));
        if (Kind == 1)
        {
            // A lit Kind 1 only flickers its spark, scaling by about ±.01 at 54 rad/s, and has no
            // pulses or tick sounds.
            if (spark) spark.localScale = Vector3.one * (.023f + .01f * Mathf.Sin(Time.time * 54));
            return;
        }
        else if (now >= pulse)
        {
            // Kind 3 speeds up from 1.15 s between ticks at 18 s or more left to .185 s at 0, so
            // at 9 s left the gap is about .67 s. Kind 2 ticks every second, then every .42 s in
            // its last 3 s, and other kinds tick every .49 s.
            float cadence = Kind == 3 ? Mathf.Lerp(.185f, 1.15f, Mathf.Clamp01(left / 18)) :
                Kind == 2 ? left > 3 ? 1 : .42f : .49f;
            pulse = now + cadence;
            // A flash lasts .54 of the cadence but no more than .16 s, so a .185 s cadence gives a
            // .1 s flash.
            dim = now + Math.Min(.16, cadence * .54);
            signal.enabled = true;
            spark.gameObject.SetActive(true);
            TickSound(left);
            // Each Kind 3 tick also makes a game noise, whose final argument is set only in the
            // ship room with the hangar doors closed.
            if (Kind == 3 && RoundManager.Instance)
                RoundManager.Instance.PlayAudibleNoise(transform.position, 65, 1.4f, 0,
                    Grab.isInShipRoom && StartOfRound.Instance.hangarDoorsClosed, 0);
        }
        if (signal.enabled && now >= dim)
        {
            signal.enabled = false;
            spark.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// Action 3 explodes the item. Any other action first arms it once with Deadline at and user
    /// who, so a throw of an unarmed item also arms it. Action 2 then throws it.
    /// </summary>
    internal void Apply(byte action, double at, ulong who, Vector3 pos)
    {
        if (Spent) return;
        if (action == 3)
        {
            CancelAim();
            Spent = true;
            clear = Wire.Now + .65;
            Body.gameObject.SetActive(false);
            sound.Stop();
            Grab.grabbable = Grab.grabbableToEnemies = false;
            if (doorway) doorway.Stop();
            // Audio and graphics each sit in their own try block, so a failure in either still
            // lets Blast run.
            try { BlastSound.Play(Kind, pos, Inside, Links()); }
            catch (Exception problem) { Debug.LogWarning("[Volatile Scrap] Blast audio failed. " + problem.Message); }
            try
            {
                Bloom.Create(Kind, pos);
                var listener = BlastSound.Listener();
                if (Inside && listener && !listener.isInsideFactory)
                {
                    Vector3 ear = BlastSound.Ear(listener);
                    foreach (var link in Links())
                    {
                        float reach = link.Reach(Kind, pos);
                        // Exit flashes are shown only for exits within 230 units of an outside
                        // listener, and only when the blast is inside.
                        if (reach > 0 && (link.Mouth - ear).sqrMagnitude < 230 * 230)
                            Bloom.Exit(Kind, link.Mouth, link.Outward, reach);
                    }
                }
            }
            catch (Exception problem) { Debug.LogWarning("[Volatile Scrap] Blast graphics failed. " + problem.Message); }
            Blast(pos);
            return;
        }
        if (!active)
        {
            active = true;
            Deadline = at;
            User = who;
            shown = -1;
            // A lit Kind 1 stays grabbable so it can still be picked up and thrown. Other kinds
            // lock on arming.
            if (Kind != 1) Grab.grabbable = false;
            Grab.grabbableToEnemies = false;
            sound.PlayOneShot(Art.Clips[7], .73f);
            if (Kind == 1) sound.PlayOneShot(Art.Clips[6], .34f);
            Vector3 mark = Kind == 3 ? Vector3.up * .51f : Kind == 2 ? new Vector3(.106f, .083f, -.344f) :
                Kind == 1 ? new Vector3(.15f, .197f, 0) : new Vector3(0, .142f, -.035f);
            spark = Art.Child(Body, "Indicator", mark);
            spark.localScale = Kind == 3 ? new Vector3(.186f, .068f, .186f) : Vector3.one * .024f;
            Art.Visible(spark, Art.Block, Kind == 1 ? Art.Flame : Art.Ember);
            var lamp = Art.Child(Body, "Lamp", mark + Vector3.up * (Kind == 3 ? .13f : .03f));
            signal = lamp.gameObject.AddComponent<Light>();
            signal.type = LightType.Point;
            signal.shadows = LightShadows.None;
            signal.color = Kind == 1 ? new Color(1, .5f, .1f) : new Color(1, .025f, .005f);
            signal.range = Kind == 3 ? 9 : 1.8f;
            signal.intensity = Kind == 3 ? 19 : 2;
        }
        if (action == 2)
        {
            CancelAim();
            Thrown = true;
            User = who;
            Grab.grabbable = false;
            var me = Wire.Me;
            // Only the thrower's client drops the held item, using the flight's current point as
            // the drop spot.
            if (me && me.actualClientId == who && me.currentlyHeldObjectServer == Grab && !Grab.isPocketed)
                me.DiscardHeldObject(true, null, Path.Point, true);
        }
    }

    void Blast(Vector3 at)
    {
        var player = Wire.Me;
        // Kind 3 makes a much larger game noise (115) than the others (38).
        if (RoundManager.Instance)
            RoundManager.Instance.PlayAudibleNoise(at, Kind == 3 ? 115 : 38, 1, 0, false, 0);
        // Enemy damage and door opening run only on the server. Doors open within
        // Rules.Radius[Kind], and only for a blast inside.
        if (Grab.IsServer && RoundManager.Instance)
        {
            EnemyBlast.Apply(Kind, at, User, RoundManager.Instance, Inside);
            if (Inside) FacilityDoors.Open(at, Rules.Radius[Kind]);
        }
        // Each client applies damage to its own local player, and only when that player is on the
        // same side of the facility wall as the blast.
        if (!player || !player.isPlayerControlled || player.isPlayerDead || player.isInsideFactory != Inside) return;
        // Distance is measured to a point one unit above the player's feet.
        var delta = player.transform.position + Vector3.up - at;
        float dist = delta.magnitude;
        bool held = Array.IndexOf(player.ItemSlots, Grab) >= 0 || player.currentlyHeldObjectServer == Grab;
        int damage = Rules.Damage(Kind, dist, false);
        // A Kind 1 still held or carried in an item slot kills its carrier outright, whatever the
        // distance.
        if (Rules.InstantKill(Kind, dist, false) || (held && Kind == 1))
            player.KillPlayer(Vector3.up * 6, true, CauseOfDeath.Blast);
        else if (damage > 0) player.DamagePlayer(damage, true, true, CauseOfDeath.Blast, 0, false, delta.normalized * 7);
    }
}
