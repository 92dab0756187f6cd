using System;
using System.Collections.Generic;
using System.Linq;

namespace DebugTeleportNames
{
    /// <summary>A point of interest: an area (scene), the spawn point in it, and the
    /// name shown in the list. One area can hold several, each reached with its own
    /// spawn.</summary>
    internal sealed class Destination
    {
        /// <summary>
        /// Scene name as the game's area lists hold it; passed as is to the area switch request.
        /// </summary>
        public string Scene;
        /// <summary>
        /// Spawn point inside Scene; 0 for areas not listed in s_subAreas.
        /// </summary>
        public int Spawn;
        public string Label;
        public Kind Kind;
        /// <summary>
        /// Index of the scene in the game's list. Used as the sort key when sorting by name is off,
        /// so the game's own order is kept.
        /// </summary>
        public int BuildOrder;

        public override string ToString() => string.Format("{0} -> {1} #{2}", Label, Scene, Spawn);
    }

    /// <summary>Builds the destinations of each area list: spawn 0 for the
    /// single-entrance areas, and one entry per entrance for the rest.</summary>
    internal static class Destinations
    {
        /// <summary>One destination reached from a scene: a spawn point and, optionally,
        /// which name it gets.</summary>
        private sealed class SubArea
        {
            public int Spawn;

            /// <summary>Loc key of the name, else the game's name for that spawn, else
            /// the area name with #spawn.</summary>
            public string LocKey;

            /// <summary>Named directly: the area name, colon, this.</summary>
            public string Detail;
        }

        /// <summary>A destination without a name of its own.</summary>
        private static SubArea Small(int spawn, string locKey = null) =>
            new SubArea { Spawn = spawn, LocKey = locKey };

        /// <summary>A boss arena, named after its boss.</summary>
        private static SubArea Arena(int spawn, string boss) =>
            new SubArea { Spawn = spawn, Detail = boss };

        /// <summary>One way into an area, optionally named.</summary>
        private static SubArea Entrance(int spawn, string which = null) =>
            new SubArea { Spawn = spawn, Detail = which };

        /// <summary>Destinations per scene, in order, for the areas with several spawn
        /// points. Every other scene gets a single destination at spawn 0.</summary>
        private static readonly Dictionary<string, SubArea[]> s_subAreas = new Dictionary<string, SubArea[]>
        {
            ["ChersoneseDungeonsSmall"] = Enumerable.Range(1, 9).Select(i => Small(i)).ToArray(),
            ["HallowedDungeonsSmall"] = new[]
            {
                1, 2, 3, 4, 5, 6, 7, 9 // no spawn 8
            }.Select(i => Small(i)).ToArray(),
            ["AbrassarDungeonsSmall"] = Enumerable.Range(1, 8).Select(i => Small(i)).ToArray(),
            ["EmercarDungeonsSmall"] = Enumerable.Range(1, 9).Select(i => Small(i)).ToArray(),
            ["AntiqueFieldDungeonsSmall"] = Enumerable.Range(1, 8)
                .Select(i => Small(i, "Scene_Harmattan_DungeonsSmall" + i)).ToArray(),
            ["CalderaDungeonsSmall"] = new[]
            {
                Small(0, "Scene_Caldera_SmallDungeon06"),
                Small(1, "Scene_Caldera_SmallDungeon01"),
                Small(2, "Scene_Caldera_SmallDungeon07"),
                Small(3, "Scene_Caldera_SmallDungeon05"),
                Small(4, "Scene_Caldera_SmallDungeon02"),
                Small(5, "Scene_Caldera_SmallDungeon04"),
                Small(6, "Scene_Caldera_SmallDungeon10"),
                Small(8, "Scene_Caldera_SmallDungeon08"),
                Small(10, "Scene_Caldera_SmallDungeon03"),
                Small(11, "Scene_Caldera_SmallDungeon11")
                                                          // no spawns 7 and 9
            },
            ["ChersoneseDungeonsBosses"] = new[]
            {
                Arena(0, "Troglodyte Queen"),
                Arena(1, "Elite Mantis Shrimp"),
                Arena(2, "Brand Squire")
            },
            ["HallowedDungeonsBosses"] = new[]
            {
                Arena(0, "Ash Giant Highmonk"),
                Arena(1, "Elite Ash Giants"),
                Arena(2, "Elite Alpha Tuanosaur")
            },
            ["AbrassarDungeonsBosses"] = new[]
            {
                Arena(0, "Calixa"),
                Arena(1, "Elite Beast Golem"),
                Arena(2, "Elite Crescent Sharks")
            },
            ["EmercarDungeonsBosses"] = new[]
            {
                Arena(0, "Light Mender and Plague Doctor"),
                Arena(1, "Elite Burning Man"),
                Arena(2, "Immaculate Dreamer")
            },
            ["AntiqueFieldDungeonsBosses"] = new[]
            {
                Arena(0, "Immaculate's Bird"),
                Arena(1, "Elite Sublime Shell"),
                Arena(2, "Elite Boozu")
            },
            ["CalderaDungeonsBosses"] = new[]
            {
                Arena(0, "Grandmother"),
                // no spawn 1
                Arena(2, "Elite Crimson Avatar"),
                Arena(3, "Elite Gargoyles"),
                Arena(4, "Elite Torcrab")
            },
            ["Caldera_Dungeon10"] = new[]
            {
                Entrance(0),
                Entrance(1, "Top Entrance"),
                Entrance(2, "Bottom Entrance")
            }
        };

