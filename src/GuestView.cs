using System;
using System.Collections.Generic;
using System.Linq;
using BelneTro.SotfCommon;
using BepInEx.Logging;
using KelvinFights.Logic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Sons.Ai.Vail;
using Sons.Multiplayer;
using Steamworks;
using UnityEngine;

namespace KelvinFights;

/// <summary>
/// The host says what Kelvin does. The message travels over Steam P2P, on the mod's own channel,
/// to the guests that run the mod, and they show it on their Kelvins. Messages are read and applied
/// on the main thread, from this MonoBehaviour's Update.
/// </summary>
public class GuestView : MonoBehaviour
{
    // The mod's own P2P channel.
    private const int Channel = 19270;
    private const int MaxMessageBytes = 1024;
    // Bounds the work of a burst: whatever was not read waits for the next frame, Steam keeps it.
    private const int MaxPerFrame = 32;

    private static Il2CppStructArray<byte> _buffer;
    private static float _nextCheck;
    private static ulong _helloLobby;
    private static bool _hostRunsMod;
    private static bool _sendErrorLogged;
    private static bool _readErrorLogged;
    private static bool _sendRefusedLogged;
    private static bool _droppedLogged;
    private static ulong _noKeyLoggedLobby;
    private static ulong _firstMessageLobby;
    // The last stance sent for each Kelvin (on the host): a guest that joins in the middle is told
    // it even though he missed the moment it turned on.
    private static readonly Dictionary<nint, string> GuardSent = new();

    public GuestView(IntPtr ptr) : base(ptr) { }

    private static bool Active => Plugin.Enabled.Value && Plugin.ShowMovesToGuests.Value;

    internal static void Strike(VailActor kelvin, string style, MoveTable.Strike strike, VailActor target = null, bool mirrored = false)
    {
        if (!Hosting() || strike == null) return;
        ulong id = SendId(kelvin);
        // A missing target is sent as id 0, which the guest reads as "no target".
        if (id != 0) Send(() => FightMessage.Play(id, target != null ? NetId(target) : 0, style, strike.Move, mirrored));
    }

    internal static void Body(VailActor kelvin, float guard, float crouch)
    {
        if (!Hosting()) return;
        ulong id = SendId(kelvin);
        if (id != 0) Send(() => FightMessage.Body(id, guard, crouch));
    }

    internal static void Live(VailActor kelvin, VailActor target, string levels)
    {
        if (!Hosting()) return;
        ulong id = SendId(kelvin);
        if (id != 0) Send(() => FightMessage.Live(id, target != null ? NetId(target) : 0, levels));
    }

    internal static void Jolt(VailActor kelvin)
    {
        if (!Hosting()) return;
        ulong id = SendId(kelvin);
        if (id != 0) Send(() => FightMessage.Jolt(id));
    }

    internal static void React(VailActor kelvin, float dx, float dz, bool low, bool reel)
    {
        if (!Hosting()) return;
        ulong id = SendId(kelvin);
        if (id != 0) Send(() => FightMessage.React(id, dx, dz, low, reel));
    }

    internal static void Own(VailActor kelvin, float speed, float dx, float dz, StepRole turn)
    {
        if (!Hosting()) return;
        ulong id = SendId(kelvin);
        if (id != 0) Send(() => FightMessage.Own(id, speed, dx, dz, turn));
    }

    internal static void Demo(VailActor kelvin, string[] moves)
    {
        // A null or empty demo sends nothing.
        if (!Hosting() || moves == null || moves.Length == 0) return;
        ulong id = SendId(kelvin);
        // Joined with '+' and split on '+' again when it is applied, so a move name must never
        // contain '+'.
        if (id != 0) Send(() => FightMessage.Demo(id, string.Join("+", moves)));
    }

    internal static void Stop(VailActor kelvin)
    {
        if (!Hosting()) return;
        ulong id = SendId(kelvin);
        if (id != 0) Send(() => FightMessage.Stop(id));
    }

