// Stand-in for the game's own types, which can't be had here. The game is not rebuilt: these hold
// the members the plug-in and GameSession use, and the methods the plug-in patches by name.
using System;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public ulong actualClientId;
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public string playerUsername;
        public bool inTerminalMenu;
    }
}

public class Item : ScriptableObject
{
    public string itemName;
    public bool isScrap;
}

public class GrabbableObject : NetworkBehaviour
{
    public Item itemProperties;
    public int scrapValue;
    public bool isHeld;
    public bool isPocketed;
    public PlayerControllerB playerHeldBy;
    public bool isHeldByEnemy;
    public bool deactivated;
    public bool itemUsedUp;
    public bool isInShipRoom;
}

public class RagdollGrabbableObject : GrabbableObject { }

public class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance;
    public bool inShipPhase = true;
    public Collider shipInnerRoomBounds;
    public PlayerControllerB[] allPlayerScripts;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public TerminalNode specialKeywordResult;
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords;
}

public class Terminal : NetworkBehaviour
{
    public int groupCredits;
    public int numberOfItemsInDropship;
    public TMP_InputField screenText;
    /// <summary>How many characters the player typed after the screen's text.</summary>
    public int textAdded;
    public TerminalNode currentNode;
    public TerminalNodesList terminalNodes = ScriptableObject.CreateInstance<TerminalNodesList>();

    public Terminal()
    {
        var other = ScriptableObject.CreateInstance<TerminalKeyword>();
        other.word = "other";
        other.specialKeywordResult = Node("Other commands:\n\n>VIEW MONITOR\nTo toggle on and off the main monitor's map cam.\n\n");
        terminalNodes.allKeywords = new[] { other };
    }

    private static TerminalNode Node(string text)
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.displayText = text;
        node.clearPreviousText = true;
        return node;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    /// <summary>The game's parser: the first typed word against the terminal's keywords.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string typed = screenText.text.Substring(screenText.text.Length - textAdded).Trim();
        string word = typed.Split(' ')[0].ToLowerInvariant();
        foreach (TerminalKeyword k in terminalNodes.allKeywords)
        {
            if (k.word == word) return k.specialKeywordResult;
        }
        return Node($"[There was no action supplied with the word \"{typed}\".]\n\n");
    }

    /// <summary>What the game does when the player presses Enter.</summary>
    public void OnSubmit()
    {
        LoadNewNode(ParsePlayerSentence());
        textAdded = 0;
    }

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        screenText.text = node.clearPreviousText ? node.displayText : screenText.text + node.displayText;
        // Printing to standard output is this stub's own step, which the tests read; the game only
        // puts the node on the screen.
        Console.WriteLine(node.displayText.Trim() + "\n");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void QuitTerminal() { }

    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        // This sets the fields on this terminal alone; in the game a ClientRpc called on the host
        // runs on every client.
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
    }
}

public class TimeOfDay : NetworkBehaviour
{
    public static TimeOfDay Instance;
    public int quotaFulfilled;
    public int profitQuota = 130;

    /// <summary>The game redraws its quota monitor here; the stand-in has no monitor.</summary>
    public void UpdateProfitQuotaCurrentTime() { }
}

public class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance;

    public void AddTextToChatOnServer(string chatMessage)
    {
        // The stub prints the message to standard output; the game sends it to every player's
        // chat.
        Console.WriteLine("[chat] " + chatMessage);
    }

    public void DisplayTip(string headerText, string bodyText, bool isWarning = false)
    {
        Console.WriteLine($"[{(isWarning ? "warning" : "tip")}] {headerText}: {bodyText}");
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
}