        /// <summary>The destinations of an area switch list, in display order. Each
        /// option of the game's dropdown corresponds index by index.</summary>
        internal static List<Destination> Build(IList<string> scenes)
        {
            var all = new List<Destination>();
            for (int i = 0; i < scenes.Count; i++)
            {
                string scene = scenes[i];
                Area area = AreaManager.Instance.GetAreaFromSceneName(scene);
                string name = AreaName(scene);
                Kind kind = KindOf(area);
                SubArea[] subs;
                // Areas in the table get one entry per listed spawn, in table order. Spawns
                // missing from a table never get an entry.
                if (s_subAreas.TryGetValue(scene, out subs))
                {
                    foreach (SubArea sub in subs)
                        all.Add(new Destination { Scene = scene, Spawn = sub.Spawn,
                            Kind = kind, BuildOrder = i,
                            Label = SubName(area, name, sub) });
                }
                else
                {
                    all.Add(new Destination { Scene = scene, Spawn = 0, Kind = kind,
                        BuildOrder = i, Label = name });
                }
            }

            // Must run before the scene suffix is added. Otherwise labels that only differ by
            // scene would never collide, and bare duplicates would not be qualified.
            Disambiguate(all);

            if (Plugin.ShowSceneName.Value)
            {
                // Appended after disambiguation, which compares the bare names.
                foreach (Destination dest in all.Where(d => d.Label != d.Scene))
                    dest.Label +=
                        (dest.Spawn != 0 || s_subAreas.ContainsKey(dest.Scene))
                            ? string.Format(" ({0} #{1})", dest.Scene, dest.Spawn)
                            : " (" + dest.Scene + ")";
            }

            // Entries are grouped by Kind, in the declared order of its values. OrderBy and ThenBy
            // are stable, so ties keep their build order.
            var ordered = all.OrderBy(d => d.Kind);
            ordered = Plugin.SortByName.Value
                ? ordered.ThenBy(d => d.Label, StringComparer.CurrentCultureIgnoreCase)
                    .ThenBy(d => d.Scene, StringComparer.Ordinal)
                : ordered.ThenBy(d => d.BuildOrder);
            // Spawn is the last tie-breaker, so entries of one scene with equal labels stay in
            // spawn order.
            return ordered.ThenBy(d => d.Spawn).ToList();
        }