    /// <summary>Sent only when the stance changes; remembered for guests that join later.</summary>
    internal static void Guard(VailActor kelvin, string style)
    {
        if (kelvin == null || !Hosting()) return;
        GuardSent.TryGetValue(kelvin.Pointer, out string sent);
        // A Kelvin with no entry reads as null, so a null style is never sent as a first stance.
        // An unchanged stance sends nothing.
        if (sent == style) return;
        GuardSent[kelvin.Pointer] = style;
        ulong id = SendId(kelvin);
        if (id != 0) Send(() => FightMessage.Guard(id, style));
    }

    internal static void Steps(VailActor kelvin, bool on)
    {
        if (!Hosting()) return;
        ulong id = SendId(kelvin);
        if (id != 0) Send(() => FightMessage.Steps(id, on));
    }

    internal static void Clip(VailActor kelvin, string clip)
    {
        if (!Hosting()) return;
        ulong id = SendId(kelvin);
        if (id != 0) Send(() => FightMessage.Clip(id, clip));
    }

    internal static void Impact(VailActor kelvin, VailActor target)
    {
        if (!Hosting() || target == null) return;
        ulong id = SendId(kelvin);
        ulong hit = NetId(target);
        // An impact is sent only when both the Kelvin and the enemy have an id.
        if (id != 0 && hit != 0) Send(() => FightMessage.Impact(id, hit));
    }

    /// <summary>Whether the host said this Kelvin is stepping in a fight.</summary>
    internal static bool Fights(VailActor kelvin) => kelvin != null && Stepping.Contains(kelvin.Pointer);

    private static bool Hosting() => Active && !Plugin.IsGuest;

    /// <summary>An actor's bolt network id, 0 while its entity is not attached.</summary>
    internal static ulong NetId(VailActor actor)
    {
        if (actor == null) return 0;
        int key = actor.GetInstanceID();
        // A cached 0 is never trusted: only a non-zero id is stored (see below).
        if (NetIds.TryGetValue(key, out ulong cached) && cached != 0) return cached;
        ulong id = 0;
        try
        {
            // The entity may sit on the actor or on a parent.
            BoltEntity bolt = actor.GetComponent<BoltEntity>() ?? actor.GetComponentInParent<BoltEntity>();
            // Only an attached entity has an id that all machines share: nothing is cached until then.
            if (bolt != null && bolt.isAttached) id = bolt.networkId.PackedValue;
        }
        catch (Exception e) { Plugin.Logger.LogError($"Multiplayer: no network id for {ActionLog.Who(actor)}: {e.Message}"); }
        if (id != 0) NetIds[key] = id;
        return id;
    }

    /// <summary>Forgets a Kelvin's network id and stance (when the Kelvin is freed).</summary>
    internal static void Forget(VailActor actor)
    {
        if (actor == null) return;
        // Network ids are keyed by instance id, stance and stepping by native pointer: each is
        // removed by its own key.
        NetIds.Remove(actor.GetInstanceID());
        GuardSent.Remove(actor.Pointer);
        Stepping.Remove(actor.Pointer);
    }

    // Messages are read every frame; the lobby checks run every GuestCheckSeconds.
    private void Update()
    {
        // The cost is recorded even if Tick throws.
        long started = CostMeter.Start();
        try { Tick(); }
        finally { CostMeter.Stop(CostMeter.Part.Guests, started); }
    }

    private void Tick()
    {
        if (!Active) return;
        try
        {
            float now = Time.time;
            bool check = now >= _nextCheck;
            // The next check is counted from now: with GuestCheckSeconds at 2 and a check at 10.3
            // s, the next one is at 12.3 s or later.
            if (check) _nextCheck = now + Plugin.GuestCheckSeconds.Value;
            if (!Plugin.IsGuest)
            {
                if (check) FindGuests();
                // The host reads only while some guest runs the mod. It reads only hello answers.
                if (Guests.Count > 0) Receive(true);
                return;
            }
            if (check) GuestCheck();
            // A guest reads only once the lobby says the host runs the mod.
            if (_hostRunsMod) Receive(false);
        }
        catch (Exception e) { if (!_readErrorLogged) { _readErrorLogged = true; Plugin.Logger.LogError($"Multiplayer: Kelvin's moves from the host not read (logged once): {e}"); } }
    }

