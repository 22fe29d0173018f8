// Stand-in for the game's own assembly (Assembly-CSharp): the ship's terminal, its keywords and nodes, the store and the orders.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using TMPro;
using UnityEngine;

/// <summary>
/// Models the ship terminal's keyword-to-node menu, its store and its orders. Submit appends a line
/// and marks its length in textAdded, and ParsePlayerSentence reads only those trailing characters.
/// ParseWord resolves each word to a keyword, first by exact match, then by a shared start. A
/// number in the line sets playerDefinedAmount. LoadNewNode takes the node that parsing picks. For
/// a buy node it charges itemCost times the amount against groupCredits and queues the item index
/// once per unit. TextPostProcess fills in the placeholders, and Show writes the screen, sets
/// currentNode and resets textAdded for the next line.
/// </summary>
public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalNode specialKeywordResult;
    public TerminalKeyword defaultVerb;
}

public class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType = 25;
    // An index into the terminal's buyable items: reaching this node buys it (unless it is the confirm prompt).
    public int buyItemIndex = -1;
    public bool isConfirmationNode;
    public int itemCost;
    // The answer must be one of terminalOptions.
    public bool overrideOptions;
    public CompatibleNoun[] terminalOptions;
    public int playSyncedClip = -1;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;

    public CompatibleNoun(TerminalKeyword noun, TerminalNode result)
    {
        this.noun = noun;
        this.result = result;
    }
}

public class TerminalNodesList
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal
{
    public TMP_Text screenText;
    // How many characters at the end of the screen text the player typed.
    public int textAdded;
    public TerminalNode currentNode;
    public TerminalNode startNode;
    public int playerDefinedAmount = 1;
    public TerminalNodesList terminalNodes = new TerminalNodesList();
    public Item[] buyableItemsList = new Item[0];
    public int groupCredits;
    public List<int> orderedItemsFromTerminal = new List<int>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        currentNode = null;
        textAdded = 0;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BeginUsingTerminal()
    {
        if (startNode != null) LoadNewNode(startNode);
    }

    // "verb noun", "noun" (its default verb) or a word with its own result; a number anywhere is the amount.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        string text = screenText.text ?? "";
        string typed = text.Substring(text.Length - Mathf.Clamp(textAdded, 0, text.Length)).ToLowerInvariant();
        List<string> words = new string(typed.Where(c => c == '-' || !char.IsPunctuation(c)).ToArray())
            .Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
        if (currentNode != null && currentNode.overrideOptions)
        {
            TerminalKeyword answer = words.Count > 0 ? ParseWord(words[0]) : null;
            return answer == null ? null : currentNode.terminalOptions?.FirstOrDefault(o => o.noun == answer)?.result;
        }
        string number = words.FirstOrDefault(w => w.All(char.IsDigit));
        playerDefinedAmount = number == null ? 1 : (int.TryParse(number, out int n) ? Mathf.Clamp(n, 0, 10) : 10);
        words.RemoveAll(w => w.All(char.IsDigit));
        if (words.Count == 0) return null;
        TerminalKeyword first = ParseWord(words[0]);
        if (first == null) return null;
        if (first.isVerb)
        {
            if (words.Count < 2) return first.specialKeywordResult;
            TerminalKeyword noun = ParseWord(words[1]);
            return noun == null ? null : first.compatibleNouns?.FirstOrDefault(c => c.noun == noun)?.result;
        }
        if (first.specialKeywordResult != null) return first.specialKeywordResult;
        return first.defaultVerb?.compatibleNouns?.FirstOrDefault(c => c.noun == first)?.result;
    }

    // The exact word first, then a keyword sharing a start of at least specificityRequired letters with it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalKeyword ParseWord(string playerWord, int specificityRequired = 2)
    {
        if (string.IsNullOrEmpty(playerWord)) return null;
        TerminalKeyword exact = terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == playerWord);
        if (exact != null || playerWord.Length < specificityRequired) return exact;
        return terminalNodes.allKeywords.FirstOrDefault(k => k != null && !string.IsNullOrEmpty(k.word)
            && (k.word.StartsWith(playerWord) || playerWord.StartsWith(k.word)));
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string TextPostProcess(string modifiedDisplayText, TerminalNode node)
    {
        string s = modifiedDisplayText ?? "";
        if (s.Contains("[buyableItemsList]"))
        {
            var list = new StringBuilder();
            foreach (Item item in buyableItemsList)
                if (item != null) list.Append("\n* ").Append(item.itemName).Append("  //  Price: $").Append(item.creditsWorth);
            s = s.Replace("[buyableItemsList]", list.ToString());
        }
        return s.Replace("[variableAmount]", playerDefinedAmount.ToString())
            .Replace("[totalCost]", "$" + (node != null ? node.itemCost * playerDefinedAmount : 0))
            .Replace("[playerCredits]", "$" + groupCredits);
    }

    // Shows a node; reaching a buy node charges the credits and places the order.
    public void LoadNewNode(TerminalNode node)
    {
        if (node == null)
        {
            Show("Unknown command: nothing was done.\n\n", true, null);
            return;
        }
        if (node.buyItemIndex >= 0 && !node.isConfirmationNode)
        {
            int cost = node.itemCost * playerDefinedAmount;
            if (cost > groupCredits)
            {
                Show(TextPostProcess("You could not afford these items!\nYour balance is [playerCredits]. Total cost of these items is [totalCost].\n\n", node), true, null);
                return;
            }
            groupCredits -= cost;
            for (int i = 0; i < playerDefinedAmount; i++) orderedItemsFromTerminal.Add(node.buyItemIndex);
        }
        Show(TextPostProcess(node.displayText, node), node.clearPreviousText, node);
    }

    private void Show(string text, bool clear, TerminalNode node)
    {
        screenText.text = (clear ? "" : screenText.text) + "\n\n" + text;
        currentNode = node;
        textAdded = 0;
    }

    // Stand-in driver: types the line, submits it and returns what the screen then shows.
    public string Submit(string line)
    {
        screenText.text = (screenText.text ?? "") + line;
        textAdded = line.Length;
        LoadNewNode(ParsePlayerSentence());
        return screenText.text;
    }
}
