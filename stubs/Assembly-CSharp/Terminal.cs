// Stand-in for the game's own assembly (Assembly-CSharp): the ship's terminal. Typed text sits at
// the end of screenText (textAdded characters); OnSubmit parses the first word against the keyword
// list, loads the node it names, and buys store items against the group's credits.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.UI;

[assembly: InternalsVisibleTo("DawnLib")]

public class TerminalNode : ScriptableObject
{
    public string displayText = "";
    public bool clearPreviousText = true;
    public bool acceptAnything;
    public bool isConfirmationNode;
    public int buyItemIndex = -1;
    public int shipUnlockableID = -1;
    public bool buyUnlockable;
    public int itemCost;
    public int maxCharactersToType = 25;
    public bool overrideOptions;
    public string terminalEvent = "";
    public string creatureName = "";
    public Texture displayTexture;
    public CompatibleNoun[] terminalOptions = Array.Empty<CompatibleNoun>();
}

[Serializable]
public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public TerminalNode specialKeywordResult;
    public CompatibleNoun[] compatibleNouns = Array.Empty<CompatibleNoun>();
}

public class TerminalNodesList : ScriptableObject
{
    public List<TerminalKeyword> allKeywords = new List<TerminalKeyword>();
    public List<TerminalNode> specialNodes = new List<TerminalNode>();
}

public class Item : ScriptableObject
{
    public string itemName = "";
    public int creditsWorth;
    public float weight = 1f;
    public bool isScrap;
    public bool twoHanded;
    public float verticalOffset;
    public int minValue;
    public int maxValue;
    public Vector3 restingRotation;
    public Vector3 rotationOffset;
    public Vector3 positionOffset;
    public GameObject spawnPrefab;
    public Mesh[] meshVariants = Array.Empty<Mesh>();
    public Material[] materialVariants = Array.Empty<Material>();
    public List<ItemGroup> spawnPositionTypes = new List<ItemGroup>();
}

public class Terminal : NetworkBehaviour
{
    /// <summary>Lets a library answer the typed words before the keyword list does (DawnLib's commands).</summary>
    internal static Func<Terminal, string[], TerminalNode> CommandHook;

    public TerminalNodesList terminalNodes;
    public TMP_InputField screenText;
    public TextMeshProUGUI cursorTip;
    public RawImage terminalImage;
    public Scrollbar scrollBarVertical;
    public Texture displayingPersistentImage;
    public Coroutine forceScrollbarCoroutine;
    public InteractTrigger hoveringOverTrigger;
    public TerminalNode currentNode;
    public string currentText = "";
    public int textAdded;
    public bool terminalInUse;
    public int groupCredits;
    public int numberOfItemsInDropship;
    public bool useCreditsCooldown;
    public int totalCostOfItems;
    public int playerDefinedAmount = 1;
    public Item[] buyableItemsList = Array.Empty<Item>();
    public int[] itemSalesPercentages = Array.Empty<int>();
    public List<int> orderedItemsFromTerminal = new List<int>();
    public AudioSource terminalAudio;
    public AudioClip enterTerminalSFX;
    public AudioClip leaveTerminalSFX;
    public AudioClip[] keyboardClips = Array.Empty<AudioClip>();
    public PlaceableShipObject placeableObject;

    public void BeginUsingTerminal()
    {
        terminalInUse = true;
        LoadNewNode(terminalNodes.specialNodes[1]);
    }

    /// <summary>
    /// Here quitting only clears terminalInUse and ignores syncTerminalInUse; the game's terminal
    /// also hands control back to the player and, when the argument is true, shares the in-use
    /// state with the other players.
    /// </summary>
    public void QuitTerminal(bool syncTerminalInUse = true) => terminalInUse = false;

    void OnDisable() => terminalInUse = false;

    public void OnSubmit()
    {
        if (!terminalInUse || textAdded == 0) return;
        var node = ParsePlayerSentence();
        textAdded = 0;
        if (node == null) node = terminalNodes.specialNodes[10];
        if (node.buyItemIndex != -1 || node.shipUnlockableID != -1) LoadNewNodeIfAffordable(node);
        else LoadNewNode(node);
    }

    string TypedWords() => screenText.text.Substring(Math.Max(0, screenText.text.Length - textAdded)).Trim().ToLowerInvariant();