    /// <summary>On the host, for a guest just found: the stance each Kelvin is in now.</summary>
    private static void TellGuards(CSteamID guest)
    {
        foreach (VailActor kelvin in Kelvins.All())
        {
            if (!GuardSent.TryGetValue(kelvin.Pointer, out string stance) || stance == null) continue;
            ulong id = NetId(kelvin);
            if (id == 0) continue;
            if (!SendTo(guest, FightMessage.Guard(id, stance))) WarnOnce("guards", $"Multiplayer: Steam refused to send Kelvin's guard to the new guest {guest.m_SteamID}");
        }
    }

    /// <summary>On the host: only a guest running the mod is sent the fight.</summary>
    private static void FindGuests()
    {
        CoopLobby lobby = CoopLobbyManager.GetActiveInstance();
        // With no lobby, every per-guest record is dropped, so each player is found and greeted
        // again in the next game.
        if (lobby == null) { Guests.Clear(); GuestIds.Clear(); ToldWithoutMod.Clear(); HelloSentAt.Clear(); Answered.Clear(); FirstSent.Clear(); NoAnswerLogged.Clear(); return; }
        CSteamID me = SteamUser.GetSteamID();
        int members = SteamMatchmaking.GetNumLobbyMembers(lobby.LobbyId);
        var present = new HashSet<ulong>();
        for (int i = 0; i < members; i++)
        {
            CSteamID member = SteamMatchmaking.GetLobbyMemberByIndex(lobby.LobbyId, i);
            if (member.m_SteamID == me.m_SteamID) continue;
            string theirs = SteamMatchmaking.GetLobbyMemberData(lobby.LobbyId, member, HostInfo.Key);
            if (string.IsNullOrEmpty(theirs))
            {
                // Logged once per guest, not once per check.
                if (ToldWithoutMod.Add(member.m_SteamID)) Plugin.Logger.LogInfo($"Multiplayer: player {member.m_SteamID} has not said it runs KelvinFights (no mod, mod switched off, or its guest side failed): Kelvin's moves are not sent to it; checked again every {Plugin.GuestCheckSeconds.Value} s");
                continue;
            }
            present.Add(member.m_SteamID);
            // Only a guest not yet known is greeted, told the stances and given the weapons.
            if (GuestIds.Add(member.m_SteamID))
            {
                Guests.Add(member);
                string version = SteamMatchmaking.GetLobbyMemberData(lobby.LobbyId, member, HostInfo.Key);
                Plugin.Logger.LogInfo($"Multiplayer: guest {member.m_SteamID} runs KelvinFights {version}: Kelvin's moves are sent to it");
                // A differing version is still sent moves; only a warning is written.
                if (version != Plugin.Version) Plugin.Logger.LogWarning($"Multiplayer: guest {member.m_SteamID} runs KelvinFights {version}, this host {Plugin.Version}: styles or moves may not match there; the same version on every machine is needed");
                bool hello = SendTo(member, FightMessage.Hello());
                // The time is kept even when Steam refused the hello, so the no-answer warning
                // still comes for that guest.
                HelloSentAt[member.m_SteamID] = UnityEngine.Time.time;
                Plugin.Logger.LogInfo($"Multiplayer: hello sent to guest {member.m_SteamID} on our channel ({(hello ? "Steam took it" : "refused by Steam")}); its answer is written when it comes");
                // The guest that joins in the middle does not see stances turned on at another time:
                // tell it right away (and again, for all, when any stance changes).
                TellGuards(member);
                // ... and the weapon each Kelvin holds is stored again for it.
                foreach (VailActor kelvin in Kelvins.All())
                {
                    int held = WeaponSlot.HeldItem(kelvin);
                    // Only a held item is written again; nothing is deleted here.
                    if (held > 0) Weapon(kelvin, held);
                }
            }
        }
        // Players that left are forgotten, so a rejoining player is told again when it comes back.
        for (int i = Guests.Count - 1; i >= 0; i--)
        {
            ulong id = Guests[i].m_SteamID;
            if (present.Contains(id)) continue;
            GuestIds.Remove(id);
            HelloSentAt.Remove(id);
            Answered.Remove(id);
            FirstSent.Remove(id);
            NoAnswerLogged.Remove(id);
            Guests.RemoveAt(i);
        }
        // Still here, greeted a few checks ago, and no answer came back: said once, with Steam's
        // view of the P2P session.
        foreach (CSteamID guest in Guests)
        {
            ulong id = guest.m_SteamID;
            // The checks run in this order so the guest is added to NoAnswerLogged only when a
            // warning is really written. With GuestCheckSeconds at 2, the warning comes after 10 s
            // without an answer.
            if (Answered.Contains(id) || !HelloSentAt.TryGetValue(id, out float told) || Time.time - told < HelloAnswerChecks * Plugin.GuestCheckSeconds.Value || !NoAnswerLogged.Add(id)) continue;
            string p2p = SteamNetworking.GetP2PSessionState(guest, out P2PSessionState_t session)
                ? $"active {session.m_bConnectionActive}, connecting {session.m_bConnecting}, error {session.m_eP2PSessionError}, relay {session.m_bUsingRelay}, queued {session.m_nPacketsQueuedForSend} packet(s)"
                : "no session";
            Plugin.Logger.LogWarning($"Multiplayer: guest {id} has not answered our hello after {Time.time - told:0} s (a guest before KelvinFights 0.1.36 never answers; otherwise our packets do not reach it). Steam P2P to it: {p2p}");
        }
    }

