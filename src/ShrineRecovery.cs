/*
 * Lets a player standing at a placed shrine pay a configured item fee to pull their most recent
 * non-empty gravestone to the shrine's return point, and can send it back after a set time. The
 * exchange is server-authoritative. Request asks Begin for a short-lived quote keyed by the
 * player's uid. Pay removes the fee on the client and answers with Commit, which re-checks
 * everything before summoning either at once or after an effect delay. Reply and Result close the
 * exchange and refund on failure. All state sits in static collections that Clear resets, and
 * CheckReturns, SendMapPins and the admin-only placement and dismantle paths share it; on the
 * host, peer is null and calls are made directly instead of by RPC.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace RavenstoneShrine
{
    /// <summary>
    /// Every method here is static and shares the fields below, so the server-side handlers and the
    /// local client paths must run on the same thread as the game loop and its coroutines.
    /// </summary>
    internal static class ShrineRecovery
    {
        /// <summary>
        /// RPC names come in pairs across the two sides: the server registers Begin, Commit,
        /// Dismantle, Placed and the map-pin request, and clients register Quote, Result,
        /// SummonEffect, ReturnExpired and the map-pin snapshot.
        /// </summary>
        private const string BeginRpc = "Ravenstone_Begin";
        private const string QuoteRpc = "Ravenstone_Quote";
        private const string CommitRpc = "Ravenstone_Commit";
        private const string SummonEffectRpc = "Ravenstone_SummonEffect";
        private const string ShrineBusyMessage = "The shrine is already calling a gravestone.";
        private const string GraveInUseMessage = "Your latest gravestone is in an active area or in use. Try again when the area unloads.";
        private const string ResultRpc = "Ravenstone_Result";
        private const string PlacementRpc = "Ravenstone_Placed";
        private const string DismantleRpc = "Ravenstone_Dismantle";
        /// <summary>
        /// Dismantling is measured from the caller's character to the shrine's position and
        /// compared in squared form, so 8 means at most 64 in squared distance.
        /// </summary>
        private const float DismantleRange = 8f;
        /// <summary>
        /// Passed to Result to show a message without touching the payment bookkeeping. Quote
        /// tokens start at 1 and failures before any quote use 0, so -1 cannot match either.
        /// </summary>
        private const long NoticeToken = -1L;

        /// <summary>
        /// Server-side record of one offered summon. It binds the token to the shrine, the chosen
        /// tomb, the caller's character ZDO, the fee and a deadline, so Commit and the delayed
        /// finish can prove that nothing changed in between.
        /// </summary>
        private sealed class Quote
        {
            internal long Token;
            internal ZDOID Shrine;
            internal ZDOID Tomb;
            internal ZDOID Character;
            internal float Expires;
            internal int Price;
            internal string Item;
        }

        /// <summary>
        /// Client-side record of the fee already taken from the inventory, kept until the matching
        /// Result arrives so that it can be refunded if the server reports failure.
        /// </summary>
        private sealed class Payment
        {
            internal long Token;
            internal Player Player;
            internal List<ItemDrop.ItemData> Stacks;
        }

        /// <summary>
        /// Keyed by shrine, so a shrine runs at most one summon while its effect plays. IsReserved
        /// also scans the values so the same tomb cannot be claimed through two shrines at once.
        /// </summary>
        private static readonly Dictionary<ZDOID, Quote> SummonsInProgress = new Dictionary<ZDOID, Quote>();
        /// <summary>
        /// Area searched around the return point's zone by FindGraveAtReturnPoint.
        /// </summary>
        private static readonly SimulationDistance ReturnPointSectors = new SimulationDistance(1, 0, true);
        /// <summary>
        /// Summoned is true while a grave sits at an altar, and FindLatest skips such graves.
        /// SummonedAt holds the game-time ticks of the summon; a non-zero value is what seeds and
        /// keeps a grave in MapGraves.
        /// </summary>
        private static readonly int Summoned = "quaririx.RavenstoneShrine.returned".GetStableHashCode();
        internal static readonly int SummonedAt = "quaririx.RavenstoneShrine.summonedAt".GetStableHashCode();
        /// <summary>
        /// Keyed by the requesting uid rather than by token, so each player has at most one open
        /// quote.
        /// </summary>
        private static readonly Dictionary<long, Quote> Quotes = new Dictionary<long, Quote>();
        /// <summary>
        /// Time of the last accepted Begin for each connection, used by the 1.5 second throttle.
        /// Begin prunes entries for disconnected senders.
        /// </summary>
        private static readonly Dictionary<ZRpc, float> LastRequest = new Dictionary<ZRpc, float>();
        private const float UseRange = 5f;
        private const string ReturnExpiredRpc = "Ravenstone_ReturnExpired";
        /// <summary>
        /// Reflection handles for the tombstone prefab stored on the Player prefab, for
        /// instantiating a ZDO that has no live object yet, and for destroying a building piece
        /// with an optional drop block.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, GameObject> TombPrefab = AccessTools.FieldRefAccess<Player, GameObject>("m_tombstone");
        private static readonly Func<ZNetScene, ZDO, GameObject> CreateExistingObject = AccessTools.MethodDelegate<Func<ZNetScene, ZDO, GameObject>>(AccessTools.DeclaredMethod(typeof(ZNetScene), "CreateObject", new[] { typeof(ZDO) }));
        private static readonly Action<WearNTear, HitData, bool> DestroyShrine = AccessTools.MethodDelegate<Action<WearNTear, HitData, bool>>(AccessTools.DeclaredMethod(typeof(WearNTear), "Destroy", new[] { typeof(HitData), typeof(bool) }));
        /// <summary>
        /// Where the grave lay before its first summon. Summon writes it only once, so the map pin
        /// keeps pointing at the original site across later summons and returns.
        /// </summary>
        private static readonly int PinOrigin = "quaririx.RavenstoneShrine.pinOrigin".GetStableHashCode();
        /// <summary>
        /// Ids of graves currently summoned to an altar, filled lazily by PrepareMapGraves and used
        /// both for position repair and for map-pin snapshots.
        /// </summary>
        private static readonly HashSet<ZDOID> MapGraves = new HashSet<ZDOID>();
        private static bool mapGravesLoaded;
        private const string MapPinsRequestRpc = "Ravenstone_RequestMapPins";
        private const string MapPinsSnapshotRpc = "Ravenstone_MapPins";
        /// <summary>
        /// ReturnDeadline holds game-time ticks and 0 means no return is scheduled. OriginPosition
        /// and OriginRotation store the pose that TryReturnOwned moves the grave back to;
        /// AltarRotation stores the facing at the altar.
        /// </summary>
        private static readonly int ReturnDeadline = "quaririx.RavenstoneShrine.returnDeadline".GetStableHashCode();
        private static readonly int OriginPosition = "quaririx.RavenstoneShrine.originPosition".GetStableHashCode();
        private static readonly int AltarRotation = "quaririx.RavenstoneShrine.altarRotation".GetStableHashCode();
        private static readonly int OriginRotation = "quaririx.RavenstoneShrine.originRotation".GetStableHashCode();
        /// <summary>
        /// Graves with a scheduled return. CheckReturns seeds this set once from stored ZDO data
        /// and then adds to it as Summon schedules returns.
        /// </summary>
        private static readonly HashSet<ZDOID> PendingReturns = new HashSet<ZDOID>();
        private static bool returnsLoaded;
        /// <summary>
        /// Limits CheckReturns to one pass per real-time second.
        /// </summary>
        private static float nextReturnCheck;
        /// <summary>
        /// Token counter that is only incremented, so the first quote is 1 and tokens never repeat
        /// within a session.
        /// </summary>
        private static long nextQuote;
        /// <summary>
        /// Client lock. Request refuses while it lies in the future, Pay only accepts a quote while
        /// it is still running, and Result sets it back to 0.
        /// </summary>
        private static float waitingUntil;
        /// <summary>
        /// Non-null from a successful Pay until its Result, and blocks new requests during that
        /// time.
        /// </summary>
        private static Payment payment;

        /// <summary>
        /// Resets every shared collection and flag so that nothing carries over into the next
        /// session; both lazy loads run again the next time they are needed.
        /// </summary>
        internal static void Clear()
        {
            Quotes.Clear();
            SummonsInProgress.Clear();
            LastRequest.Clear();
            PendingReturns.Clear();
            MapGraves.Clear();
            mapGravesLoaded = false;
            // The map-pin display is cleared only outside batch mode.
            if (!Application.isBatchMode) ShrineMapPins.Clear();
            returnsLoaded = false;
            nextReturnCheck = 0f;
            waitingUntil = 0f;
            payment = null;
        }

        /// <summary>
        /// Registers this peer's handlers. On the server, each handler first checks Active. On a
        /// client, each handler acts only when the calling connection is the server's RPC.
        /// </summary>
        internal static void Connect(ZNet net, ZNetPeer peer)
        {
            if (net.IsServer())
            {
                // The closure captures a separate timer for each connection, so a peer gets at
                // most one snapshot every 2 seconds and extra requests are dropped without a
                // reply.
                float nextMapRequest = 0f;
                peer.m_rpc.Register(MapPinsRequestRpc, rpc => { if (Active(peer, rpc) && Time.realtimeSinceStartup >= nextMapRequest) { nextMapRequest = Time.realtimeSinceStartup + 2f; SendMapPins(peer); } });
                peer.m_rpc.Register<ZDOID>(BeginRpc, (rpc, shrine) =>
                {
                    if (!Active(peer, rpc)) return;
                    float now = Time.realtimeSinceStartup;
                    // A second Begin from the same connection within 1.5 s is dropped without a
                    // reply. For example, a request at 10.0 followed by one at 11.0 is ignored,
                    // while one at 11.6 is accepted.
                    if (LastRequest.TryGetValue(rpc, out var last) && now - last < 1.5f) return;
                    LastRequest[rpc] = now;
                    Begin(peer, shrine);
                });
                peer.m_rpc.Register<long, bool>(CommitRpc, (rpc, token, paid) => { if (Active(peer, rpc)) Commit(peer, token, paid); });
                peer.m_rpc.Register<ZDOID, bool>(DismantleRpc, (rpc, shrine, blockDrop) => { if (Active(peer, rpc)) Dismantle(peer, shrine, blockDrop); });
                peer.m_rpc.Register<ZDOID>(PlacementRpc, (rpc, shrine) =>
                {
                    // Placement is confirmed only for connections whose host name the server lists
                    // as an admin.
                    if (Active(peer, rpc) && ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))
                        RavenstoneShrinePlugin.Instance.StartCoroutine(ConfirmPlacement(peer, shrine));
                });
            }
            else if (peer.m_server)
            {
                // The snapshot is applied only when it comes from the server connection.
                peer.m_rpc.Register<ZPackage>(MapPinsSnapshotRpc, (rpc, snapshot) => { if (ZNet.instance && ZNet.instance.GetServerRPC() == rpc) ShrineMapPins.Apply(snapshot); });
                peer.m_rpc.Register<ZDOID, long>(ReturnExpiredRpc, (rpc, id, deadline) =>
                {
                    if (ZNet.instance && ZNetScene.instance && ZNet.instance.GetServerRPC() == rpc)
                        TryReturnOwned(ZDOMan.instance?.GetZDO(id), deadline);
                });
                peer.m_rpc.Register<ZDOID>(SummonEffectRpc, (rpc, shrine) => { if (ZNet.instance && ZNet.instance.GetServerRPC() == rpc) ShrinePresentation.PlaySummonEffect(shrine); });
                peer.m_rpc.Register<long, string, int>(QuoteRpc, (rpc, token, item, price) => { if (ZNet.instance && ZNet.instance.GetServerRPC() == rpc) Pay(token, item, price, rpc); });
                peer.m_rpc.Register<long, string>(ResultRpc, (rpc, token, message) => { if (ZNet.instance && ZNet.instance.GetServerRPC() == rpc) Result(token, message); });
            }
        }

        /// <summary>
        /// True only on the server, for a ready peer, when the RPC is the peer's own connection and
        /// the peer is still the one registered under its uid, so that a stale closure left from an
        /// earlier connection cannot act.
        /// </summary>
        private static bool Active(ZNetPeer peer, ZRpc rpc) =>
            ZNet.instance && ZNet.instance.IsServer() && peer.IsReady() && peer.m_rpc == rpc &&
            ZNet.instance.GetPeer(peer.m_uid) == peer;

        /// <summary>
        /// A null peer means the host's own local player. The method returns the character ZDO only
        /// if it is owned by that uid, is not dead and has a prefab with a Player component, so a
        /// client cannot act through someone else's character id.
        /// </summary>
        private static ZDO FindCharacter(ZNetPeer peer)
        {
            if (ZDOMan.instance == null || !ZNetScene.instance) return null;
            ZDOID id = peer == null ? (Player.m_localPlayer ? Player.m_localPlayer.GetZDOID() : ZDOID.None) : peer.m_characterID;
            long owner = peer != null ? peer.m_uid : ZNet.GetUID();
            ZDO character = ZDOMan.instance.GetZDO(id);
            if (character == null || character.GetOwner() != owner || character.GetBool(ZDOVars.s_dead)) return null;
            var prefab = ZNetScene.instance.GetPrefab(character.GetPrefab());
            return prefab && prefab.GetComponent<Player>() ? character : null;
        }

        /// <summary>
        /// Client and host entry point. Nothing is sent while a fee payment is pending or the
        /// previous request is still inside its wait window.
        /// </summary>
        internal static void Request(ZDOID shrine)
        {
            if (!ZNet.instance || payment != null || Time.realtimeSinceStartup < waitingUntil) return;
            waitingUntil = Time.realtimeSinceStartup + 8f; // prevents the local UI from being locked if a server reply is lost on a high-latency connection
            if (ZNet.instance.IsServer()) Begin(null, shrine);
            else ZNet.instance.GetServerRPC()?.Invoke(BeginRpc, shrine);
        }

        /// <summary>
        /// Runs on the server, or on the host with a null peer. It validates the shrine and the
        /// grave, stores a quote and hands it to Pay, either directly or through the Quote RPC.
        /// </summary>
        private static void Begin(ZNetPeer peer, ZDOID shrine)
        {
            long uid = peer != null ? peer.m_uid : ZNet.GetUID();
            // Keys are copied before expired quotes are removed, because removing from a
            // dictionary while enumerating it throws.
            var expiredQuotes = new List<long>(Quotes.Keys);
            for (int i = 0; i < expiredQuotes.Count; i++)
            {
                long token = expiredQuotes[i];
                if (Quotes[token].Expires < Time.realtimeSinceStartup) Quotes.Remove(token);
            }
            var staleSenders = new List<ZRpc>(LastRequest.Keys);
            for (int i = 0; i < staleSenders.Count; i++) { ZRpc sender = staleSenders[i]; if (!sender.IsConnected()) LastRequest.Remove(sender); }
            // An unexpired quote for the same uid means a duplicate request, which is dropped
            // without a reply. The client's lock then ends when its wait window runs out.
            if (Quotes.TryGetValue(uid, out var existing) && existing.Expires >= Time.realtimeSinceStartup) return;
            // A shrine that is still playing a summon effect refuses new requests; token 0 tells
            // Result that no payment is involved.
            if (SummonsInProgress.ContainsKey(shrine)) { Reply(peer, 0, ShrineBusyMessage); return; }
            ZDO character = FindCharacter(peer);
            // Confirms the placed shrine and the caller's distance, and gives the world-space
            // return point that FindLatest checks for occupation.
            if (!TryDestination(character, shrine, out var point, out _, out var message)) { Reply(peer, 0, message); return; }
            ZDO tomb = FindLatest(character, point, out message);
            if (tomb == null) { Reply(peer, 0, message); return; }
            if (IsReserved(tomb.m_uid)) { Reply(peer, 0, ShrineBusyMessage); return; }
            // Fee settings are read from config each time. A positive price requires the item
            // prefab to exist, and a price of 0 skips the lookup.
            string name = RavenstoneShrinePlugin.Instance.FeePrefab.Value.Trim();
            int price = RavenstoneShrinePlugin.Instance.FeeAmount.Value;
            if (price > 0 && !FindItem(name)) { Reply(peer, 0, "The shrine's payment item is unavailable."); return; }
            // The quote is valid for 10 seconds. The token is pre-incremented, so it is never 0.
            var quote = new Quote { Token = ++nextQuote, Shrine = shrine, Tomb = tomb.m_uid, Character = character.m_uid,
                Expires = Time.realtimeSinceStartup + 10f, Item = name, Price = price };
            Quotes[uid] = quote;
            // Host input is processed locally; clients still validate in the quote handler.
            if (peer == null) Pay(quote.Token, name, price, null);
            else peer.m_rpc.Invoke(QuoteRpc, quote.Token, name, price);
        }

        /// <summary>
        /// Returns null when ObjectDB is not loaded, when the name is unknown, or when the prefab
        /// has no ItemDrop.
        /// </summary>
        private static ItemDrop FindItem(string name)
        {
            var prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
            return prefab ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Fails with the default message unless the ZDO has the shrine prefab hash and the Placed
        /// flag, its prefab has a return-point marker, and the character stands within 5 m of that
        /// point, which is 25 in squared form.
        /// </summary>
        private static bool TryDestination(ZDO character, ZDOID id, out Vector3 point, out Quaternion rotation, out string message)
        {
            point = default;
            rotation = default;
            message = "Move closer to an active shrine.";
            if (character == null || !ZNetScene.instance) return false;
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || zdo.GetPrefab() != RavenstoneShrinePlugin.ShrineHash || !zdo.GetBool(RavenstoneShrinePlugin.Placed)) return false;
            return TryGetReturnPoint(zdo, out point, out rotation) &&
                   (character.GetPosition() - point).sqrMagnitude <= UseRange * UseRange;
        }

        /// <summary>
        /// The marker's local offset is scaled by the prefab root's localScale and rotated by the
        /// shrine's live rotation. For example, a shrine at (10,0,10) with no rotation, scale
        /// (2,2,2) and a marker at (0,0,1) gives a point of (10,0,12).
        /// </summary>
        private static bool TryGetReturnPoint(ZDO shrine, out Vector3 point, out Quaternion rotation)
        {
            point = default;
            rotation = default;
            var prefab = ZNetScene.instance.GetPrefab(shrine.GetPrefab());
            var marker = prefab ? prefab.transform.Find("returnpoint") : null;
            if (!marker) return false;
            rotation = shrine.GetRotation();
            point = shrine.GetPosition() + rotation * Vector3.Scale(prefab.transform.localScale, marker.localPosition);
            // The final facing combines the shrine's world rotation with the marker's own local
            // rotation.
            rotation *= marker.localRotation;
            return true;
        }

        /// <summary>
        /// The caller supplies a list to reuse as scratch space, and it is always cleared before
        /// returning. The result is the first tombstone within 1 m of the point that still holds
        /// items.
        /// </summary>
        internal static ZDO FindGraveAtReturnPoint(Vector3 point, List<ZDO> candidates)
        {
            ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(point), ReturnPointSectors, candidates, null);
            ZDO occupied = null;
            foreach (var candidate in candidates)
            {
                if (!IsAtReturnPoint(candidate, point)) continue;
                var candidatePrefab = ZNetScene.instance.GetPrefab(candidate.GetPrefab());
                if (!candidatePrefab || !candidatePrefab.GetComponent<TombStone>() || !IsNonEmpty(candidate)) continue;
                occupied = candidate;
                break;
            }
            candidates.Clear();
            return occupied;
        }

        /// <summary>
        /// Within 1 m of the point, compared as a squared distance below 1.
        /// </summary>
        internal static bool IsAtReturnPoint(ZDO tomb, Vector3 point) => (tomb.GetPosition() - point).sqrMagnitude < 1f;

        /// <summary>
        /// Reads the serialized tomb inventory without building it. At least 6 bytes are required.
        /// A leading int of 108 or more is followed by a ushort item count; otherwise an int count
        /// follows and needs at least 8 bytes. For example, 6 bytes with a leading int of 50 give
        /// false.
        /// </summary>
        internal static bool IsNonEmpty(ZDO tomb)
        {
            var bytes = tomb.GetByteArray(ZDOVars.s_items);
            if (bytes == null || bytes.Length < 6) return false;
            var package = new ZPackage(bytes);
            int first = package.ReadInt();
            if (first >= 108) return package.ReadUShort() > 0;
            return bytes.Length >= 8 && package.ReadInt() > 0;
        }

        /// <summary>
        /// Scans every ZDO of the player's tombstone prefab and picks the non-empty, not yet
        /// summoned one owned by this player id with the latest time of death; on a tie the first
        /// one seen is kept.
        /// </summary>
        private static ZDO FindLatest(ZDO character, Vector3 point, out string message)
        {
            message = "You have no remaining gravestones to call.";
            var playerPrefab = ZNetScene.instance.GetPrefab(character.GetPrefab());
            var tomb = TombPrefab(playerPrefab.GetComponent<Player>());
            long playerID = character.GetLong(ZDOVars.s_playerID);
            if (!tomb || playerID == 0) return null;
            var all = new List<ZDO>();
            int cursor = 0;
            // The iterative getter is called again until it reports that the scan is complete.
            while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(tomb.name, all, ref cursor)) { }
            ZDO best = null;
            long bestTime = long.MinValue;
            foreach (var candidate in all)
            {
                if (!IsNonEmpty(candidate)) continue;
                // Any non-empty grave at the return point, whoever owns it, blocks the call. This
                // check runs before the ownership filter for that reason.
                if (IsAtReturnPoint(candidate, point))
                {
                    message = "Clear the gravestone at the shrine first.";
                    return null;
                }
                if (candidate.GetLong(ZDOVars.s_owner) != playerID || candidate.GetBool(Summoned)) continue;
                long time = candidate.GetLong(ZDOVars.s_timeOfDeath);
                if (best == null || time > bestTime) { best = candidate; bestTime = time; }
            }
            // Only the chosen grave is checked for movability. If it is in use, the call fails
            // instead of falling back to an older grave.
            if (best != null && !CanMoveGrave(best)) { message = GraveInUseMessage; return null; }
            return best;
        }

        /// <summary>
        /// Movable only when the ZDO has no owner or is owned by this process, its in-use flag is
        /// 0, and any live container here is not open.
        /// </summary>
        private static bool CanMoveGrave(ZDO grave)
        {
            long owner = grave.GetOwner();
            if (owner != 0 && owner != ZNet.GetUID() || grave.GetInt(ZDOVars.s_inUse) != 0) return false;
            var view = ZNetScene.instance.FindInstance(grave);
            var container = view ? view.GetComponent<Container>() : null;
            return !container || !container.IsInUse();
        }

        /// <summary>
        /// Runs on the paying client, or on the host. It gathers stacks whose drop prefab name
        /// matches the fee item and takes only what is still needed from each. For example, a price
        /// of 5 with stacks of 3 and 4 takes 3 and then 2.
        /// </summary>
        private static void Pay(long token, string item, int price, ZRpc server)
        {
            bool ok = false;
            var player = Player.m_localPlayer;
            if (Time.realtimeSinceStartup <= waitingUntil && waitingUntil > 0f && payment == null && player && !player.IsDead())
            {
                var offeringItem = price > 0 ? FindItem(item) : null;
                // A negative price never pays. A positive price also needs the item to exist
                // locally.
                if (price >= 0 && (price == 0 || offeringItem))
                {
                    var inventory = player.GetInventory();
                    var removeStacks = new List<ItemDrop.ItemData>();
                    var removeItems = new List<ItemDrop.ItemData>();
                    int remaining = price;
                    foreach (var stack in inventory.GetAllItems())
                    {
                        if (remaining == 0) break;
                        if (!stack.m_dropPrefab || Utils.GetPrefabName(stack.m_dropPrefab) != item) continue;
                        var clone = stack.Clone();
                        // Clones record the amounts taken so that Refund can give back exactly
                        // those counts.
                        clone.m_stack = Mathf.Min(remaining, stack.m_stack);
                        removeItems.Add(stack); removeStacks.Add(clone); remaining -= clone.m_stack;
                    }
                    if (remaining == 0)
                    {
                        // Items are removed only after the whole fee is found, so an inventory
                        // that falls short is left untouched and the answer is paid=false.
                        for (int i = 0; i < removeItems.Count; i++) inventory.RemoveItem(removeItems[i], removeStacks[i].m_stack);
                        payment = new Payment { Token = token, Player = player, Stacks = removeStacks };
                        ok = true;
                    }
                }
            }
            // Commit is always sent, paid or not, so that the server drops the quote and answers
            // with a Result.
            if (server == null) Commit(null, token, ok); else server.Invoke(CommitRpc, token, ok);
        }

        /// <summary>
        /// Server side of the payment answer. It re-runs every check from Begin against the stored
        /// quote before moving anything.
        /// </summary>
        private static void Commit(ZNetPeer peer, long token, bool paid)
        {
            long uid = peer != null ? peer.m_uid : ZNet.GetUID();
            if (!Quotes.TryGetValue(uid, out var quote) || quote.Token != token)
            {
                // A token that does not match the current quote is ignored without a reply if a
                // summon with that token is already running, which covers a repeated commit.
                // Otherwise the caller is told the request expired.
                foreach (var summon in SummonsInProgress.Values) if (summon.Token == token) return;
                Reply(peer, token, "The shrine request expired.");
                return;
            }
            // The quote is removed before any further checks, so each token can commit at most
            // once.
            Quotes.Remove(uid);
            if (!paid) { Reply(peer, token, quote.Price > 0 ? "Offering required: " + quote.Price + " x " + quote.Item + "." : "Recovery cancelled."); return; }
            ZDO character = FindCharacter(peer);
            // The caller must still be the same character ZDO as when quoted, and the 10 second
            // deadline must not have passed.
            if (character == null || character.m_uid != quote.Character || Time.realtimeSinceStartup > quote.Expires)
            { Reply(peer, token, "The shrine request expired."); return; }
            if (!TryDestination(character, quote.Shrine, out var point, out var rotation, out var message))
            { Reply(peer, token, message); return; }
            ZDO tomb = FindLatest(character, point, out message);
            // The latest grave is looked up again and must be the same tomb that was quoted.
            if (tomb == null || tomb.m_uid != quote.Tomb) { Reply(peer, token, tomb == null ? message : "Your latest gravestone changed. Try again."); return; }
            if (SummonsInProgress.ContainsKey(quote.Shrine) || IsReserved(tomb.m_uid)) { Reply(peer, token, ShrineBusyMessage); return; }
            var shrinePrefab = ZNetScene.instance.GetPrefab(RavenstoneShrinePlugin.ShrineHash);
            // Without the shrine prefab or its FireEnchant child, the summon completes at once
            // with no effect delay.
            if (!shrinePrefab || !shrinePrefab.transform.Find("FireEnchant")) { CompleteSummon(peer, quote, tomb, point, rotation); return; }
            // Reserving the shrine here blocks Begin, Commit and Dismantle for it until the
            // delayed finish removes the entry.
            SummonsInProgress.Add(quote.Shrine, quote);
            RavenstoneShrinePlugin.Instance.StartCoroutine(FinishSummonAfterEffect(peer, quote));
            BeginSummonEffect(peer, quote.Shrine, point);
        }

        /// <summary>
        /// Finishes a delayed summon 0.85 s after the effect starts. The reservation is released
        /// before the checks, so any failure also frees the shrine.
        /// </summary>
        private static IEnumerator FinishSummonAfterEffect(ZNetPeer peer, Quote quote)
        {
            yield return new WaitForSeconds(0.85f);
            // Proceeds only if this exact quote still holds the reservation; otherwise the
            // coroutine stops without a reply.
            if (!SummonsInProgress.TryGetValue(quote.Shrine, out var current) || current != quote) yield break;
            SummonsInProgress.Remove(quote.Shrine);
            if (!ZNet.instance || !ZNet.instance.IsServer() || peer != null && !Active(peer, peer.m_rpc)) yield break;
            var character = FindCharacter(peer);
            if (character == null || character.m_uid != quote.Character)
            { Reply(peer, quote.Token, "The shrine request expired."); yield break; }
            if (!TryDestination(character, quote.Shrine, out var point, out var rotation, out var error))
            { Reply(peer, quote.Token, error); yield break; }
            // Another grave may have been moved onto the return point during the delay.
            if (FindGraveAtReturnPoint(point, new List<ZDO>()) != null)
            { Reply(peer, quote.Token, "Clear the gravestone at the shrine first."); yield break; }
            var grave = ZDOMan.instance.GetZDO(quote.Tomb);
            if (grave == null || grave.GetLong(ZDOVars.s_owner) != character.GetLong(ZDOVars.s_playerID) ||
                grave.GetBool(Summoned) || !IsNonEmpty(grave))
            { Reply(peer, quote.Token, "Your latest gravestone changed. Try again."); yield break; }
            if (!CanMoveGrave(grave)) { Reply(peer, quote.Token, GraveInUseMessage); yield break; }
            CompleteSummon(peer, quote, grave, point, rotation);
        }

        /// <summary>
        /// An empty message tells Result that the summon succeeded. The caller then gets an updated
        /// map-pin snapshot.
        /// </summary>
        private static void CompleteSummon(ZNetPeer peer, Quote quote, ZDO tomb, Vector3 point, Quaternion rotation)
        {
            Summon(tomb, point, rotation);
            Reply(peer, quote.Token, "");
            SendMapPins(peer);
        }

        /// <summary>
        /// Plays the effect locally and sends it to the requester and to every ready peer whose
        /// reference position is within 80 m of the return point.
        /// </summary>
        private static void BeginSummonEffect(ZNetPeer requester, ZDOID shrine, Vector3 point)
        {
            ShrinePresentation.PlaySummonEffect(shrine);
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.IsReady() && (peer == requester || (peer.GetRefPos() - point).sqrMagnitude <= 80f * 80f))
                    peer.m_rpc.Invoke(SummonEffectRpc, shrine);
            }
        }

        /// <summary>
        /// A linear scan over the running summons.
        /// </summary>
        private static bool IsReserved(ZDOID tomb)
        {
            foreach (var quote in SummonsInProgress.Values) if (quote.Tomb == tomb) return true;
            return false;
        }

        /// <summary>
        /// Takes server ownership of the grave, records a pin origin if none exists, registers the
        /// grave for map pins and, when ReturnSeconds is positive, schedules a return before moving
        /// the grave to the altar.
        /// </summary>
        private static void Summon(ZDO tomb, Vector3 point, Quaternion rotation)
        {
            tomb.SetOwner(ZNet.GetUID());
            // The origin falls back from the stored spawn point to the current position, and is
            // never overwritten on later summons.
            if (!tomb.GetVec3(PinOrigin, out _))
                tomb.Set(PinOrigin, tomb.GetVec3(ZDOVars.s_spawnPoint, tomb.GetPosition()));
            MapGraves.Add(tomb.m_uid);
            int seconds = RavenstoneShrinePlugin.Instance.ReturnSeconds.Value;
            if (seconds > 0)
            {
                tomb.Set(OriginPosition, tomb.GetPosition());
                tomb.Set(OriginRotation, tomb.GetRotation());
                // The int seconds value is multiplied by the long TicksPerSecond, so the product
                // is long. For example, 300 s gives a deadline of now plus 3,000,000,000 ticks.
                tomb.Set(ReturnDeadline, ZNet.instance.GetTime().Ticks + seconds * TimeSpan.TicksPerSecond);
                PendingReturns.Add(tomb.m_uid);
            }
            tomb.Set(AltarRotation, rotation);
            tomb.Set(Summoned, true);
            tomb.Set(SummonedAt, ZNet.instance.GetTime().Ticks);
            MoveOwned(tomb, point, rotation);
        }

        /// <summary>
        /// A deadline of 0 or less means no return is scheduled.
        /// </summary>
        internal static bool IsExpired(ZDO tomb)
        {
            long deadline = tomb.GetLong(ReturnDeadline);
            return deadline > 0 && ZNet.instance && ZNet.instance.GetTime().Ticks >= deadline;
        }

        /// <summary>
        /// Runs on the server at most once per second. It keeps summoned graves at their altar,
        /// returns expired graves it owns or can claim, and asks the owning peer to return graves
        /// held by someone else.
        /// </summary>
        internal static void CheckReturns()
        {
            if (!ZNet.instance || !ZNet.instance.IsServer() || ZDOMan.instance == null || !ZNetScene.instance || !ZoneSystem.instance ||
                Time.realtimeSinceStartup < nextReturnCheck) return;
            nextReturnCheck = Time.realtimeSinceStartup + 1f;
            // On the first pass, every stored ZDO with a positive return deadline is added, which
            // restores returns scheduled before a restart.
            if (!returnsLoaded)
            {
                foreach (ZDOID zdoid in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Long, ReturnDeadline))
                {
                    ZDO scheduled = ZDOMan.instance.GetZDO(zdoid);
                    if (scheduled != null && scheduled.GetLong(ReturnDeadline) > 0) PendingReturns.Add(zdoid);
                }
                returnsLoaded = true;
            }
            // Altar repair runs on every pass, even when no returns are pending.
            RepairAltarPositions();
            if (PendingReturns.Count == 0) return;
            // Ids whose ZDO is gone or whose deadline was cleared are pruned before the loop,
            // because the set cannot change during the foreach.
            PendingReturns.RemoveWhere(id => { ZDO z = ZDOMan.instance.GetZDO(id); return z == null || z.GetLong(ReturnDeadline) <= 0; });
            foreach (ZDOID zdoid in PendingReturns)
            {
                ZDO tomb = ZDOMan.instance.GetZDO(zdoid);
                if (!IsExpired(tomb) || !IsNonEmpty(tomb)) continue;
                long deadline = tomb.GetLong(ReturnDeadline);
                long owner = tomb.GetOwner();
                // An unowned grave or one owned by the server is claimed and moved here. Otherwise
                // the owning peer receives the deadline so it can confirm the schedule has not
                // changed.
                if (owner == 0 || owner == ZNet.GetUID())
                {
                    if (!tomb.IsOwner()) tomb.SetOwner(ZNet.GetUID());
                    TryReturnOwned(tomb, deadline);
                }
                else
                {
                    var peer = ZNet.instance.GetPeer(owner);
                    if (peer != null && peer.IsReady()) peer.m_rpc.Invoke(ReturnExpiredRpc, zdoid, deadline);
                }
            }
        }

        /// <summary>
        /// Only the ZDO owner acts, and only if the deadline matches the one sent, so a repeated or
        /// stale request does nothing once the first return has cleared it. An open container
        /// postpones the return to a later check.
        /// </summary>
        private static void TryReturnOwned(ZDO tomb, long deadline)
        {
            if (tomb == null || !tomb.IsOwner() || deadline <= 0 ||
                tomb.GetLong(ReturnDeadline) != deadline || !tomb.GetBool(Summoned) || !IsNonEmpty(tomb)) return;
            var view = ZNetScene.instance.FindInstance(tomb);
            var container = view ? view.GetComponent<Container>() : null;
            if (container && container.IsInUse()) return;
            var point = tomb.GetVec3(OriginPosition, tomb.GetPosition());
            var rotation = tomb.GetQuaternion(OriginRotation, tomb.GetRotation());
            // Clearing the deadline and the Summoned flags lets the next prunes drop the grave
            // from PendingReturns and MapGraves.
            tomb.Set(ReturnDeadline, 0L);
            tomb.Set(Summoned, false);
            tomb.Set(SummonedAt, 0L);
            MoveOwned(tomb, point, rotation);
        }

        /// <summary>
        /// The altar pose is the spawn point written by MoveOwned together with the stored altar
        /// rotation. It applies only while the grave is marked summoned with a positive SummonedAt.
        /// </summary>
        internal static bool TryGetAltarPose(ZDO tomb, out Vector3 position, out Quaternion rotation)
        {
            position = default;
            rotation = default;
            if (!tomb.GetBool(Summoned) || tomb.GetLong(SummonedAt) <= 0 || !tomb.GetVec3(ZDOVars.s_spawnPoint, out position)) return false;
            rotation = tomb.GetQuaternion(AltarRotation, tomb.GetRotation());
            return true;
        }

        /// <summary>
        /// Moves each summoned grave that this process owns or can claim back to its altar pose. A
        /// grave is moved only when it has drifted more than 5 cm, which is a squared distance of
        /// 0.0025.
        /// </summary>
        private static void RepairAltarPositions()
        {
            PrepareMapGraves();
            foreach (ZDOID id in MapGraves)
            {
                ZDO tomb = ZDOMan.instance.GetZDO(id);
                // Graves owned by another peer are left alone.
                if (tomb == null || tomb.HasOwner() && !tomb.IsOwner() || !TryGetAltarPose(tomb, out var point, out var rotation) ||
                    (tomb.GetPosition() - point).sqrMagnitude <= 0.0025f) continue;
                if (!tomb.IsOwner()) tomb.SetOwner(ZNet.GetUID());
                MoveOwned(tomb, point, rotation);
            }
        }

        /// <summary>
        /// Writes the spawn point, zeroed velocities, rotation and position to the ZDO, then snaps
        /// any live object through ShrineGraveAnchor. The spawn point written here is what
        /// TryGetAltarPose later reads.
        /// </summary>
        private static void MoveOwned(ZDO tomb, Vector3 point, Quaternion rotation)
        {
            tomb.Set(ZDOVars.s_spawnPoint, point);
            // Zero any physics velocity so that authoritative writes do not keep
            // relaunching the gravestone.
            tomb.Set(ZDOVars.s_velHash, Vector3.zero);
            tomb.Set(ZDOVars.s_bodyVelHash, Vector3.zero);
            tomb.Set(ZDOVars.s_bodyAVelHash, Vector3.zero);
            tomb.SetRotation(rotation);
            tomb.SetPosition(point);
            var view = ZNetScene.instance.FindInstance(tomb);
            if (view)
            {
                ShrineGraveAnchor.Place(view.transform, view.GetComponent<Rigidbody>(), point, rotation);
                view.GetComponent<ShrineGraveAnchor>()?.Refresh();
            }
            // Sends the ZDO at once so that clients see the new pose without waiting for normal
            // sync.
            ZDOMan.instance.ForceSendZDO(tomb.m_uid);
        }

        /// <summary>
        /// The host builds its snapshot locally; a client asks the server, which throttles the
        /// request.
        /// </summary>
        internal static void RequestMapPins()
        {
            if (!ZNet.instance || !Player.m_localPlayer) return;
            if (ZNet.instance.IsServer()) SendMapPins(null);
            else ZNet.instance.GetServerRPC()?.Invoke(MapPinsRequestRpc);
        }

        /// <summary>
        /// Builds one record for each summoned, non-empty grave owned by this player id: its
        /// origin, taken from PinOrigin or else OriginPosition, its current position and its time
        /// of death. Records are written back to back with no leading count.
        /// </summary>
        private static void SendMapPins(ZNetPeer peer)
        {
            var character = FindCharacter(peer);
            if (character == null) return;
            long playerID = character.GetLong(ZDOVars.s_playerID);
            if (playerID == 0) return;
            PrepareMapGraves();
            var snapshot = new ZPackage();
            foreach (ZDOID id in MapGraves)
            {
                ZDO tomb = ZDOMan.instance.GetZDO(id);
                // Graves with neither origin key are left out of the snapshot.
                if (tomb.GetLong(ZDOVars.s_owner) != playerID || !IsNonEmpty(tomb) ||
                    !tomb.GetVec3(PinOrigin, out var origin) && !tomb.GetVec3(OriginPosition, out origin)) continue;
                snapshot.Write(origin);
                snapshot.Write(tomb.GetPosition());
                snapshot.Write(tomb.GetLong(ZDOVars.s_timeOfDeath));
            }
            if (peer == null) ShrineMapPins.Apply(snapshot);
            else peer.m_rpc.Invoke(MapPinsSnapshotRpc, snapshot);
        }

        /// <summary>
        /// Fills MapGraves once from stored ZDO data, then on every call drops ids whose ZDO is
        /// gone, is no longer marked summoned, or has a SummonedAt of 0.
        /// </summary>
        private static void PrepareMapGraves()
        {
            if (!mapGravesLoaded)
            {
                foreach (ZDOID id in ZDOExtraData.GetAllZDOIDsWithHash(ZDOExtraData.Type.Long, SummonedAt)) MapGraves.Add(id);
                mapGravesLoaded = true;
            }
            MapGraves.RemoveWhere(id => { ZDO z = ZDOMan.instance.GetZDO(id); return z == null || !z.GetBool(Summoned) || z.GetLong(SummonedAt) == 0; });
        }

        /// <summary>
        /// Gives the time left before an automatic return, as a localized label, or null when no
        /// return is scheduled.
        /// </summary>
        internal static string Countdown(ZDO tomb)
        {
            if (tomb == null || !ZNet.instance) return null;
            long deadline = tomb.GetLong(ReturnDeadline);
            if (deadline <= 0) return null;
            long remaining = Math.Max(0L, deadline - ZNet.instance.GetTime().Ticks);
            // Remaining ticks are rounded up to whole seconds. For example, 1.2 s shows as 00:02
            // and 3725 s shows as 01:02:05; a passed deadline shows 00:00.
            long seconds = (remaining + TimeSpan.TicksPerSecond - 1) / TimeSpan.TicksPerSecond;
            string time = seconds >= 3600
                ? $"{seconds / 3600:00}:{seconds / 60 % 60:00}:{seconds % 60:00}"
                : $"{seconds / 60:00}:{seconds % 60:00}";
            string label = Localization.instance?.GetSelectedLanguage() switch
            {
                "Portuguese_Brazilian" => "Retorno em",
                "German" => "Rückkehr in",
                "Italian" => "Ritorno tra",
                "Russian" => "Возврат через",
                "Spanish" => "Regresa en",
                "French" => "Retour dans",
                _ => "Returns in"
            };
            return label + " " + time;
        }

        /// <summary>
        /// The host handles its own result directly; a remote peer gets it by RPC.
        /// </summary>
        private static void Reply(ZNetPeer peer, long token, string message)
        {
            if (peer == null) Result(token, message);
            else peer.m_rpc.Invoke(ResultRpc, token, message);
        }

        /// <summary>
        /// Turns a server answer into a message and settles the pending payment.
        /// </summary>
        private static void Result(long token, string message)
        {
            if (token == NoticeToken) { Show(message); return; }
            // A result for a different payment is ignored, except for token 0, which ends the wait
            // window but leaves the pending payment unrefunded.
            if (payment != null && payment.Token != token && token != 0) return;
            if (payment != null && payment.Token == token)
            {
                var completed = payment;
                payment = null;
                // Any non-empty message means failure, so the fee taken for this token is
                // returned.
                if (message.Length > 0 && completed.Player) Refund(completed);
            }
            waitingUntil = 0f;
            Show(message.Length == 0 ? "Your gravestone has been called." : message);
        }

        /// <summary>
        /// Gives back each taken amount. Whatever does not fit in the inventory is dropped 1 m
        /// above the player.
        /// </summary>
        private static void Refund(Payment completed)
        {
            var inventory = completed.Player.GetInventory();
            foreach (var stack in completed.Stacks)
            {
                // CanAddItem is checked first, and AddItem's result is checked as well, before
                // falling back to dropping the stack.
                if (!inventory.CanAddItem(stack) || !inventory.AddItem(stack))
                    ItemDrop.DropItem(stack, stack.m_stack, completed.Player.transform.position + Vector3.up, Quaternion.identity);
            }
        }

        /// <summary>
        /// Non-admins get a message at once; the server repeats its own admin check.
        /// </summary>
        internal static void RequestDismantle(WearNTear shrine, bool blockDrop)
        {
            if (!RavenstoneShrinePlugin.IsLocalAdmin)
            {
                Show("Only server administrators can dismantle the shrine.");
                return;
            }
            var view = shrine.GetComponent<ZNetView>();
            if (!view || !view.IsValid()) return;
            var id = view.GetZDO().m_uid;
            if (ZNet.instance.IsServer()) Dismantle(null, id, blockDrop);
            else ZNet.instance.GetServerRPC()?.Invoke(DismantleRpc, id, blockDrop);
        }

        /// <summary>
        /// Runs on the server. An admin character within 8 m may destroy the shrine only when no
        /// summon is running for it and no non-empty grave sits at its return point.
        /// </summary>
        private static void Dismantle(ZNetPeer peer, ZDOID id, bool blockDrop)
        {
            if (!ZNet.instance || !ZNet.instance.IsServer()) return;
            // A remote caller must be an active peer whose host name the server lists as an admin.
            if (peer != null && (!Active(peer, peer.m_rpc) || !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))) return;
            var character = FindCharacter(peer);
            var zdo = ZDOMan.instance?.GetZDO(id);
            if (character == null || zdo == null || zdo.GetPrefab() != RavenstoneShrinePlugin.ShrineHash ||
                (character.GetPosition() - zdo.GetPosition()).sqrMagnitude > DismantleRange * DismantleRange) return;
            if (SummonsInProgress.ContainsKey(id)) { Reply(peer, NoticeToken, ShrineBusyMessage); return; }
            if (ZoneSystem.instance && TryGetReturnPoint(zdo, out var returnPoint, out _) && FindGraveAtReturnPoint(returnPoint, new List<ZDO>()) != null)
            { Reply(peer, NoticeToken, "Empty the gravestone or wait for it to return before dismantling the shrine."); return; }
            // A shrine whose health is already 0 or less is left alone.
            if (zdo.GetFloat(ZDOVars.s_health, 1) <= 0f) return;
            var zNetScene = ZNetScene.instance;
            var view = zNetScene.FindInstance(zdo);
            // A shrine that is not loaded here is instantiated from its ZDO so that its WearNTear
            // can be destroyed.
            var gameObject = view ? view.gameObject : CreateExistingObject(zNetScene, zdo);
            if (!gameObject) return;
            view = gameObject.GetComponent<ZNetView>();
            var piece = gameObject.GetComponent<Piece>();
            var wearNTear = gameObject.GetComponent<WearNTear>();
            if (!view || !view.IsValid() || !piece || !wearNTear || !piece.m_canBeRemoved || !piece.CanBeRemoved()) return;
            // Server ownership is taken before the destroy call; blockDrop is passed through
            // unchanged.
            zdo.SetOwner(ZNet.GetUID());
            DestroyShrine(wearNTear, null, blockDrop);
        }

        /// <summary>
        /// Admin-only. On a client, the new shrine ZDO is sent first and the server then confirms
        /// it.
        /// </summary>
        internal static void RegisterPlacement(ZDOID id)
        {
            if (!ZNet.instance || !RavenstoneShrinePlugin.IsLocalAdmin) return;
            if (ZNet.instance.IsServer())
            {
                RavenstoneShrinePlugin.Instance.StartCoroutine(ConfirmPlacement(null, id));
                return;
            }
            // Sends the shrine ZDO right away so the server has a better chance of seeing it
            // within its 5 second window.
            ZDOMan.instance.ForceSendZDO(id);
            ZNet.instance.GetServerRPC()?.Invoke(PlacementRpc, id);
        }

        /// <summary>
        /// Polls once per frame for up to 5 s, waiting for the shrine ZDO and the caller's
        /// character to exist on the server. It stops early if the ZDO is not a shrine or is
        /// already placed.
        /// </summary>
        private static IEnumerator ConfirmPlacement(ZNetPeer peer, ZDOID id)
        {
            float deadline = Time.realtimeSinceStartup + 5f;
            while (ZNet.instance && ZNet.instance.IsServer() && Time.realtimeSinceStartup < deadline)
            {
                if (peer != null && (!Active(peer, peer.m_rpc) || !ZNet.instance.IsAdmin(peer.m_socket.GetHostName()))) yield break;
                ZDO character = FindCharacter(peer);
                ZDO shrine = ZDOMan.instance?.GetZDO(id);
                if (character != null && shrine != null)
                {
                    long player = character.GetLong(ZDOVars.s_playerID);
                    if (shrine.GetPrefab() != RavenstoneShrinePlugin.ShrineHash || shrine.GetBool(RavenstoneShrinePlugin.Placed)) yield break;
                    // The caller must be the shrine's creator by player id, must own the shrine
                    // ZDO through the same uid as their character, and must stand within 15 m.
                    if (player != 0 && shrine.GetLong(ZDOVars.s_creator) == player && shrine.GetOwner() == character.GetOwner() &&
                        (character.GetPosition() - shrine.GetPosition()).sqrMagnitude <= 15f * 15f)
                    {
                        shrine.SetOwner(ZNet.GetUID());
                        shrine.Set(RavenstoneShrinePlugin.Placed, true);
                        ZDOMan.instance.ForceSendZDO(id);
                        yield break;
                    }
                }
                yield return null;
            }
        }

        /// <summary>
        /// Messages are translated and shown centred, and only when a local player exists.
        /// </summary>
        private static void Show(string text)
        {
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, ShrineMessages.Translate(text));
        }
    }
}
