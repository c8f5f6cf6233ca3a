// The start. HeavyScrap is a plug-in that the mod loader creates inside the running game; neither
// runs here, so this plays their part with the stand-ins in stubs/: ModMenu listed as loaded, the
// plug-in added to a GameObject, a hosted network, the game's managers, a floor, the hotbar and the
// local player; then frames at 60 a second for a few seconds, the log printed as it goes.
using BepInEx;
using BepInEx.Bootstrap;
using GameNetcodeStuff;
using HeavyScrap;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

public static class Game
{
    public const int RoomLayer = 8, CollidersLayer = 11;

    public class World
    {
        public NetworkManager Network;
        public StartOfRound Round;
        public RoundManager Rounds;
        public PlayerControllerB[] Players;
        public PlayerControllerB Me;   // the local player
    }

    // The game as far as a round needs it, hosted by player 0, or joined as a client when host is false.
    public static World Start(bool modMenu = true, bool host = true)
    {
        StandIn.Reset();
        if (modMenu) Chainloader.PluginInfos[MenuHooks.ModMenuGuid] = new PluginInfo();
        new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        var w = new World { Network = new GameObject("NetworkManager").AddComponent<NetworkManager>() };
        if (host) w.Network.StartHost();
        else { w.Network.LocalClientId = 1; w.Network.StartClient(); }
        var gnm = new GameObject("GameNetworkManager").AddComponent<GameNetworkManager>();
        StandIn.Frame();

        var floor = new GameObject("Floor") { layer = RoomLayer }.AddComponent<BoxCollider>();
        floor.size = new Vector3(200f, 1f, 200f);
        floor.center = new Vector3(0f, -0.5f, 0f);

        w.Players = new PlayerControllerB[4];
        for (int i = 0; i < 4; i++)
        {
            var p = new GameObject("Player " + i).AddComponent<PlayerControllerB>();
            p.playerClientId = (ulong)i;
            p.playerUsername = "Player " + i;
            p.isPlayerControlled = false;
            p.thisController = p.gameObject.AddComponent<CharacterController>();
            p.playerBodyAnimator = p.gameObject.AddComponent<Animator>();
            w.Players[i] = p;
        }
        int mine = host ? 0 : 1;
        w.Players[mine].isPlayerControlled = true;
        w.Players[mine].actualClientId = w.Network.LocalClientId;
        gnm.localPlayerController = w.Me = w.Players[mine];

        w.Round = new GameObject("StartOfRound").AddComponent<StartOfRound>();
        w.Round.allPlayerScripts = w.Players;
        w.Round.ClientPlayerList[w.Network.LocalClientId] = mine;
        w.Round.collidersAndRoomMask = 1 << RoomLayer | 1 << CollidersLayer;
        w.Round.elevatorTransform = new GameObject("Elevator").transform;
        w.Rounds = new GameObject("RoundManager").AddComponent<RoundManager>();

        var hud = new GameObject("HUDManager").AddComponent<HUDManager>();
        var canvas = new GameObject("Canvas").AddComponent<Canvas>();
        hud.itemSlotIconFrames = new Image[4];
        for (int i = 0; i < 4; i++)
        {
            var slot = new GameObject("Slot " + i).AddComponent<Image>();
            slot.transform.SetParent(canvas.transform);
            slot.transform.position = new Vector3(960f + (i - 1.5f) * 70f, 60f, 0f);
            slot.gameObject.AddComponent<RectTransform>().sizeDelta = new Vector2(60f, 60f);
            hud.itemSlotIconFrames[i] = slot;
        }
        StandIn.Frame();
        return w;
    }

    public static int Main()
    {
        var w = Start();
        StandIn.Frames(3f);
        System.Console.WriteLine($"{Time.time:F1} s played; {w.Round.allItemsList.itemsList.Count} item(s) in the list.");
        return 0;
    }
}