    internal static void Weapon(VailActor kelvin, int itemId)
    {
        try
        {
            // Only the host writes what a Kelvin holds: a lobby key has one value, the last writer wins.
            if (!Active || Plugin.IsGuest) return;
            CoopLobby lobby = CoopLobbyManager.GetActiveInstance();
            if (lobby == null) return;
            ulong id = SendId(kelvin);
            // Any id-less Kelvin, whether or not a warning was written.
            if (id == 0) return; // SendId already warned about the Kelvin with no id yet
            string key = FightMessage.WeaponKey(id);
            // An item id of 0 or below deletes the key. The invariant culture keeps the digits the
            // same on every machine.
            bool told = itemId > 0 ? SteamMatchmaking.SetLobbyData(lobby.LobbyId, key, itemId.ToString(System.Globalization.CultureInfo.InvariantCulture)) : SteamMatchmaking.DeleteLobbyData(lobby.LobbyId, key);
            string what = $"Multiplayer: guests told {ActionLog.Who(kelvin)} holds {(itemId > 0 ? $"item {itemId}" : "nothing")} ({(told ? "done" : "refused by Steam")})";
            if (told) Plugin.Logger.LogInfo(what); else Plugin.Logger.LogWarning(what);
        }
        catch (Exception e) { Plugin.Logger.LogError($"Multiplayer: guests not told about {ActionLog.Who(kelvin)}'s weapon: {e.Message}"); }
    }

    /// <summary>The lobby the once-only warnings belong to: a found problem is told again in a new game.</summary>
    private static ulong _warnedLobby;
    private static readonly HashSet<string> Warned = new();

    /// <summary>0 means "no usable id": the caller must not send a message built on it.</summary>
    private static ulong SendId(VailActor kelvin)
    {
        ulong id = NetId(kelvin);
        // One key for every Kelvin without an id: only the first one is warned about in a game.
        if (id == 0) WarnOnce("noid", $"Multiplayer: {ActionLog.Who(kelvin)} has no network id yet (his entity is not attached): guests are told nothing about him until he has one");
        return id;
    }

    private static void WarnOnce(string key, string message)
    {
        CoopLobby lobby = CoopLobbyManager.GetActiveInstance();
        ulong now = lobby != null ? lobby.LobbyId.m_SteamID : 0;
        // A new lobby, or leaving one (id 0), empties Warned, so each key warns again once per
        // game.
        if (now != _warnedLobby) { _warnedLobby = now; Warned.Clear(); }
        if (Warned.Add(key)) Plugin.Logger.LogWarning($"{message} (logged once per game)");
    }