        private static Kind KindOf(Area area)
        {
            // A null area or a missing key gives "", which falls through to Dungeon.
            string key = area?.NameLocKey ?? "";
            if (key.EndsWith("_Town", StringComparison.Ordinal)) return Kind.Town;
            if (key.EndsWith("_Open", StringComparison.Ordinal)) return Kind.Region;
            // Everything else is a dungeon.
            return Kind.Dungeon;
        }

        private static string SubName(Area area, string areaName, SubArea sub)
        {
            // A direct name wins over any loc key and over the game's name for the spawn.
            if (sub.Detail != null) return areaName + ": " + sub.Detail;
            string name = null;
            if (sub.LocKey != null)
                LocalizationManager.Instance.TryGetLoc(sub.LocKey, out name);
            else if (area != null)
                name = AreaManager.Instance.GetAreaName((AreaManager.AreaEnum)area.ID, sub.Spawn);
            // A name that is only whitespace counts as none. For example, spawn 3 of "Caldera"
            // gives "Caldera #3".
            return string.IsNullOrEmpty(name?.Trim())
                ? string.Format("{0} #{1}", areaName, sub.Spawn)
                : name.Trim();
        }

        /// <summary>
        /// Two destinations that end up with the same label would be indistinguishable
        /// in the list, so the ones that collide are qualified: with the area's default
        /// name when it has one that differs, and, where those collide too, with the
        /// scene (and its spawn point, when not 0). Only the destinations of the same
        /// name are compared, so the names of the other areas are left untouched.
        /// </summary>
        private static void Disambiguate(List<Destination> list)
        {
            // Collecting first, as the labels change while iterating the groups.
            foreach (var group in list.GroupBy(d => d.Label).Where(g => g.Count() > 1).ToList())
            {
                // A null qualifier means the area's default name adds nothing, so the label stays
                // bare unless the step below applies.
                Dictionary<Destination, string> qualifiers =
                    group.ToDictionary(d => d, d => Qualifier(d.Scene, group.Key));

                // Entries whose qualifiers still match, including several with null, fall back to
                // the scene, plus the spawn when it is not 0. GroupBy reads the whole source on
                // first use, so rewriting dictionary values inside this loop is fine.
                foreach (var same in group.GroupBy(d => qualifiers[d]).Where(g => g.Count() > 1))
                {
                    foreach (Destination dest in same)
                        qualifiers[dest] = dest.Spawn == 0
                            ? dest.Scene
                            : string.Format("{0} #{1}", dest.Scene, dest.Spawn);
                }

                foreach (Destination dest in group)
                {
                    // A single entry left with a null qualifier keeps its bare label.
                    if (qualifiers[dest] != null)
                        dest.Label += " (" + qualifiers[dest] + ")";
                }
            }
        }

        /// <summary>
        /// The area's default name, when it has one and it differs from the shared
        /// name; a leading copy of the shared name is cut off.
        /// </summary>
        private static string Qualifier(string scene, string name)
        {
            string defaultName = AreaManager.Instance.GetAreaFromSceneName(scene)?.DefaultName?.Trim();
            if (string.IsNullOrEmpty(defaultName)
                || string.Equals(defaultName, name, StringComparison.OrdinalIgnoreCase))
                return null;
            // Example: shared name "Ghost Pass" and default "Ghost Pass East" give the qualifier
            // "East".
            return defaultName.StartsWith(name + " ", StringComparison.OrdinalIgnoreCase)
                ? defaultName.Substring(name.Length + 1)
                : defaultName;
        }

        /// <summary>
        /// The name of the area itself, as the game gives it for that scene, or the
        /// scene name when it has none.
        /// </summary>
        internal static string AreaName(string scene)
        {
            string name = null;
            // A throwing lookup is logged, and the scene name is used, so one bad scene does not
            // stop the whole list.
            try
            {
                name = AreaManager.Instance.GetAreaFromSceneName(scene)?.GetName();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("No area name for " + scene + ": " + e.Message);
            }
            return string.IsNullOrEmpty(name?.Trim()) ? scene : name.Trim();
        }
    }
}