    TerminalNode ParsePlayerSentence()
    {
        var words = TypedWords().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        playerDefinedAmount = words.Length > 2 && int.TryParse(words[2], out var amount) ? Math.Clamp(amount, 0, 10) : 1;
        foreach (var option in currentNode?.terminalOptions ?? Array.Empty<CompatibleNoun>())
            if (Matches(option.noun, words[0])) return option.result;
        var hooked = CommandHook?.Invoke(this, words);
        if (hooked != null) return hooked;
        foreach (var keyword in terminalNodes.allKeywords)
        {
            if (!Matches(keyword, words[0])) continue;
            if (!keyword.isVerb) return keyword.specialKeywordResult;
            if (words.Length < 2) return terminalNodes.specialNodes[11];
            foreach (var noun in keyword.compatibleNouns)
                if (Matches(noun.noun, words[1])) return noun.result;
            return terminalNodes.specialNodes[11];
        }
        return null;
    }

    static bool Matches(TerminalKeyword keyword, string word) =>
        keyword != null && (keyword.word == word || word.Length >= 3 && keyword.word.StartsWith(word, StringComparison.Ordinal));

    public void LoadNewNode(TerminalNode node)
    {
        currentNode = node;
        var text = "\n\n" + node.displayText.Replace("[playerCredits]", "$" + groupCredits)
            .Replace("[totalCost]", "$" + totalCostOfItems).Replace("[variableAmount]", playerDefinedAmount.ToString())
            .Replace("[buyableItemsList]", string.Concat(Array.ConvertAll(buyableItemsList, item => $"* {item.itemName}  //  Price: ${item.creditsWorth}\n")));
        currentText = node.clearPreviousText ? text : currentText + text;
        screenText.text = currentText;
        textAdded = 0;
        LoadTerminalImage(node);
    }

    /// <summary>Buys the node's store item (or ship furniture) when the credits cover it.</summary>
    public void LoadNewNodeIfAffordable(TerminalNode node)
    {
        if (node.shipUnlockableID != -1) totalCostOfItems = node.itemCost;
        else
        {
            var sale = itemSalesPercentages.Length > node.buyItemIndex ? itemSalesPercentages[node.buyItemIndex] : 100;
            totalCostOfItems = buyableItemsList[node.buyItemIndex].creditsWorth * sale / 100 * playerDefinedAmount;
        }
        if (groupCredits < totalCostOfItems)
        {
            LoadNewNode(terminalNodes.specialNodes[2]);
            return;
        }
        if (!node.isConfirmationNode)
        {
            groupCredits -= totalCostOfItems;
            if (node.buyUnlockable)
            {
                StartOfRound.Instance.BuyShipUnlockableClientRpc(groupCredits, node.shipUnlockableID);
                LoadNewNode(node);
                return;
            }
            var bought = new int[playerDefinedAmount];
            Array.Fill(bought, node.buyItemIndex);
            if (IsServer) BuyItemsServerRpc(bought, groupCredits, numberOfItemsInDropship);
            else useCreditsCooldown = true;
        }
        LoadNewNode(node);
    }

    [ServerRpc(RequireOwnership = false)]
    public void BuyItemsServerRpc(int[] boughtItems, int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        orderedItemsFromTerminal.AddRange(boughtItems);
        numberOfItemsInDropship = numItemsInShip + boughtItems.Length;
        SyncGroupCreditsClientRpc(newGroupCredits, numberOfItemsInDropship);
    }

    [ClientRpc]
    public void SyncGroupCreditsClientRpc(int newGroupCredits, int numItemsInShip)
    {
        groupCredits = newGroupCredits;
        numberOfItemsInDropship = numItemsInShip;
        useCreditsCooldown = false;
    }

    public void LoadTerminalImage(TerminalNode node)
    {
        if (node.displayTexture == null) return;
        var shown = displayingPersistentImage == node.displayTexture;
        displayingPersistentImage = shown ? null : node.displayTexture;
        if (terminalImage == null) return;
        terminalImage.texture = node.displayTexture;
        terminalImage.enabled = !shown;
    }

    public void PlayOneShot(AudioClip clip) => terminalAudio?.PlayOneShot(clip);
}