    /// <summary>
    /// Reliable sends on the mod's channel: Steam retries and keeps order per guest.
    /// </summary>
    private static bool SendTo(CSteamID to, Il2CppStructArray<byte> data, int length)
        => SteamNetworking.SendP2PPacket(to, data, (uint)length, EP2PSend.k_EP2PSendReliable, Channel);

    private static bool SendTo(CSteamID to, string text)
    {
        byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text);
        return SendTo(to, bytes, bytes.Length);
    }

    /// <summary>From the host to every guest running the mod: Steam P2P is point to point, one packet per guest.</summary>
    private static void Send(Func<string> make)
    {
        try
        {
            if (Guests.Count == 0) return;
            // The message is built only when somebody is told. A throw while building also lands
            // in the catch below (once only, like a send that fails).
            string message = make();
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(message);
            // Converted once and reused for every guest.
            var data = (Il2CppStructArray<byte>)bytes;
            int reached = 0;
            foreach (CSteamID guest in Guests)
            {
                bool sent = SendTo(guest, data, bytes.Length);
                if (sent) reached++;
                if (sent && FirstSent.Add(guest.m_SteamID)) Plugin.Logger.LogInfo($"Multiplayer: first Kelvin move sent to guest {guest.m_SteamID}: '{message}'");
            }
            // Logged once for the whole process, not once per game.
            if (reached < Guests.Count && !_sendRefusedLogged) { _sendRefusedLogged = true; Plugin.Logger.LogWarning($"Multiplayer: Steam refused to send Kelvin's move to {Guests.Count - reached} of {Guests.Count} guest(s) (logged once)"); }
            if (ModLog.Changed(0, "guests reached", HashCode.Combine(reached, Guests.Count)) && ModLog.Full) ModLog.Trace($"Multiplayer: Kelvin's messages reach {reached} of {Guests.Count} guest(s) with the mod (this one: '{message}')");
        }
        catch (Exception e) { if (!_sendErrorLogged) { _sendErrorLogged = true; Plugin.Logger.LogError($"Multiplayer: Kelvin's moves not sent to guests (logged once): {e}"); } }
    }

    private const int HelloAnswerChecks = 5;
    /// <summary>The lobby for which a version mismatch was last shown on screen.</summary>
    private static ulong _versionShownLobby;

    private static void GuestCheck()
    {
        CoopLobby lobby = CoopLobbyManager.GetActiveInstance();
        (string Version, bool HostOnly)? host = lobby != null ? HostInfo.HostSays() : null;
        _hostRunsMod = host != null;
        if (!_hostRunsMod)
        {
            // _noKeyLoggedLobby holds 1 for "no lobby", apart from its starting 0, so each case is
            // logged once until the state changes.
            if (lobby != null && _noKeyLoggedLobby != lobby.LobbyId.m_SteamID)
            {
                _noKeyLoggedLobby = lobby.LobbyId.m_SteamID;
                Plugin.Logger.LogInfo($"Multiplayer: the host's lobby {lobby.LobbyId.m_SteamID} does not say it runs KelvinFights (host without the mod, or before its Kelvins load): Kelvin's moves will not show here; checked again every {Plugin.GuestCheckSeconds.Value} s");
            }
            else if (lobby == null && _noKeyLoggedLobby != 1)
            {
                // A guest without a Steam lobby: there is no host to tell this process what Kelvin does.
                _noKeyLoggedLobby = 1;
                Plugin.Logger.LogInfo("Multiplayer: this guest has no Steam lobby (dedicated server?): Kelvin's moves from the host cannot show here");
            }
            return;
        }
        // The member key is written once per lobby. FindGuests on the host reads it to decide whom
        // to send moves to.
        if (_helloLobby != lobby.LobbyId.m_SteamID)
        {
            // This guest says it runs the mod: the host sends him Kelvin's moves.
            SteamMatchmaking.SetLobbyMemberData(lobby.LobbyId, HostInfo.Key, Plugin.Version);
            _helloLobby = lobby.LobbyId.m_SteamID;
            Plugin.Logger.LogInfo($"Multiplayer: the host runs KelvinFights {host.Value.Version} (lobby {lobby.LobbyId.m_SteamID}, host {SteamMatchmaking.GetLobbyOwner(lobby.LobbyId).m_SteamID}); it is told this guest does too, Kelvin's moves will be shown here");
            if (host.Value.Version != Plugin.Version) Plugin.Logger.LogWarning($"Multiplayer: the host runs KelvinFights {host.Value.Version}, this guest {Plugin.Version}: styles or moves may not match; the same version on every machine is needed");
        }
        // A version mismatch is also shown on screen, once per lobby, once the player is in the game.
        if (host.Value.Version != Plugin.Version && _versionShownLobby != lobby.LobbyId.m_SteamID && TheForest.Utils.LocalPlayer.Inventory != null)
        {
            _versionShownLobby = lobby.LobbyId.m_SteamID;
            Plugin.Confirm(string.Format(Plugin.Text("versions"), host.Value.Version, Plugin.Version));
        }
        // Each Kelvin shows the weapon the host stored for him in the lobby.
        foreach (VailActor kelvin in Kelvins.All())
        {
            ulong id = NetId(kelvin);
            // Runs every check, so a weapon the host changes or deletes shows here within
            // GuestCheckSeconds.
            if (id != 0) WeaponSlot.ShowOnGuest(kelvin, FightMessage.ParseWeapon(SteamMatchmaking.GetLobbyData(lobby.LobbyId, FightMessage.WeaponKey(id))));
        }
    }

    /// <summary>Remote Kelvins do what the host tells (text messages travel over the existing Steam P2P connection, the mod's own channel).</summary>
    private static void Receive(bool asHost)
    {
        CoopLobby lobby = CoopLobbyManager.GetActiveInstance();
        if (lobby == null) return;
        CSteamID host = SteamMatchmaking.GetLobbyOwner(lobby.LobbyId);
        // Allocated once and reused for every read.
        _buffer ??= new Il2CppStructArray<byte>(MaxMessageBytes);
        int read = 0;
        uint got = 0;
        CSteamID from = default;
        // At most MaxPerFrame packets per frame. The rest stay queued in Steam for the next frame.
        while (read < MaxPerFrame && SteamNetworking.IsP2PPacketAvailable(out uint size, Channel) &&
               SteamNetworking.ReadP2PPacket(_buffer, (uint)_buffer.Length, ref got, ref from, Channel))
        {
            read++;
            // A host accepts packets only from guests it has found, and a guest only from the
            // lobby owner. A message over MaxMessageBytes is dropped and never applied, whichever
            // of the announced or read size shows it.
            if ((asHost ? !GuestIds.Contains(from.m_SteamID) : from.m_SteamID != host.m_SteamID) || size > MaxMessageBytes || got > MaxMessageBytes)
            {
                // A channel nobody else here uses, but worth a line if it happens: a stranger's
                // packet on ours, or a message too big for its reader.
                if (!_droppedLogged) { _droppedLogged = true; Plugin.Logger.LogWarning($"Multiplayer: message dropped (logged once): from {from.m_SteamID}, lobby owner {host.m_SteamID}, {got} bytes, {(asHost ? "on the host" : "on a guest")}"); }
                continue;
            }
            // Only the first got bytes are copied: the shared buffer still holds the tail of any
            // longer earlier message.
            var bytes = new byte[(int)got];
            for (int i = 0; i < bytes.Length; i++) bytes[i] = _buffer[i];
            string text = System.Text.Encoding.UTF8.GetString(bytes);
            FightMessage m = FightMessage.Parse(text);
            // The host only expects a guest's answer to its hello; a guest applies the host's messages.
            if (asHost)
            {
                // The guest's answer to a hello he got earlier: nothing is done for it, the
                // exchange itself is the useful line (that the channel is two-way).
                if (m != null && m.Kind == FightMessageKind.Hello && Answered.Add(from.m_SteamID)) Plugin.Logger.LogInfo($"Multiplayer: guest {from.m_SteamID} answered our hello: our channel works both ways, Kelvin's moves reach it");
            }
            else
            {
                // The first message is logged once per lobby.
                if (_firstMessageLobby != lobby.LobbyId.m_SteamID) { _firstMessageLobby = lobby.LobbyId.m_SteamID; Plugin.Logger.LogInfo($"Multiplayer: first Kelvin message received from the host: '{text}'"); }
                if (m == null) WarnOnce("parse", $"Multiplayer: a message from the host is not understood here: '{text}' (another KelvinFights version?)");
                else if (m.Kind == FightMessageKind.Hello)
                {
                    // The guest answers so the host can log that the channel works both ways.
                    bool answered = SendTo(host, FightMessage.Hello());
                    Plugin.Logger.LogInfo($"Multiplayer: the host's hello received, answered ({(answered ? "Steam took it" : "refused by Steam")})");
                }
                else Apply(m);
            }
        }
        // No line for "no packet this frame": that is the common frame, not an event.
    }

    private static void Apply(FightMessage m)
    {
        // A linear search by network id, each id cached after its first lookup.
        VailActor kelvin = Find(Kelvins.All(), m.Kelvin);
        if (kelvin == null)
        {
            // Which Kelvins are here and their ids: what a "nobody has that id" line must answer.
            var here = new List<string>();
            foreach (VailActor v in Kelvins.All()) here.Add($"{ActionLog.Who(v)} {NetId(v)}");
            // One fixed key, so this is written once per game whatever id the host named.
            WarnOnce("nokelvin", $"Multiplayer: the host named Kelvin {m.Kelvin} ('{m.Kind}'), no Kelvin here has that network id (here: {(here.Count > 0 ? string.Join(", ", here) : "none")}): his moves do not show");
            return;
        }
        switch (m.Kind)
        {
            case FightMessageKind.Play:
                MoveTable.Strike strike = null;
                // The strike is found by name in this machine's own table, so both sides need the
                // same styles and moves.
                foreach (MoveTable.Strike s in Plugin.Strikes.Of(m.Style)) { if (s.Move == m.Move) { strike = s; break; } }
                if (strike == null) { WarnOnce("nomove", $"Multiplayer: the host's strike '{m.Move}' of style {m.Style} is not in this machine's move table (another KelvinFights version?): not shown"); break; }
                VailActor target = m.Target != 0 ? Find(Enemies.All(), m.Target) : null;
                bool played = MovePlayer.Play(kelvin, strike.Parts, 0f, target, strike, 0f, true, false, false, m.Mirrored);
                if (played) ModLog.Trace($"Multiplayer: {ActionLog.Who(kelvin)} shows the host's {strike.Name} ({m.Style}){(m.Mirrored ? " on his other side" : "")}{(target != null ? " at " + ActionLog.Who(target) : "")}");
                else WarnOnce("play", $"Multiplayer: the host's {strike.Name} ({m.Style}) could not be played on {ActionLog.Who(kelvin)} here (moves or clip not loaded: see the lines above)");
                break;
            case FightMessageKind.Demo:
                // A demo never interrupts a move already playing here.
                if (MovePlayer.IsPlaying(kelvin)) break;
                MovePlayer.Play(kelvin, m.Move.Split('+'), Plugin.DemoDelaySeconds.Value, null, null, 0f, true, false, false, false);
                break;
            case FightMessageKind.Stop:
                MovePlayer.Stop(kelvin);
                break;
            case FightMessageKind.Guard:
                MovePlayer.Stance(kelvin, m.Style);
                // Whole-body steps turn on only for the "cannibal" stance and off for any other.
                CannibalSteps.Whole(kelvin, m.Style == "cannibal");
                break;
            case FightMessageKind.Steps:
                // Stepping is what Fights answers from.
                if (m.On) Stepping.Add(kelvin.Pointer); else Stepping.Remove(kelvin.Pointer);
                CannibalSteps.Fight(kelvin, m.On);
                // Own steps are forgotten only when stepping ends.
                if (!m.On) OwnSteps.Forget(kelvin);
                break;
            case FightMessageKind.Own:
                OwnSteps.Remote(kelvin, m.Speed, m.DirX, m.DirZ, m.Turn);
                break;
            case FightMessageKind.Body:
                if (BodyPose.Set(kelvin, m.GuardWeight, m.CrouchShare) && ModLog.Full) ModLog.Trace($"Multiplayer: {ActionLog.Who(kelvin)} takes the host's guard {m.GuardWeight:0.##} and crouch {m.CrouchShare:0.##}");
                break;
            case FightMessageKind.Live:
            {
                // TrySplit fills these 15 levels. When it fails, the Kelvin keeps his own.
                var lv = new byte[15];
                if (LiveLevels.TrySplit(m.Levels, lv)) LiveBody.SetLevels(kelvin, lv);
                else WarnOnce("levels", $"Multiplayer: the host's living-body levels '{m.Levels}' are not understood here (another KelvinFights version?): his own are kept");
                // The target is set even when the levels were not understood.
                LiveBody.Target(kelvin, m.Target != 0 ? Find(Enemies.All(), m.Target) : null);
                break;
            }
            case FightMessageKind.Jolt:
                LiveBody.Jolt(kelvin);
                break;
            case FightMessageKind.React:
                LiveBody.Flinch(kelvin, m.DirX, m.DirZ, m.Low, m.Reel);
                break;
            case FightMessageKind.Impact:
                // The enemy the host's Kelvin hit sounds the blow here too.
                VailActor hit = Find(Enemies.All(), m.Target);
                if (hit != null) MoveSounds.Impact(hit, kelvin);
                break;
            case FightMessageKind.Clip:
                // A strike is built from the clip name alone, as a defending cannibal clip.
                var clip = new MoveTable.Strike { Move = m.Move, Name = m.Move, Clip = m.Move, Kind = ClipKind.Cannibal, When = StrikeWhen.Defend };
                bool down = FightDriver.Listed(m.Move, new[] { Plugin.DownFallClips.Value, Plugin.DownFallLightClips.Value, Plugin.DownGroundClips.Value });
                // Any down clip counts as a stagger too.
                bool staggered = down || FightDriver.Listed(m.Move, new[] { Plugin.StaggerFrontClips.Value, Plugin.StaggerRightClips.Value, Plugin.StaggerLeftClips.Value, Plugin.StaggerBehindClips.Value });
                MovePlayer.Play(kelvin, System.Array.Empty<string>(), 0f, null, clip, 0f, true, staggered, down, false);
                break;
        }
    }

    /// <summary>
    /// Returns the first actor with that id, null when none has it. An id of 0 here can match an
    /// actor whose entity is not yet attached.
    /// </summary>
    private static VailActor Find(IEnumerable<VailActor> actors, ulong id)
    {
        foreach (VailActor actor in actors)
        {
            if (actor != null && NetId(actor) == id) return actor;
        }
        return null;
    }

    /// <summary>Network id per actor instance id, cached once known.</summary>
    private static readonly System.Collections.Generic.Dictionary<int, ulong> NetIds = new();
    /// <summary>Players already logged as not running the mod, once each (cleared when there is no lobby).</summary>
    private static readonly System.Collections.Generic.HashSet<ulong> ToldWithoutMod = new();
    /// <summary>When the host sent its hello to each guest.</summary>
    private static readonly System.Collections.Generic.Dictionary<ulong, float> HelloSentAt = new();
    /// <summary>Guests whose hello answer the host has ever received.</summary>
    private static readonly System.Collections.Generic.HashSet<ulong> Answered = new();
    /// <summary>Guests the host's first move has been sent to, so that it is logged once each.</summary>
    private static readonly System.Collections.Generic.HashSet<ulong> FirstSent = new();
    /// <summary>Guests already named as unanswered, so that the line is written once per guest.</summary>
    private static readonly System.Collections.Generic.HashSet<ulong> NoAnswerLogged = new();
    private static readonly List<CSteamID> Guests = new();
    private static readonly HashSet<ulong> GuestIds = new();
    /// <summary>
    /// The Kelvins the host says are stepping in a fight, by native pointer.
    /// </summary>
    private static readonly HashSet<nint> Stepping = new();

}
