/*
 * Adds medical items to the ship terminal's store by building keywords, confirm and order nodes,
 * and info nodes when the terminal wakes. It then keeps their prices and visibility in step with
 * the config each time the terminal is used. Harmony prefixes on sentence and word parsing send
 * typed item names to these nodes before the vanilla parser runs, while the vanilla purchase flow
 * does the charging through buyItemIndex. Register fills the shared entry list that Refresh, the
 * parsers and StoreSections all read. StoreSections then rewrites the rendered store page, either
 * the vanilla text or two optional renderers hooked by reflection, hiding medical lines or
 * gathering them under a MEDICAL heading using item names cached for two seconds.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FrailtyMedical {

    // ---- the Medical Supplies store page ----
    // Added when the terminal opens. The vanilla buy/confirm screen does the paying.
    [HarmonyPatch(typeof(Terminal))]
    internal static class Shop {
        /// <summary>
        /// One sold medical item with the keyword and terminal nodes that make it buyable; the
        /// nodes are either reused from an existing buy noun or created in Register.
        /// </summary>
        internal class Entry {
            public MedDef def;
            public Item item;
            public TerminalKeyword keyword;
            public TerminalNode confirmNode;   // confirm prompt: CONFIRM/DENY
            public TerminalNode orderedNode;   // what the buy result actually shows
            public TerminalNode info;    // "info <item>"
            /// <summary>
            /// Pairs the keyword with confirmNode under the buy verb; Refresh attaches it to or
            /// detaches it from the buy keyword's nouns.
            /// </summary>
            public CompatibleNoun noun;
            /// <summary>
            /// Pairs the keyword with the info node under the info verb; unlike noun, it stays
            /// attached whatever the config says.
            /// </summary>
            public CompatibleNoun infoNoun;
        }
        /// <summary>
        /// Rebuilt on every Register in MedDefs.All order, which decides which entry wins when two
        /// items share a first word in FullNames.
        /// </summary>
        private static readonly List<Entry> entries = new List<Entry>();
        internal static List<Entry> Entries => entries;
        /// <summary>
        /// Refresh returns early while this is null, so it does nothing before the first terminal
        /// Awake.
        /// </summary>
        private static TerminalKeyword buyKeyword;
        /// <summary>
        /// May be null; then no info nodes are built and "info &lt;item&gt;" is left to vanilla.
        /// </summary>
        private static TerminalKeyword infoKeyword;
        /// <summary>
        /// The last terminal that ran Register; StoreSections reads its buyableItemsList for the
        /// store-name cache.
        /// </summary>
        internal static Terminal Current;

        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        static void Awake(Terminal __instance) {
            // Any exception from Register, for example First throwing when the buy, confirm or
            // deny keyword is absent, is logged instead of breaking the terminal's Awake.
            try { Register(__instance); }
            catch (Exception e) { Plugin.Log.LogError("Store: " + e); }
        }

        private static void Register(Terminal t) {
            Current = t;
            // Clearing first means a second terminal Awake rebuilds the entries instead of
            // doubling them.
            entries.Clear();
            var nodes = t.terminalNodes;
            buyKeyword = nodes.allKeywords.First(k => k.word == "buy");
            infoKeyword = nodes.allKeywords.FirstOrDefault(k => k.word == "info");
            TerminalKeyword confirm = nodes.allKeywords.First(k => k.word == "confirm");
            TerminalKeyword deny = nodes.allKeywords.First(k => k.word == "deny");
            // canceling the order: the vanilla node behind DENY
            TerminalNode cancelled = buyKeyword.compatibleNouns[0].result.terminalOptions[1].result;

            // Working copies; the game's arrays are replaced with them only after every item is
            // processed.
            var bought = t.buyableItemsList.ToList();
            var keywords = nodes.allKeywords.ToList();

            foreach (MedDef d in MedDefs.All.Where(d => d.sold)) {
                Item item = MedItems.ItemFor(d);
                if (item == null) continue;
                // The item's position in buyableItemsList is what the purchase reads; a new item
                // is appended so earlier indices stay valid.
                int index = bought.IndexOf(item);
                if (index < 0) { bought.Add(item); index = bought.Count - 1; }
                // The keyword is the lowercased name with spaces turned into hyphens, e.g.
                // "Medical Kit" becomes "medical-kit".
                string word = d.itemName.ToLowerInvariant().Replace(" ", "-");
                var e = new Entry { def = d, item = item };
                // An existing keyword with that word is reused, so the game never holds two
                // keywords with the same word.
                e.keyword = keywords.FirstOrDefault(k => k.word == word);
                if (e.keyword == null) {
                    e.keyword = ScriptableObject.CreateInstance<TerminalKeyword>();
                    e.keyword.name = "FrailtyMedical_" + word;
                    e.keyword.word = word;
                    e.keyword.defaultVerb = buyKeyword;
                    keywords.Add(e.keyword);
                }
                // this item may already have a "buy" noun; then its nodes are reused
                e.noun = buyKeyword.compatibleNouns.FirstOrDefault(n => n.noun == e.keyword);
                if (e.noun != null) {
                    // Reused nodes are read in the vanilla layout: the noun's result is the
                    // confirm screen, and its first option, CONFIRM, leads to the order result.
                    e.confirmNode = e.noun.result;
                    e.orderedNode = e.confirmNode.terminalOptions[0].result;
                } else {
                    // The order node is built first because the confirm node's CONFIRM option must
                    // point at it.
                    e.orderedNode = ScriptableObject.CreateInstance<TerminalNode>();
                    e.orderedNode.name = "FrailtyMedical_" + word + "_2";
                    e.orderedNode.displayText = "Ordered [variableAmount] " + d.itemName + ". Your new balance is [playerCredits].\n\n" +
                                          "Our contractors enjoy fast, free shipping while on the job! Any purchased items will arrive hourly at your approximate location.\n\n";
                    e.orderedNode.clearPreviousText = true;
                    e.orderedNode.maxCharactersToType = 15;

                    e.confirmNode = ScriptableObject.CreateInstance<TerminalNode>();
                    e.confirmNode.name = "FrailtyMedical_" + word + "_1";
                    e.confirmNode.displayText = "You have requested to order " + d.itemName + ". Amount: [variableAmount].\nTotal cost of items: [totalCost].\n\nPlease CONFIRM or DENY.\n\n";
                    e.confirmNode.clearPreviousText = true;
                    e.confirmNode.maxCharactersToType = 35;
                    // isConfirmationNode and overrideOptions make this a CONFIRM/DENY screen;
                    // FullNames also steps aside while such a node is current.
                    e.confirmNode.isConfirmationNode = true;
                    e.confirmNode.overrideOptions = true;
                    // Option order matters: index 0 is CONFIRM to the order node and index 1 is
                    // DENY to the vanilla cancel node, matching how an existing noun's nodes are
                    // read above.
                    e.confirmNode.terminalOptions = new[] {
                        new CompatibleNoun(confirm, e.orderedNode),
                        new CompatibleNoun(deny, cancelled)
                    };

                    // The new noun is not yet attached to the buy keyword; Refresh adds it when
                    // the store page is enabled.
                    e.noun = new CompatibleNoun(e.keyword, e.confirmNode);
                }
                // Set on reused and new nodes alike, since the index may differ from what a reused
                // node carried.
                e.confirmNode.buyItemIndex = index;
                e.orderedNode.buyItemIndex = index;    // this is what vanilla reads to charge
                e.orderedNode.isConfirmationNode = false;
                e.orderedNode.playSyncedClip = 0;

                // info node, same keyword
                if (infoKeyword != null) {
                    // An info noun already tied to this keyword is reused; compatibleNouns may be
                    // null, hence the null-conditional.
                    e.infoNoun = infoKeyword.compatibleNouns?.FirstOrDefault(n => n.noun == e.keyword);
                    if (e.infoNoun == null) {
                        e.info = ScriptableObject.CreateInstance<TerminalNode>();
                        e.info.name = "FrailtyMedical_" + word + "_info";
                        e.info.clearPreviousText = true;
                        e.infoNoun = new CompatibleNoun(e.keyword, e.info);
                        // The array is rebuilt with the new noun appended, starting from an empty
                        // array when there was none.
                        infoKeyword.compatibleNouns = (infoKeyword.compatibleNouns ?? new CompatibleNoun[0]).Concat(new[] { e.infoNoun }).ToArray();
                    }
                    e.info = e.infoNoun.result;
                    // The text is rewritten even on a reused node, so it always shows d.Info().
                    e.info.displayText = "\n" + d.Info() + "\n\n";
                }
                entries.Add(e);
            }

            // Writing the arrays back makes the new keywords parseable and the new items buyable
            // by index.
            nodes.allKeywords = keywords.ToArray();
            t.buyableItemsList = bought.ToArray();
            // Applies prices and attaches or detaches the buy nouns right away, rather than
            // waiting for the terminal to be opened.
            Refresh();
            Plugin.Log.LogInfo($"Store: {entries.Count} medical items added.");
        }

        // store page == config enabled
        internal static bool IsSold(Entry e) => MedConfig.Instance.StoreEnabled.Value;

        // called every time the page is opened: prices follow the config
        internal static void Refresh() {
            // Nothing to do before Register has run, or when no sold item had an Item.
            if (buyKeyword == null || entries.Count == 0) return;
            var nouns = buyKeyword.compatibleNouns.ToList();
            foreach (Entry e in entries) {
                // Prices are at least 1 credit, so a config price of 0 or below becomes 1.
                int price = Mathf.Max(1, e.def.price());
                // creditsWorth is set too, so the item itself carries the same price as the
                // confirm screen.
                e.item.creditsWorth = price;
                e.confirmNode.itemCost = price;                 // "Total cost" on the confirm screen
                e.orderedNode.itemCost = price;
                // Because IsSold reads one config switch, all medical nouns are attached or
                // removed together; the Contains check keeps repeated refreshes from adding a noun
                // twice.
                bool has = nouns.Contains(e.noun);
                if (IsSold(e) && !has) nouns.Add(e.noun);
                else if (!IsSold(e) && has) nouns.Remove(e.noun);
            }
            buyKeyword.compatibleNouns = nouns.ToArray();
        }

        /// <summary>
        /// The first space-separated word, lowercased: "Medical Kit" gives "medical". Both parsers
        /// match typed text against it.
        /// </summary>
        private static string FirstWord(Entry e) => e.def.itemName.ToLowerInvariant().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries)[0];

        // "buy <item>" and "info <item>" show our node directly.
        [HarmonyPatch("ParsePlayerSentence")]
        [HarmonyPrefix]
        static bool FullNames(Terminal __instance, ref TerminalNode __result) {
            try {
                // While a confirmation node is current, CONFIRM and DENY must reach vanilla, so
                // the prefix steps aside; returning true lets the original parser run.
                if (entries.Count == 0 || (__instance.currentNode != null && __instance.currentNode.overrideOptions)) return true;
                string text = __instance.screenText != null ? __instance.screenText.text : null;
                int added = __instance.textAdded;
                // The sentence is taken as the last textAdded characters of the screen text; a
                // count that is not positive or is longer than the text leaves parsing to vanilla.
                if (string.IsNullOrEmpty(text) || added <= 0 || added > text.Length) return true;
                var sb = new System.Text.StringBuilder();
                string raw = text.Substring(text.Length - added);
                // a punctuation mark glued to a word ("bandage,") would stop the match
                for (int c = 0; c < raw.Length; c++) { char ch = raw[c]; if (!char.IsPunctuation(ch)) sb.Append(char.ToLowerInvariant(ch)); }
                // Hyphens count as punctuation too, so "medical-kit" becomes "medicalkit" here and
                // does not equal a first word.
                string plain = sb.ToString();
                List<string> words = plain.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).ToList();
                bool info = false;
                // A leading "buy" or "info" is dropped; with neither, the first word itself is
                // treated as the item, as in "medical 2".
                if (words.Count > 0 && words[0] == "buy") words.RemoveAt(0);
                else if (words.Count > 0 && words[0] == "info") { info = true; words.RemoveAt(0); }
                words.RemoveAll(w => w.All(char.IsDigit));   // a typed amount would stop the match
                if (words.Count == 0) return true;

                // "log <item word>": hand the word to the node the game already has for it
                if (!info && words.Count >= 2 && words[0] == "log" && entries.Any(x => FirstWord(x) == words[1])) {
                    // GameNode skips this plugin's keywords, so this returns the game's own node
                    // for the word, or falls back to vanilla when there is none.
                    TerminalNode stack = GameNode(__instance, words[1]);
                    if (stack == null) return true;
                    __result = stack;
                    return false;
                }

                // The first entry whose first word equals the first remaining word wins; later
                // words are ignored, so "medical anything" still picks that entry.
                foreach (Entry e in entries) {
                    if (e.keyword == null || !IsSold(e) || words[0] != FirstWord(e)) continue;
                    // The amount is the first run of digits in the cleaned sentence: "buy medical
                    // 3" gives 3, no digits gives 1, and 25 is clamped to 10. A number too large
                    // for int makes Parse throw, which the catch turns into vanilla parsing.
                    string n = Regex.Match(plain, @"\d+").Value;
                    __instance.playerDefinedAmount = string.IsNullOrWhiteSpace(n) ? 1 : Mathf.Clamp(int.Parse(n), 0, 10);
                    if (info) {
                        // Without an info node, because the game has no info keyword, the sentence
                        // goes to vanilla.
                        if (e.info == null) return true;
                        __result = e.info;
                    } else {
                        __result = e.confirmNode;
                    }
                    // Returning false skips vanilla ParsePlayerSentence, and the terminal uses
                    // __result.
                    return false;
                }
            } catch { }
            // Any exception, and any sentence that matched nothing, ends here and is left to
            // vanilla.
            return true;
        }

        // the node another keyword with this word leads to; our own keywords don't qualify
        private static TerminalNode GameNode(Terminal t, string word) {
            foreach (TerminalKeyword kw in t.terminalNodes.allKeywords) {
                if (kw == null || kw.word != word) continue;
                if (entries.Any(e => e.keyword == kw)) continue;
                // A keyword with its own special result uses that; otherwise its node is the
                // result of the noun pairing it with its default verb.
                if (kw.specialKeywordResult != null) return kw.specialKeywordResult;
                TerminalKeyword verb = kw.defaultVerb;
                CompatibleNoun n = (verb != null && verb.compatibleNouns != null) ? verb.compatibleNouns.FirstOrDefault(c => c.noun == kw) : null;
                if (n != null) return n.result;
            }
            // null tells FullNames to leave the sentence to vanilla.
            return null;
        }

        // every medical item is its own keyword; a word the game doesn't know gets ours
        [HarmonyPatch("ParseWord")]
        [HarmonyPrefix]
        static bool OurNames(Terminal __instance, string playerWord, ref TerminalKeyword __result) {
            try {
                // Words shorter than three letters stay vanilla, so one- or two-letter input never
                // resolves to a medical item here.
                if (string.IsNullOrEmpty(playerWord) || playerWord.Length < 3 || entries.Count == 0) return true;
                // the game's exact match wins
                foreach (TerminalKeyword k in __instance.terminalNodes.allKeywords)
                    if (k != null && k.word == playerWord) return true;
                // Register put this plugin's keywords into allKeywords, so a hyphenated name
                // already returned above; this loop adds the first word and the run-together form.
                foreach (Entry e in entries) {
                    if (e.keyword == null || !IsSold(e)) continue;
                    string full = e.def.itemName.ToLowerInvariant();
                    string first = full.Split(' ')[0];
                    // For "Medical Kit" the accepted words are "medical", "medicalkit" and
                    // "medical-kit"; the first matching entry wins.
                    if (playerWord == first || playerWord == full.Replace(" ", "") || playerWord == full.Replace(" ", "-")) {
                        __result = e.keyword;
                        return false;
                    }
                }
            } catch { }
            return true;
        }

        /// <summary>
        /// Runs Refresh each time the terminal is used, so config changes to price or the store
        /// switch apply on the next visit.
        /// </summary>
        [HarmonyPatch(nameof(Terminal.BeginUsingTerminal))]
        [HarmonyPostfix]
        static void Begin() => Refresh();

        // the vanilla store page gets its MEDICAL section
        [HarmonyPatch("TextPostProcess")]
        [HarmonyPostfix]
        static void Text(ref string __result) { try { __result = StoreSections.Vanilla(__result); } catch (Exception e) { Plugin.Log.LogWarning("Store page: " + e.Message); } }
    }

    // ---- own MEDICAL section on the store page ----
    // Two optional renderers are hooked by reflection instead of referenced: AdvancedCompany's
    // store sections, and TerminalFormatter's table. The vanilla page is handled by TextPostProcess above.
    internal static class StoreSections {
        // medical and hidden names, cached; refreshed at most every 2s
        private static float namesTime = -10f;
        /// <summary>
        /// Names shown under MEDICAL: sold entries, plus other buyable items whose prefab carries
        /// one of the listed component types.
        /// </summary>
        private static List<string> medical = new List<string>();
        /// <summary>
        /// Names of entries whose store page is off; their lines are removed by every renderer.
        /// </summary>
        private static List<string> hidden = new List<string>();
        private static MedConfig C => MedConfig.Instance;

        private static void RefreshNames() {
            // Rebuilds at most once per two real-time seconds; namesTime starting at -10 makes the
            // first call rebuild.
            if (Time.realtimeSinceStartup - namesTime < 2f) return;
            namesTime = Time.realtimeSinceStartup;
            medical = new List<string>();
            hidden = new List<string>();
            // IsSold follows one config switch, so all entries land in medical or all in hidden.
            foreach (Shop.Entry e in Shop.Entries) { if (Shop.IsSold(e)) medical.Add(e.item.itemName); else hidden.Add(e.item.itemName); }
            Terminal t = Shop.Current;
            storeNames = new List<string>();
            // Without a terminal, storeNames stays empty, so Vanilla finds no store line and
            // places MEDICAL at the end of the text, still before any DRINKS section.
            if (t == null) return;
            // every buyable item's name, and the medical items other entries of the list bring along
            foreach (Item item in t.buyableItemsList) { if (item != null) storeNames.Add(item.itemName); }
            foreach (Item item in t.buyableItemsList) {
                // Items already classified are skipped; only the other buyable items are checked
                // for medical components.
                if (item == null || item.spawnPrefab == null || medical.Contains(item.itemName) || hidden.Contains(item.itemName)) continue;
                foreach (GrabbableObject go in item.spawnPrefab.GetComponents<GrabbableObject>()) {
                    string kind = go.GetType().Name;
                    // The component type names are compared as they stand; one match is enough to
                    // file the item under MEDICAL.
                    if (kind == "TetraChemicalItem" || kind == "BandagesScript" || kind == "MedicalKitScript") { medical.Add(item.itemName); break; }
                }
            }
        }

        // "too long" names stop before the dots, so a "* Medical suppl..." cell is still that item
        private static bool Matches(string cell, string name) {
            if (string.IsNullOrEmpty(cell) || string.IsNullOrEmpty(name)) return false;
            // other renderers paint colours and markers over the text; the bare name is what is left
            cell = Regex.Replace(cell, "<[^>]+>", "").Trim();
            // Drops the "* " bullet that vanilla store lines begin with.
            if (cell.StartsWith("* ")) cell = cell.Substring(2);
            int dots = cell.IndexOf("...", StringComparison.Ordinal);
            // A truncated cell matches by prefix: "Medical suppl..." matches any name beginning
            // "Medical suppl". A cell beginning with the dots falls through to the full
            // comparison.
            if (dots > 0) return name.StartsWith(cell.Substring(0, dots), StringComparison.OrdinalIgnoreCase);
            if (!cell.StartsWith(name, StringComparison.OrdinalIgnoreCase)) return false;
            return cell.Length == name.Length || cell[name.Length] == ' '; // "Gear" must not claim "Geared up = ..."
        }

        private static string Find(List<string> names, string cell) {
            // Longest names are tried first, so a longer name wins over a shorter one that is its
            // prefix, e.g. "Medical Kit XL" before "Medical Kit".
            foreach (string n in names.OrderByDescending(n => n.Length)) if (Matches(cell, n)) return n;
            return null;
        }

        /// <summary>
        /// The MEDICAL section exists only while the store switch is on; hiding works either way.
        /// </summary>
        private static bool Separate => C != null && C.StoreEnabled.Value;

        // ---- one store item, any page renderer ----
        internal static string SectionFor(Item item) {
            // Returns null for items left alone, "" for hidden items and "MEDICAL" for medical
            // ones.
            if (item == null || C == null) return null;
            RefreshNames();
            if (hidden.Contains(item.itemName)) return "";
            if (Separate && medical.Contains(item.itemName)) return "MEDICAL";
            return null;
        }

        // ---- AdvancedCompany: optional dependency ----
        internal static void TryHookAdvancedCompany() {
            try {
                // The optional plugin is found by its id in the loaded plugin table; if it is
                // absent or has no instance, nothing is hooked.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("com.potatoepet.AdvancedCompany", out PluginInfo info) || info.Instance == null) return;
                // its renderer lives in its own assembly; the hookable knob is its static StoreSections.ItemSection
                FieldInfo sections = info.Instance.GetType().Assembly.GetType("AdvancedCompany.Terminal.StoreSections")?.GetField("ItemSection", BindingFlags.Public | BindingFlags.Static);
                if (sections == null) { Plugin.Log.LogInfo("This AdvancedCompany version has no store sections: medical items stay in ITEMS on the mobile terminal."); return; }
                // Any delegate already installed is kept and consulted whenever SectionFor returns
                // null, so earlier hooks keep working.
                Func<Item, string> prev = sections.GetValue(null) as Func<Item, string>;
                sections.SetValue(null, new Func<Item, string>(item => SectionFor(item) ?? prev?.Invoke(item)));
                Plugin.Log.LogInfo("AdvancedCompany found: MEDICAL section added to the mobile terminal store (medical items).");
            } catch (Exception e) { Plugin.Log.LogWarning("AdvancedCompany store sections: " + e.Message); }
        }

        // "* Name  //  Price: $25 ..." store lines
        private static readonly Regex VanillaLine = new Regex(@"\n\* (?<name>[^\n]*?)  //  Price: \$[^\n]*");

        // vanilla page: hidden lines go, medical lines move into their own MEDICAL section after the
        // last store item line (never past a DRINKS section)
        internal static string Vanilla(string text) {
            // Text without a price line is not a store page and passes through unchanged.
            if (string.IsNullOrEmpty(text) || !text.Contains("  //  Price: $")) return text;
            RefreshNames();
            // Each match spans one line, from its leading newline to the line's end; the name
            // group stops at the first "  //  Price: $".
            var matches = VanillaLine.Matches(text).Cast<Match>().ToList();
            if (matches.Count == 0) return text;

            var moved = new List<string>();     // medical lines, appended as a section
            int storeEnd = -1;                  // end of the last line that is a store item
            var keep = new System.Text.StringBuilder();
            // pos tracks the end of the last match, so the text between matches is copied
            // unchanged.
            int pos = 0;
            foreach (Match m in matches) {
                string name = m.Groups["name"].Value;
                bool rem = Find(hidden, name) != null;
                bool mov = !rem && Separate && Find(medical, name) != null;
                // The text before the match is always copied; the line itself is then dropped when
                // hidden, held back when medical, or copied back.
                keep.Append(text, pos, m.Index - pos);
                pos = m.Index + m.Length;
                if (rem) continue;
                if (mov) { moved.Add(m.Value); continue; }
                keep.Append(m.Value);
                // storeEnd marks the end of the last kept line naming a buyable item, so the
                // section lands right after the item list.
                if (IsStoreItem(name)) storeEnd = keep.Length;
            }
            keep.Append(text, pos, text.Length - pos);
            if (moved.Count > 0) {
                // Moved lines keep their leading newline, giving "\n\nMEDICAL:" followed by one
                // "\n* Name  //  Price: ..." line per item.
                string section = "\n\nMEDICAL:" + string.Concat(moved);
                // With no recognised store line, the section goes at the very end.
                int at = storeEnd < 0 ? keep.Length : storeEnd;
                // never into the next section
                int next = keep.ToString().IndexOf("\n\nDRINKS:", StringComparison.Ordinal);
                // If a DRINKS header starts before the chosen spot, the section is inserted just
                // before that header's blank line instead.
                if (next >= 0 && at > next) at = next;
                keep.Insert(at, section);
            }
            return keep.ToString();
        }

        private static List<string> storeNames = new List<string>();
        /// <summary>
        /// Prefix match, so a line name that starts with a buyable item's name counts as that item;
        /// storeNames comes from the last RefreshNames.
        /// </summary>
        private static bool IsStoreItem(string name) => storeNames.Any(n => name.StartsWith(n, StringComparison.OrdinalIgnoreCase));

        // ---- TerminalFormatter: optional dependency ----
        internal static void TryPatchTerminalFormatter(Harmony harmony) {
            try {
                // This hook needs the store node type from one optional plugin and the table type
                // from another, each found by full type name.
                if (!BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("TerminalFormatter", out PluginInfo info) || info.Instance == null) return;
                Type storeType = info.Instance.GetType().Assembly.GetType("TerminalFormatter.Nodes.Store");
                MethodInfo getNodeText = storeType != null ? AccessTools.Method(storeType, "GetNodeText") : null;
                Type tableType = null;
                if (BepInEx.Bootstrap.Chainloader.PluginInfos.TryGetValue("MrovLib", out PluginInfo mrov) && mrov.Instance != null)
                    tableType = mrov.Instance.GetType().Assembly.GetType("ConsoleTables.ConsoleTable");
                MethodInfo storeRender = tableType != null ? AccessTools.Method(tableType, "ToStringCustomDecoration") : null;
                rowsProp = tableType != null ? AccessTools.Property(tableType, "Rows") : null;
                // All three members are required; if any is missing, nothing is patched and only
                // the vanilla page is rewritten.
                if (getNodeText == null || storeRender == null || rowsProp == null) {
                    Plugin.Log.LogWarning("TerminalFormatter changed: the MEDICAL store section is only on the vanilla store page.");
                    return;
                }
                // The prefix and finalizer bracket the store node's text building, so RenderPrefix
                // acts only on tables drawn for the store.
                harmony.Patch(getNodeText, prefix: new HarmonyMethod(typeof(StoreSections), nameof(StorePrefix)), finalizer: new HarmonyMethod(typeof(StoreSections), nameof(StoreFinalizer)));
                harmony.Patch(storeRender, prefix: new HarmonyMethod(typeof(StoreSections), nameof(RenderPrefix)));
                Plugin.Log.LogInfo("TerminalFormatter found: medical items get their own MEDICAL section in its store.");
            } catch (Exception e) { Plugin.Log.LogWarning("TerminalFormatter store section: " + e.Message); }
        }

        /// <summary>
        /// True only while the store's GetNodeText is running; set and cleared by the store patches
        /// and read by RenderPrefix.
        /// </summary>
        private static bool inStore;
        private static void StorePrefix() => inStore = true;
        // cleanup must run even when their store method throws
        private static Exception StoreFinalizer(Exception __exception) { inStore = false; return __exception; }
        /// <summary>
        /// A header row's first cell is a bracketed word such as "[ITEMS]".
        /// </summary>
        private static bool IsHeader(object[] row) => row != null && row.Length > 0 && row[0] is string s && s.StartsWith("[") && s.EndsWith("]");
        private static bool IsBlankOrLine(object[] row) {
            // Rows with no cells, or whose cells are empty or only dashes after trimming, count as
            // blank; this covers "-----" divider rows.
            if (row == null || row.Length == 0) return true;
            foreach (object cell in row) if ((cell?.ToString() ?? "").Trim().Trim('-').Length > 0) return false;
            return true;
        }

        // TerminalFormatter renders the store as a table; the rows under "[ITEMS]" are split up here
        private static PropertyInfo rowsProp;
        /// <summary>
        /// Rewrites the table's rows before it is turned into text, so the renderer draws the
        /// changed rows.
        /// </summary>
        private static void RenderPrefix(object __instance) {
            if (!inStore) return;
            try {
                // Rows must be an IList<object[]>; any other shape leaves the table as it is.
                var list = rowsProp.GetValue(__instance) as IList<object[]>;
                if (list == null || list.Count == 0) return;
                RefreshNames();
                var rows = list.ToList();
                int itemsIdx = rows.FindIndex(r => IsHeader(r) && (string)r[0] == "[ITEMS]");
                if (itemsIdx < 0) return;
                // The items block runs from the row after "[ITEMS]" to the next header, or to the
                // end of the table.
                int itemsEnd = rows.FindIndex(itemsIdx + 1, r => IsHeader(r));
                if (itemsEnd < 0) itemsEnd = rows.Count;
                // a "-----" line right under the header is repeated under the MEDICAL header
                object[] divider = itemsIdx + 1 < rows.Count && IsBlankOrLine(rows[itemsIdx + 1]) && (rows[itemsIdx + 1][0]?.ToString() ?? "").StartsWith("-") ? rows[itemsIdx + 1] : null;
                var medRows = new List<object[]>();
                var items = new List<object[]>();
                // Rows stay in their original order; the first cell holds the item name that is
                // compared.
                for (int i = itemsIdx + 1; i < itemsEnd; i++) {
                    object[] row = rows[i];
                    string cell = row[0]?.ToString() ?? "";
                    if (Find(hidden, cell) != null) continue;   // hide wins over move
                    if (Separate && Find(medical, cell) != null) medRows.Add(row); else items.Add(row);
                }
                // blank separator rows belong between blocks, never at the hole's edges
                var storeRows = new List<object[]>();
                // A blank row is kept only after a non-blank one, so leading blanks and runs of
                // blanks collapse. The "-----" divider row is always kept.
                foreach (object[] row in items) if (!IsBlankOrLine(row) || row == divider || (storeRows.Count > 0 && !IsBlankOrLine(storeRows[storeRows.Count - 1]))) storeRows.Add(row);
                while (storeRows.Count > 0 && IsBlankOrLine(storeRows[storeRows.Count - 1]) && storeRows[storeRows.Count - 1] != divider) storeRows.RemoveAt(storeRows.Count - 1);
                // Result layout: rows up to and including "[ITEMS]", the remaining item rows, the
                // MEDICAL block, then a blank row and everything from the next header on.
                var result = new List<object[]>();
                result.AddRange(rows.Take(itemsIdx + 1));
                result.AddRange(storeRows);
                // The MEDICAL block is a blank row, a header, the repeated divider line, then the
                // medical rows.
                if (medRows.Count > 0) { result.Add(new object[] { "", "", "" }); result.Add(new object[] { "[MEDICAL]", "", "" }); if (divider != null) result.Add(divider); result.AddRange(medRows); }
                if (itemsEnd < rows.Count) { result.Add(new object[] { "", "", "" }); result.AddRange(rows.Skip(itemsEnd)); }
                // The same list object is cleared and refilled, so the table keeps reading the
                // list it already holds.
                list.Clear();
                foreach (object[] row in result) list.Add(row);
            } catch (Exception e) { Plugin.Log.LogWarning("TerminalFormatter store section: " + e.Message); }
        }
    }
}
