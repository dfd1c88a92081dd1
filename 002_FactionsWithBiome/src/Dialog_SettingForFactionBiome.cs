/*
 * Lets the player edit, per faction, which biomes, tile mutators and pollution range are allowed,
 * using Verse's immediate-mode GUI. The constructor fills working dictionaries from the static
 * session caches, or from FactionBiomePresetLoader when a cache has nothing, and keeps snapshot
 * copies for the reject button. DoWindowContents redraws everything on every GUI pass: the left
 * column picks, copies and pastes a faction, and the right column edits the selected faction's
 * lists in place. Accept and preset loading write the static caches that seed the next window.
 * Save serializes the working data to a def XML file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml.Linq;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace FactionsWithBiome
{
    /// <summary>
    /// All editable state is held in dictionaries keyed by FactionDef, and the right panel edits
    /// those lists directly.
    /// </summary>
    public class Dialog_SettingForFactionBiome : Window
    {

        /// <summary>
        /// The constructor adds an entry to every dictionary for each faction in this list, so the
        /// indexers used by the drawing code never miss for these factions.
        /// </summary>
        public List<FactionDef> factions;
        /// <summary>
        /// Null means no faction is chosen, and the right panel is not drawn at all.
        /// </summary>
        private FactionDef selectedFaction;

        /// <summary>
        /// Snapshot copies taken in the constructor so that later in-place edits to the working
        /// lists do not reach them.
        /// </summary>
        private Dictionary<FactionDef, List<BiomeDef>> originalFactionBiomes; // original per-faction (used for Cancel)
        private Dictionary<FactionDef, List<TileMutatorDef>> originalFactionTileMutators;

        /// <summary>
        /// These are the working selections. Copy, paste and preset loading replace the lists,
        /// while the remove and add buttons mutate them in place.
        /// </summary>
        public Dictionary<FactionDef, List<BiomeDef>> factionBiomes =
            new Dictionary<FactionDef, List<BiomeDef>>();
        /// <summary>
        /// Mutator lists run parallel to factionBiomes and use the same keys.
        /// </summary>
        public Dictionary<FactionDef, List<TileMutatorDef>> factionTileMutators =
            new Dictionary<FactionDef, List<TileMutatorDef>>();
        /// <summary>
        /// A FloatRange is a struct, so every read and write here copies the value.
        /// </summary>
        public Dictionary<FactionDef, FloatRange> factionPollutionRange =
    new Dictionary<FactionDef, FloatRange>();

        // Scroll positions
        private Vector2 leftScroll = Vector2.zero;
        private Vector2 rightScroll = Vector2.zero;
        /// <summary>
        /// Static, so these outlive the window and seed every later window in the same session.
        /// They are written only by Accept and by preset loading.
        /// </summary>
        public static Dictionary<FactionDef, List<BiomeDef>> CachedFactionBiomes = new Dictionary<FactionDef, List<BiomeDef>>();
        public static Dictionary<FactionDef, List<TileMutatorDef>> CachedFactionTileMutators = new Dictionary<FactionDef, List<TileMutatorDef>>();

        /// <summary>
        /// Unlike the list caches, a pollution entry is used whenever its key exists, even if it
        /// holds the default 0–1 range.
        /// </summary>
        public static Dictionary<FactionDef, FloatRange> CachedFactionPollution = new Dictionary<FactionDef, FloatRange>();
        /// <summary>
        /// Filled in the constructor alongside the other snapshots.
        /// </summary>
        private Dictionary<FactionDef, FloatRange> originalFactionPollution = new Dictionary<FactionDef, FloatRange>();

        /// <summary>
        /// Bound to the text field, which returns the edited value every pass.
        /// </summary>
        private string newPresetName = "MyPreset"; // default name for saving

        private Vector2 bottomScroll = Vector2.zero;

        /// <summary>
        /// The clipboard is static, so a copy survives closing the window and can be pasted into a
        /// later one. It stays null until the first Copy.
        /// </summary>
        private static List<BiomeDef> clipboardBiomes = null;
        private static List<TileMutatorDef> clipboardMutators = null;
        /// <summary>
        /// Copy sets this together with the two lists, so it has a value whenever they are
        /// non-null.
        /// </summary>
        private static FloatRange? clipboardPollution = null;
        /// <summary>
        /// Used only for the label. Loading a preset changes it, and nothing else reads it.
        /// </summary>
        private string currentPresetName = "Default";

        /// <summary>
        /// Setting closeOnAccept and closeOnCancel to false stops Enter and Escape from closing the
        /// window. It then closes only through the X or the bottom buttons.
        /// </summary>
        public Dialog_SettingForFactionBiome(List<FactionDef> factions)
        {
            this.factions = factions;
            doCloseX = true;
            this.closeOnAccept = false;
            this.closeOnCancel = false;

            // Initialize data
            originalFactionBiomes = new Dictionary<FactionDef, List<BiomeDef>>();
            originalFactionTileMutators = new Dictionary<FactionDef, List<TileMutatorDef>>();
            // Each data kind is seeded on its own. A cached list is used only when it is
            // non-empty, so an empty cached list falls back to the loader.
            foreach (var faction in factions)
            {
                
                // Try to init from cache first (if opened previously), else from XML preset
                if (CachedFactionBiomes.TryGetValue(faction, out var cachedBiomes) && cachedBiomes != null && cachedBiomes.Count > 0)
                {
                    // A copy, so edits in this window do not touch the cache until Accept writes
                    // new copies.
                    factionBiomes[faction] = new List<BiomeDef>(cachedBiomes);
                }
                else
                {
                    // A null result from the loader becomes an empty list, so later code can index
                    // and count without null checks.
                    var fromFile = FactionBiomePresetLoader.GetAllowedBiomes(faction);
                    factionBiomes[faction] = fromFile != null ? new List<BiomeDef>(fromFile) : new List<BiomeDef>();
                }
                // Copied from the working list after it is chosen, so the snapshot matches
                // whichever source was used.
                originalFactionBiomes[faction] = new List<BiomeDef>(factionBiomes[faction]);

                // Same rule as for biomes: a non-empty cached list wins, otherwise a copy of the
                // loader's list is used, or an empty list if it returns null.
                if (CachedFactionTileMutators.TryGetValue(faction, out var cachedMutators) && cachedMutators != null && cachedMutators.Count > 0)
                    factionTileMutators[faction] = new List<TileMutatorDef>(cachedMutators);
                else
                    factionTileMutators[faction] = new List<TileMutatorDef>(FactionBiomePresetLoader.GetAllowedTileMutators(faction) ?? new List<TileMutatorDef>());

                // A separate list instance, so removals in the right panel leave the snapshot
                // unchanged.
                originalFactionTileMutators[faction] = new List<TileMutatorDef>(factionTileMutators[faction]);
                // TryGetValue alone decides here, with no emptiness test as for the lists.
                if (CachedFactionPollution.TryGetValue(faction, out var cachedRange))
                {
                    factionPollutionRange[faction] = cachedRange;
                }
                else
                {
                    // The loader returns a nullable range, and a missing one becomes the full 0–1
                    // span.
                    factionPollutionRange[faction] =
                        FactionBiomePresetLoader.GetAllowedPollutionRange(faction) ?? new FloatRange(0f, 1f);
                }
                // A struct copy, so later edits to the working range do not change the snapshot.
                originalFactionPollution[faction] = factionPollutionRange[faction];
                
                
            }
        }

        /// <summary>
        /// The requested window size in pixels. The rect passed to DoWindowContents is the inner
        /// area and can be smaller.
        /// </summary>
        public override Vector2 InitialSize => new Vector2(800f, 550f);
        /// <summary>
        /// Runs on every GUI event. Each ButtonText returns true only on the pass that handles the
        /// click, so every action below fires once per click, and the layout is rebuilt from rect
        /// each time.
        /// </summary>
        public override void DoWindowContents(Rect rect)
        {

            // The label and Clear All share the top 30 px row.
            Rect presetLabelRect = new Rect(10f, 0f, 160f, 30f);
            Widgets.Label(presetLabelRect, "Current Preset:" + currentPresetName);
            Rect clearButtonRect = new Rect(presetLabelRect.xMax + 10f, 0f, 120f, 30f);
            // Empties the lists in place and resets every range to 0–1 for the listed factions.
            // The static caches and snapshots are left unchanged, and the selection is dropped so
            // the right panel disappears.
            if (Widgets.ButtonText(clearButtonRect, "Clear All"))
            {
                foreach (var faction in factions)
                {
                    factionBiomes[faction].Clear();
                    factionTileMutators[faction].Clear();
                    factionPollutionRange[faction] = new FloatRange(0f, 1f);
                }
                selectedFaction = null;
                Messages.Message("Cleared all biomes for all factions", MessageTypeDefOf.TaskCompletion, true);
            }

            // Two columns with margins on both outer sides and between them. For a 780 px content
            // width, colWidth = (780 − 30) / 2 = 375.
            float margin = 10f;
            float colWidth = (rect.width - 3 * margin) / 2f;
            float rowHeight = 30f;

            Rect leftRect = new Rect(margin, margin, colWidth, rect.height - 60f);
            Rect rightRect = new Rect(leftRect.xMax + margin, margin, colWidth, rect.height - 60f);

            // Left list scroll view
            float totalLeftHeight = factions.Count * (rowHeight + 4f);
            // The width leaves 16 px for the vertical scrollbar. Each row is 30 px plus a 4 px
            // gap, which gives the per-faction height of 34.
            Rect leftViewRect = new Rect(0f, -30f, leftRect.width - 16f, totalLeftHeight);
            Widgets.BeginScrollView(leftRect, ref leftScroll, leftViewRect);
            // Hidden factions are skipped before y advances, so the visible rows stay contiguous.
            float y = 0f;
            // Left column
            foreach (var faction in factions)
            {
                // Hidden factions get no row, so only Clear All or a preset load changes their
                // data in this window.
                if (faction.hidden) continue;

                Rect rowRect = new Rect(0f, y, leftViewRect.width, rowHeight);
                Rect iconRect = new Rect(rowRect.x, rowRect.y, 24f, 24f);
                if (faction.FactionIcon != null)
                    Widgets.DrawTextureFitted(iconRect, faction.FactionIcon, 1f);

                Rect labelRect = new Rect(rowRect.x + 24f + 4f, rowRect.y, 120f, rowHeight);
                // GUI.color is global state, so it is set back to white right after the label to
                // keep later widgets untinted.
                GUI.color = (selectedFaction == faction) ? Color.yellow : Color.white;
                Widgets.Label(labelRect, faction.LabelCap);
                GUI.color = Color.white;

                // Choose button only now
                Rect chooseButtonRect = new Rect(rowRect.x + 150f, rowRect.y, 80f, rowHeight);
                // The right panel reads selectedFaction later in this same pass, so the new
                // faction shows at once.
                if (Widgets.ButtonText(chooseButtonRect, "MF.BiomeChoose".Translate()))
                    selectedFaction = faction;
                
                // Copy biome + Tile mutators
                Rect copyButtonRect = new Rect(chooseButtonRect.xMax + 5f, rowRect.y, 50f, rowHeight);
                // Copies are taken so that later edits to this faction do not change what is on
                // the clipboard.
                if (Widgets.ButtonText(copyButtonRect, "Copy"))
                {
                    clipboardBiomes = new List<BiomeDef>(factionBiomes[faction]);
                    clipboardMutators = new List<TileMutatorDef>(factionTileMutators[faction]);
                    clipboardPollution = factionPollutionRange[faction];
                }

                // Paste biome + Tile mutators
                Rect pasteButtonRect = new Rect(copyButtonRect.xMax + 5f, rowRect.y, 50f, rowHeight);
                // Each paste makes fresh copies, so two factions pasted from one clipboard never
                // share a list.
                if (Widgets.ButtonText(pasteButtonRect, "Paste") && clipboardBiomes != null && clipboardMutators != null)
                {
                    factionBiomes[faction] = new List<BiomeDef>(clipboardBiomes);
                    factionTileMutators[faction] = new List<TileMutatorDef>(clipboardMutators);
                    factionPollutionRange[faction] = clipboardPollution.Value;
                }
                // 只粘贴生物群系
                if (Widgets.ButtonText(pasteButtonRect, "Paste") && clipboardBiomes != null)
                {
                    factionBiomes[faction] = new List<BiomeDef>(clipboardBiomes);
                }

                // Advances by the same 34 px per row used for the scroll height.
                y += rowHeight + 4f;
            }
            Widgets.EndScrollView();

            // Right panel: selected faction details
            if (selectedFaction != null)
            {
                // Creates a default 0–1 entry for a selected faction that has no range yet, so the
                // slider always has a value to edit.
                if (!factionPollutionRange.TryGetValue(selectedFaction, out FloatRange polRange))
                {
                    polRange = new FloatRange(0f, 1f);
                    factionPollutionRange[selectedFaction] = polRange;
                }
                Rect pollutionRow = new Rect(rightRect.x, rightRect.y, rightRect.width, 30f);
                Widgets.Label(new Rect(pollutionRow.x, pollutionRow.y, 160f, 30f),
                              "MF.PollutionRange".Translate());

                // Widgets.FloatRange edits the local copy through ref with a fixed control id, and
                // both handles are limited to 0–1. FloatTwo shows two decimals.
                Widgets.FloatRange(
                    new Rect(pollutionRow.x + 160f, pollutionRow.y, rightRect.width - 160f, 30f),
                    372918,
                    ref polRange,
                    0f, 1f,                      // absolute range 0–1
                    null,                        // no special label getter
                    ToStringStyle.FloatTwo
                );

                // Because polRange is a struct copy, this write-back is what stores the dragged
                // handles.
                factionPollutionRange[selectedFaction] = polRange;

                // These are references to the dictionary's lists, so the remove buttons and menu
                // callbacks below edit the faction's data directly.
                var biomes = factionBiomes[selectedFaction];
                var mutators = factionTileMutators[selectedFaction];

                // Splits the right panel's scrollable width into a biome half and a mutator half.
                float colW = (rightRect.width - 16f) / 2f;  // 再左右分栏

                // compute how much vertical space we need:
                float biomeListHeight = Mathf.Max(1, biomes.Count) * 26f;
                // An empty list still reserves one 26 px row. Example: 3 biomes and 5 mutators
                // give max(78, 130) + 40 = 170 px, with 40 px left for the add buttons.
                float mutListHeight = Mathf.Max(1, mutators.Count) * 26f;
                float contentHeight = Mathf.Max(biomeListHeight, mutListHeight) + 40f;

                // Define a scroll view inside the right panel
                Rect rightViewRect = new Rect(0, -30f, rightRect.width - 16f, contentHeight+30f);
                // The view rect height follows the longer of the two lists.
                Widgets.BeginScrollView(rightRect, ref rightScroll, rightViewRect);

                float yBiome = 0f;

                // After RemoveAt, the index is decremented so that the element shifting into slot
                // i is not skipped. Example: removing B from [A, B, C] sets i to 0, and the loop
                // then reaches C at index 1.
                for (int i = 0; i < biomes.Count; i++)
                {
                    var b = biomes[i];
                    Rect lbl = new Rect(0, yBiome, colW - 30f, 24f);
                    Widgets.Label(lbl, b.LabelCap);
                    Rect rem = new Rect(lbl.xMax + 2, yBiome, 24, 24);
                    if (Widgets.ButtonText(rem, "X"))
                        biomes.RemoveAt(i--);
                    yBiome += 26f;
                }

                // “Add Biome” button just below the list
                Rect addBiomeBtn = new Rect(0, yBiome + 4f, colW - 4f, 30f);
                // The menu offers only biomes that are implemented and allow base building.
                // Options are built when the button is clicked, and each callback runs later when
                // an entry is picked.
                if (Widgets.ButtonText(addBiomeBtn, "MF.AddBiome".Translate()))
                {
                    var opts = new List<FloatMenuOption>();
                    foreach (var bd in DefDatabase<BiomeDef>.AllDefs)
                    {
                        if (!bd.implemented || !bd.canBuildBase) continue;
                        opts.Add(new FloatMenuOption(bd.LabelCap, () =>
                        {
                            // The Contains check stops a biome from being added twice when the
                            // same option is picked again.
                            if (!biomes.Contains(bd))
                                biomes.Add(bd);
                        }));
                    }
                    // An empty option list gives a rejection message instead of an empty menu.
                    if (opts.Count > 0)
                        Find.WindowStack.Add(new FloatMenu(opts));
                    else
                        Messages.Message("MF.NoBiomeCanLocate".Translate(), MessageTypeDefOf.RejectInput, true);
                }

                // draw each mutator in RIGHT column
                float yMut = 0f;
                // Same removal pattern as the biome column, drawn at x = colW.
                for (int i = 0; i < mutators.Count; i++)
                {
                    var m = mutators[i];
                    Rect lbl2 = new Rect(colW, yMut, colW - 30f, 24f);
                    Widgets.Label(lbl2, m.LabelCap);
                    Rect rem2 = new Rect(lbl2.xMax + 2, yMut, 24, 24);
                    if (Widgets.ButtonText(rem2, "X"))
                        mutators.RemoveAt(i--);
                    yMut += 26f;
                }
                // Placed below whichever column is longer. Example: 2 biomes (yBiome = 52) and 5
                // mutators (yMut = 130) put this button at y = 134, while the biome button sits at
                // y = 56.
                Rect addMutRect = new Rect(colW, Mathf.Max(yMut, yBiome) + 4f, colW - 4f, 30f);
                if (Widgets.ButtonText(addMutRect, "MF.AddTileMutator".Translate()))
                {
                    var opts = new List<FloatMenuOption>();
                    // Unlike biomes, every TileMutatorDef is offered, with no filter.
                    foreach (var md in DefDatabase<TileMutatorDef>.AllDefs)
                    {
                        opts.Add(new FloatMenuOption(md.LabelCap, () =>
                        {
                            // Same duplicate guard as the biome menu.
                            if (!mutators.Contains(md))
                                mutators.Add(md);
                        }));
                    }
                    if (opts.Count > 0)
                        Find.WindowStack.Add(new FloatMenu(opts));
                    else
                        Messages.Message("MF.NoMutatorAvailable".Translate(), MessageTypeDefOf.RejectInput, true);
                }
                Widgets.EndScrollView();
            }


            // Bottom buttons: Reject (cancel) => revert; Accept (confirm)
            float btnWidth = 100f;
            float btnY = rect.height - 40f;
            Rect rejectRect = new Rect(rect.width / 2f - btnWidth - 10f, btnY, btnWidth, 30f);
            Rect acceptRect = new Rect(rect.width / 2f + 10f, btnY, btnWidth, 30f);
            // Restores each listed faction's biomes, mutators and pollution range from the
            // constructor's snapshots and closes without writing to the static caches.
            if (Widgets.ButtonText(rejectRect, "MF.RejectBiome".Translate()))
            {
                // revert to original selections
                foreach (var faction in factions)
                {
                    factionBiomes[faction] = new List<BiomeDef>(originalFactionBiomes[faction]);
                    factionTileMutators[faction] = new List<TileMutatorDef>(originalFactionTileMutators[faction]);
                    factionPollutionRange[faction] = originalFactionPollution[faction];
                }
                Close();
            }

            // Writes fresh copies of the working data into the static caches, so the next window
            // starts from these selections.
            if (Widgets.ButtonText(acceptRect, "MF.AcceptBiome".Translate()))
            {
                CachedFactionBiomes.Clear();
                foreach (var faction in factions)
                {
                    CachedFactionBiomes[faction] = new List<BiomeDef>(factionBiomes[faction]);
                    CachedFactionTileMutators[faction] = new List<TileMutatorDef>(factionTileMutators[faction]);
                    CachedFactionPollution[faction] = factionPollutionRange[faction];
                }
                Close();
            }
            
            float loadBtnWidth = 100f;
            float loadBtnH = 30f;
            float loadBtnY = rect.height - 40f;
            Rect loadRect = new Rect(10f, loadBtnY, loadBtnWidth, loadBtnH);
            // Lists every FactionBiomePreset def in the database, with one option per preset.
            if (Widgets.ButtonText(loadRect, "MF.LoadPreset".Translate()))
            {
                // 列出所有 preset 文件
                var opts = new List<FloatMenuOption>();
                foreach (var preset in DefDatabase<FactionBiomePreset>.AllDefsListForReading)
                {
                    opts.Add(new FloatMenuOption(preset.label, () =>
                    {
                        // Only factions named in the preset are overwritten, and all other
                        // factions keep their current selections. The snapshots are not touched.
                        if (preset.factionBiomes != null)
                        {
                            // 对每条 entry
                            foreach (var entry in preset.factionBiomes)
                            {
                                // GetNamedSilentFail returns null for an unknown defName instead
                                // of logging an error, so entries for factions that are not loaded
                                // are skipped.
                                var faction = DefDatabase<FactionDef>.GetNamedSilentFail(entry.factionDefName);
                                if (faction == null) continue;

                                // Null defs inside a preset list are filtered out, so later
                                // drawing can read LabelCap without null checks.
                                factionBiomes[faction] = entry.allowedBiomes != null
                                    ? new List<BiomeDef>(entry.allowedBiomes.Where(b => b != null))
                                    : new List<BiomeDef>();
                                factionTileMutators[faction] = entry.allowedTileMutators != null
                                    ? new List<TileMutatorDef>(entry.allowedTileMutators.Where(t => t != null))
                                    : new List<TileMutatorDef>();
                                // An entry without a tolerance gets the full 0–1 range.
                                if (entry.pollutionTolerance.HasValue)
                                    factionPollutionRange[faction] = entry.pollutionTolerance.Value;
                                else
                                    factionPollutionRange[faction] = new FloatRange(0f, 1f); // 默认范围

                                // The caches are updated right away, so a loaded preset holds for
                                // the session even if the window is then closed by Reject.
                                CachedFactionBiomes[faction] = new List<BiomeDef>(factionBiomes[faction]);
                                CachedFactionTileMutators[faction] = new List<TileMutatorDef>(factionTileMutators[faction]);

                                CachedFactionPollution[faction] = factionPollutionRange[faction];
                            }
                        }

                        // The name updates even when the preset has no entries.
                        currentPresetName = preset.label;
                        Messages.Message($"Loaded preset '{preset.label}'", MessageTypeDefOf.TaskCompletion, true);
                    }));

                }

                if (opts.Count > 0)
                    Find.WindowStack.Add(new FloatMenu(opts));
                else
                    Messages.Message("No presets found", MessageTypeDefOf.RejectInput, true);
            }


            // The caption sits 20 px above the name field.
            Rect nameLabelRect = new Rect(10f, rect.height - 80f, 300f, 30f);
            Widgets.Label(new Rect(nameLabelRect.x, nameLabelRect.y - 20f, 200f, 20f), "MF.PresetName".Translate());
            // Preset name input
            Rect nameInputRect = new Rect(10f, rect.height - 80f, 300f, 30f);
            newPresetName = Widgets.TextField(nameInputRect, newPresetName);

            // Save button
            Rect saveRect = new Rect(loadBtnWidth + 10f, loadBtnY, loadBtnWidth, loadBtnH);
            // An empty name is rejected here, and the return only ends this drawing pass.
            if (Widgets.ButtonText(saveRect, "MF.SavePreset".Translate()))
            {
                if (string.IsNullOrEmpty(newPresetName))
                {
                    Messages.Message("Preset name cannot be empty!", MessageTypeDefOf.RejectInput, true);
                    return;
                }
                SaveCurrentPreset(newPresetName);
            }

        }
        // Debug printing before saving.
        private void DebugPrintCurrentPreset(string presetName)
        {
            // Logs one line per faction, with null-safe names for keys, lists and defs so that the
            // logging itself cannot throw.
            Log.Message($"[FactionBiomePreset Debug] Preset name: '{presetName}'");
            foreach (var kv in factionBiomes)
            {
                string factionName = kv.Key?.defName ?? "(null faction)";
                var biomesList = kv.Value;
                // Mutators are looked up by the same key, and a missing list prints as "(no
                // mutators)".
                var mutatorsList = factionTileMutators.ContainsKey(kv.Key) ? factionTileMutators[kv.Key] : null;
                string biomeNames = (biomesList == null || biomesList.Count == 0)
                    ? "(no biomes)"
                    : string.Join(", ", biomesList.Select(b => b?.defName ?? "(null)"));
                string mutatorNames = (mutatorsList == null || mutatorsList.Count == 0)
                    ? "(no mutators)"
                    : string.Join(", ", mutatorsList.Select(t => t?.defName ?? "(null)"));
                Log.Message($"  Faction '{factionName}': biomes = {biomeNames}; tileMutators = {mutatorNames}");
            }
        }

        /// <summary>
        /// Builds a preset from the working dictionaries, drops factions with nothing selected, and
        /// writes the result as an XML def under the mod's Defs folder.
        /// </summary>
        private void SaveCurrentPreset(string presetName)
        {
            // Runs before validation, so even a rejected save is logged.
            DebugPrintCurrentPreset(presetName);
            // Validate
            if (string.IsNullOrEmpty(presetName))
            {
                Messages.Message("Preset name cannot be empty!", MessageTypeDefOf.RejectInput, true);
                return;
            }

            // Build FactionBiomePreset object
            FactionBiomePreset newPreset = new FactionBiomePreset
            {
                defName = SafeDefName(presetName),  // avoids illegal chars
                label = presetName
            };

            // Build entries
            HashSet<string> seen = new HashSet<string>();
            // Iterates factionBiomes, so a faction that appears only in the mutator or pollution
            // dictionary is never saved.
            foreach (var kv in factionBiomes)
            {
                FactionDef faction = kv.Key;
                if (faction == null) continue;
                // Skips a faction with a null biome list and no mutators.
                if (kv.Value == null &&
                (!factionTileMutators.ContainsKey(faction) ||
                 factionTileMutators[faction].Count == 0))
                {
                    continue; 
                }
                // Deduplicates by defName, so only the first of several FactionDef keys sharing
                // one defName is saved.
                if (!seen.Add(faction.defName))
                {
                    // 已有此 faction entry，则跳过
                    continue;
                }
                // Null defs are filtered out of the saved lists. The pollution value is null when
                // the faction has no range entry.
                var entry = new FactionBiomeEntry
                {
                    factionDefName = faction.defName,
                    allowedBiomes = (kv.Value != null) ? kv.Value.Where(b => b != null).ToList() : new List<BiomeDef>(),
                    allowedTileMutators = factionTileMutators.ContainsKey(faction)
                        ? factionTileMutators[faction].Where(t => t != null).ToList()
                        : new List<TileMutatorDef>(),
                    pollutionTolerance = factionPollutionRange.ContainsKey(faction)
                                            ? factionPollutionRange[faction]
                                            : null
                };
                // A faction with neither biomes nor mutators is dropped even if it has a custom
                // pollution range. Example: no biomes, no mutators and a range of 0.2–0.5 are not
                // saved.
                if (entry.allowedBiomes.Count > 0 || entry.allowedTileMutators.Count > 0)
                    newPreset.factionBiomes.Add(entry);
            }

            // Nothing is written when no faction qualifies.
            if (newPreset.factionBiomes.Count == 0)
            {
                Messages.Message("No valid faction-biome data to save!", MessageTypeDefOf.RejectInput, true);
                return;
            }

            // Determine mod base folder
            var modRoot = LoadedModManager.RunningMods
                .FirstOrDefault(m => m.PackageId == "fcb.factionchoosebiomes")?.RootDir;
            // The root comes from the running mod that matches the package id, and it is null when
            // that mod is not in the loaded list.
            if (modRoot == null)
            {
                Log.Error("Cannot find mod root path!");
                return;
            }
            // Directory.CreateDirectory does nothing when the folder already exists.
            var defsFolder = Path.Combine(modRoot, "Defs");
            Directory.CreateDirectory(defsFolder);  // ensure folder exists

            // Build XML file path
            var filePath = Path.Combine(defsFolder, newPreset.defName + ".xml");

            try
            {
                // Serialize using DirectXmlSaver and save to file
                XElement xml = DirectXmlSaver.XElementFromObject(newPreset, typeof(FactionBiomePreset));

                // Wrap in the preset def element
                XElement wrapper = new XElement("FactionsWithBiome.FactionBiomePreset");

                // The wrapper is named after the namespace-qualified type, giving the file layout
                // <Defs><FactionsWithBiome.FactionBiomePreset>…</…></Defs>.
                wrapper.Add(xml.Elements());

                XDocument doc = new XDocument(new XElement("Defs", wrapper));
                // XDocument.Save overwrites an existing file, so presets that share a defName
                // replace each other.
                doc.Save(filePath);

                Messages.Message($"Saved preset '{newPreset.label}' to {filePath}", MessageTypeDefOf.TaskCompletion, true);
                Log.Message($"[FactionBiomePreset] Saved preset '{newPreset.label}' to {filePath}");
            }
            catch (Exception ex)
            {
                // The full exception goes to the log, and the player sees a short message.
                Log.Error($"Failed to save preset '{newPreset.label}': {ex}");
                Messages.Message($"Failed to save preset '{newPreset.label}'", MessageTypeDefOf.RejectInput, true);
            }
        }

        /// <summary>
        /// Keeps only letters and digits, including non-Latin letters. Example: "My Preset-2"
        /// becomes "MyPreset2".
        /// </summary>
        private string SafeDefName(string input)
        {
            var sb = new StringBuilder();
            foreach (char c in input)
            {
                if (char.IsLetterOrDigit(c)) sb.Append(c);
            }
            // A name with no letters or digits, such as "!!!", becomes "Preset".
            if (sb.Length == 0) sb.Append("Preset");
            return sb.ToString();
        }

    }
}
