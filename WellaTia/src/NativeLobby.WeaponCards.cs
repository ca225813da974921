/*
 * Builds the two-slot weapon and sight picker for private team rooms and handles each pick, and
 * also runs the flow that renames a custom team. InstallCards reads the server weapon and optic
 * catalogues into parallel lists. It fills the placeholders of the CardPanel script with them,
 * registers a local OnPick handler under a fresh dialog id and runs the script. OnPick decodes one
 * number from the page into weapon, slot and sight and sends a private_loadout event. Both flows
 * capture the room code and mode first and drop any answer that arrives after the room has
 * changed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WellaTia {
    internal sealed partial class NativeLobby {
        private async Task InstallCards(bool open) {
            if (!CanChooseTdmWeapons) {
                return;
            }
            await EnsureWeaponCatalog();
            Dictionary<string, object> loadout = PersonalLoadout;
            // Checked again after the await, since permission or the loadout can change while the
            // catalogue loads.
            if (!CanChooseTdmWeapons || loadout == null) {
                return;
            }
            List<string> names = new List<string>();
            List<string> images = new List<string>();
            List<int> bounds = new List<int>();
            // Eight labels: one for each category below, plus RESET SLOT for the mode-default
            // entry appended after the loop.
            string[] groups = new[] {
                "AR",
                "SMG",
                "LMG",
                Text("ショットガン", "SHOTGUN"),
                Text("マークスマン", "MARKSMAN"),
                Text("スナイパー", "SNIPER"),
                Text("ピストル", "PISTOL"),
                Text("標準に戻す", "RESET SLOT")
            };
            // Marksman and sniper both read the range group. The snipers list splits it: category
            // 4 keeps the other weapons and category 5 keeps only these refs.
            string[] categories = new[] { "assault", "smg", "lmg", "shotgun", "range", "range", "pistol" };
            string[] snipers = new[] {
                "mp_weapon_dmr",
                "mp_weapon_sentinel",
                "mp_weapon_defender",
                "mp_weapon_sniper"
            };
            List<string> refs = new List<string>();
            // Optic index 0 is the empty ref, meaning no sight. sightNames and sightImages stay
            // parallel to optics, so a sight index means the same thing in all three lists.
            List<string> optics = new List<string> { "" };
            List<string> sightNames = new List<string> { Sq("") };
            List<string> sightImages = new List<string> { "$\"\"" };
            foreach (Dictionary<string, object> choice in (Json.Arr(privateCatalog, "opticChoices") ?? new object[0]).OfType<Dictionary<string, object>>()) {
                string opticRef = Json.Str(choice, "ref");
                // Empty refs and optic refs that are already listed are skipped, so each sight
                // index is unique.
                if (!string.IsNullOrEmpty(opticRef) && !optics.Contains(opticRef)) {
                    optics.Add(opticRef);
                    sightNames.Add(Sq(ChoiceName(choice)));
                    sightImages.Add("$" + Sq(Json.Str(choice, "icon")));
                }
            }
            List<int[]> allowed = new List<int[]>();
            List<int> defaults = new List<int>();
            List<string> parts = new List<string>();
            int category = 0;
            while (category < categories.Length) {
                // bounds records where each category starts in refs. With the final total added
                // after the loop it holds eight values, so category k spans bounds[k] up to
                // bounds[k+1].
                bounds.Add(refs.Count);
                Dictionary<string, object> group = WeaponGroups.FirstOrDefault(g => Json.Str(g, "id") == categories[category]);
                // A missing group cancels the whole picker, not just that category.
                if (group == null) {
                    return;
                }
                foreach (Dictionary<string, object> weapon in (Json.Arr(group, "weapons") ?? new object[0]).OfType<Dictionary<string, object>>()) {
                    string weaponRef = Json.Str(weapon, "ref");
                    string icon;
                    // Weapons without a ref or a known icon are dropped. A ref already listed
                    // under an earlier category stays only there.
                    if (weaponRef == null || !LoadoutIcons.TryGetValue(weaponRef, out icon) || refs.Contains(weaponRef)) {
                        continue;
                    }
                    if (category == 4 && snipers.Contains(weaponRef)) {
                        continue;
                    }
                    if (category == 5 && !snipers.Contains(weaponRef)) {
                        continue;
                    }
                    // refs, parts, allowed, defaults, names and images grow together, so one
                    // weapon index addresses all six lists.
                    refs.Add(weaponRef);
                    parts.Add(PartIcons(Json.Obj(weapon, "blueIcons")));
                    // Only catalogue optics count: IndexOf gives -1 for unknown refs and 0 for the
                    // empty ref, and both are filtered out.
                    int[] sights = (Json.Arr(weapon, "optics") ?? new object[0]).OfType<string>().Select(x => optics.IndexOf(x)).Where(x => x > 0).Distinct().ToArray();
                    allowed.Add(sights);
                    int preferred = optics.IndexOf(Json.Str(weapon, "defaultOptic"));
                    // A default optic outside the weapon's allowed list falls back to 0.
                    defaults.Add(sights.Contains(preferred) ? preferred : 0);
                    names.Add(Sq(ChoiceName(weapon)));
                    images.Add("$" + Sq(icon));
                }
                category++;
            }
            bounds.Add(refs.Count);
            for (int index = 0; index < categories.Length; index++) {
                // Every category must hold 2 to 6 weapons. For example, bounds 0,3,9 give counts 3
                // and 6 and pass, but a category with 7 weapons cancels the picker.
                if (bounds[index + 1] - bounds[index] < 2 || bounds[index + 1] - bounds[index] > 6) {
                    return;
                }
            }
            // The extra last entry is the mode-default choice, with an empty ref, no parts and no
            // sights. SelectedWeapon falls back to it.
            refs.Add("");
            parts.Add(PartIcons(null));
            allowed.Add(new int[0]);
            defaults.Add(0);
            names.Add(Sq(Text("モード標準", "Mode default")));
            images.Add("$\"\"");
            // Only the newest dialog keeps a handler: the previous dialog's entry is removed, and
            // OnPick rejects any id other than tdmListDialog.
            if (tdmListDialog.HasValue) {
                privateTextDialogs.Remove(tdmListDialog.Value);
            }
            int id = ++nextDialog;
            tdmListDialog = id;
            string code = privateRoom == null ? null : Json.Str(privateRoom, "code");
            string mode = privateRoom == null ? null : Json.Str(privateRoom, "mode");
            bool duel;
            // Duel is forced whenever a queue loadout exists; otherwise it follows a room mode
            // that starts with duel_.
            if (queueLoadout == null) {
                duel = mode != null && mode.StartsWith("duel_", StringComparison.Ordinal);
            } else {
                duel = true;
            }

            int SelectedWeapon(int index) {
                // The slot's stored ref, or an empty string when it is absent, is looked up in
                // refs. An unknown ref maps to the mode-default entry at refs.Count - 1.
                int found = refs.IndexOf(Json.Str(loadout, LoadoutSlots[index]) ?? "");
                if (found >= 0) {
                    return found;
                }
                return refs.Count - 1;
            }

            int SelectedSight(int index) {
                int weapon = SelectedWeapon(index);
                int sight = optics.IndexOf(Json.Str(loadout, LoadoutSlots[index] + "Optic"));
                // An unknown or disallowed stored optic gives way to the weapon's default. Weapons
                // without sights always return their default of 0.
                if (!allowed[weapon].Contains(sight)) {
                    return defaults[weapon];
                }
                return sight;
            }

            async Task OnPick(string text) {
                // Picks are ignored when the dialog was replaced, permission was lost, or the room
                // code or mode differ from those captured when the picker opened.
                if (id != tdmListDialog || !CanChooseTdmWeapons
                    || code != (privateRoom == null ? null : Json.Str(privateRoom, "code"))
                    || mode != (privateRoom == null ? null : Json.Str(privateRoom, "mode"))) {
                    return;
                }
                // Keeps this handler registered under its id, so later picks from the same dialog
                // still reach it.
                privateTextDialogs[id] = OnPick;
                int choice;
                // The page sends one non-negative integer. NumberStyles.None rejects signs and
                // spaces, and any value outside refs.Count * 2 * optics.Count choices is dropped.
                if (!int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out choice) || choice < 0 || choice >= refs.Count * 2 * optics.Count) {
                    return;
                }
                // The encoding is choice = sight * 2N + slot * N + weapon, with N = refs.Count.
                // With N = 20, 47 gives weapon 7, slot 0 (47 / 20 = 2, which is even) and sight 1
                // (47 / 40).
                int weapon = choice % refs.Count;
                int sight = choice / (refs.Count * 2);
                // Sight 0 is accepted only for weapons without any sights; a weapon with sights
                // must name one of its allowed indices.
                if (sight == 0 ? allowed[weapon].Length != 0 : !allowed[weapon].Contains(sight)) {
                    return;
                }
                string slot = LoadoutSlots[choice / refs.Count % 2];
                string weaponRef = refs[weapon];
                Dictionary<string, object> current = PersonalLoadout;
                // Nothing is sent if the slot already holds this weapon and optic. A missing
                // stored optic compares equal to the empty optic at index 0.
                if ((current == null ? null : Json.Str(current, slot)) == weaponRef
                    && ((current == null ? null : Json.Str(current, slot + "Optic")) ?? "") == optics[sight]) {
                    return;
                }
                Dictionary<string, object> value = new Dictionary<string, object> {
                    ["slot"] = slot,
                    ["weapon"] = weaponRef
                };
                // The optic key is sent only for a real sight, so picking the mode-default entry
                // sends just the slot and an empty weapon ref.
                if (sight > 0) {
                    value["optic"] = optics[sight];
                }
                try {
                    // On success the reply goes to Apply. Only errors whose code starts with
                    // private_ are caught, and they rebuild the cards through InstallCards(false);
                    // other exceptions reach the caller.
                    Dictionary<string, object> result = await api.Invoke("/api/launcher/play/event", new Dictionary<string, object> {
                        ["session"] = session,
                        ["kind"] = "private_loadout",
                        ["value"] = value
                    });
                    await Apply(result);
                } catch (LauncherException error) when (error.Code.StartsWith("private_", StringComparison.Ordinal)) {
                    await InstallCards(false);
                }
            }

            // Registered before the script runs, so a pick that arrives right after the page
            // renders finds its handler.
            privateTextDialogs[id] = OnPick;
            // Lists enter the script as comma-joined values. For example, @OPTICS@ becomes one
            // bracketed list per weapon, such as [1,3],[],[2]. Names, group labels and sight names
            // pass through Sq, and each image entry carries a $ before its quoted value.
            string script = CardPanel.Replace("@COUNT@", refs.Count.ToString(CultureInfo.InvariantCulture))
                .Replace("@FIRST@", SelectedWeapon(0).ToString(CultureInfo.InvariantCulture))
                .Replace("@SECOND@", SelectedWeapon(1).ToString(CultureInfo.InvariantCulture))
                .Replace("@DUEL@", duel ? "true" : "false")
                .Replace("@JA@", japanese ? "true" : "false")
                .Replace("@BACK@", Sq(Text("戻る", "Back")))
                .Replace("@TITLE@", Sq(Text("武器選択", "Choose weapons")))
                .Replace("@BOUNDS@", string.Join(",", bounds.Select(n => n.ToString(CultureInfo.InvariantCulture))))
                .Replace("@DIALOG@", id.ToString(CultureInfo.InvariantCulture))
                .Replace("@OPTICS@", string.Join(",", allowed.Select(a => "[" + string.Join<int>(",", a) + "]")))
                .Replace("@COUNTS@", string.Join<int>(",", allowed.Select(a => a.Length)))
                .Replace("@PARTS@", string.Join(",", parts))
                .Replace("@DEFAULTS@", string.Join<int>(",", defaults))
                .Replace("@SIGHT0@", SelectedSight(0).ToString(CultureInfo.InvariantCulture))
                .Replace("@SIGHT1@", SelectedSight(1).ToString(CultureInfo.InvariantCulture))
                .Replace("@SIGHTNAMES@", string.Join(",", sightNames))
                .Replace("@SIGHTIMAGES@", string.Join(",", sightImages))
                .Replace("@OPEN@", open ? OpenCards : "")
                .Replace("@IMAGES@", string.Join(",", images))
                .Replace("@GROUPS@", string.Join(",", groups.Select(Sq)))
                .Replace("@NAMES@", string.Join(",", names));
            await RunUiScript(script);
        }

        /// <summary>
        /// Asks for the new name of the team the player picked, numbered as the server numbers
        /// its teams, and sends it through RenameCustomTeam.
        /// </summary>
        private Task CustomTeamName(int picked, int apiTeam) {
            return RenameCustomTeam(Json.Str(privateRoom, "code"), Json.Str(privateRoom, "mode"), new RoomLayout(privateRoom).Teams, apiTeam.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Validates a team number typed by the player, then asks for that team's new name and
        /// sends it as a private_team_name action. StillEditing is checked before each step because
        /// edit rights, the room, its mode or its team count can change while a prompt is open. On
        /// any change the room view is shown instead.
        /// </summary>
        private Task RenameCustomTeam(string code, string mode, int teams, string value) {
            bool StillEditing() {
                return CanEditPrivateRules && Json.Str(privateRoom, "code") == code && Json.Str(privateRoom, "mode") == mode && new RoomLayout(privateRoom).Teams == teams;
            }

            int team;
            if (!StillEditing()) {
                return ShowPrivateRoom();
            }
            // FormKC normalisation turns full-width digits such as ２ into 2 before parsing. A
            // number outside 1 to teams sends the player back to PickCustomTeamName with a notice.
            if (!int.TryParse(value.Normalize(NormalizationForm.FormKC), out team) || team < 1 || team > teams) {
                return RuleNotice(Text("番号を確認してください。", "Check the number."), PickCustomTeamName);
            }
            return PrivateText(PrivateTeamName(team) + Text("\n新しい名前を入力してください。32文字かつUTF-8で40バイトまで。", "\nEnter the new name. Up to 32 characters and 40 UTF-8 bytes."), (string raw) => {
                if (!StillEditing()) {
                    return ShowPrivateRoom();
                }
                string name = raw.Trim();
                // Length counts code points, not UTF-16 units: low surrogates are skipped, so a
                // surrogate pair counts once toward the limit of 32. A name that is empty after
                // trimming or longer than 40 UTF-8 bytes is rejected.
                if (name.Length == 0 || name.Count(c => !char.IsLowSurrogate(c)) > 32 || Utf8.GetByteCount(name) > 40) {
                    return RuleNotice(Text("チーム名を確認してください。", "Check the team name."), PickCustomTeamName);
                }
                return PrivateAction("private_team_name", new Dictionary<string, object>
                {
                    ["team"] = team,
                    ["name"] = name
                });
            }, PickCustomTeamName, null);
        }
    }
}
