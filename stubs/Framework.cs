// Stand-in for the trinket-and-binding framework that the plug-in registers its bindings and
// trinkets with. It is not the framework: it keeps each registration, and when a run starts with
// some of them picked it gives the player each one's perks and items, as the framework does.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TrinketAndBindingFramework
{
    public sealed class Registration
    {
        public string id, title, description, flavor;
        public int cost;
        public float score, extra;
        public Sprite icon;
        public Func<List<Item_Object>> items;
        public Func<List<Perk>> perks;
        public int order;
        public bool trinket;
    }

    public static class TrinketRegistry
    {
        public static readonly Dictionary<string, Registration> Registered = new Dictionary<string, Registration>();

        public static void RegisterBinding(string id, string title, string description, string flavor, int cost, float score, float extra,
            Sprite icon, Func<List<Item_Object>> items, Func<List<Perk>> perks, int order) =>
            Registered[id] = new Registration { id = id, title = title, description = description, flavor = flavor, cost = cost, score = score, extra = extra, icon = icon, items = items, perks = perks, order = order };

        public static void RegisterTrinket(string id, string title, string description, string flavor, int cost, float score, float extra,
            Sprite icon, Func<List<Item_Object>> items, Func<List<Perk>> perks, int order)
        {
            RegisterBinding(id, title, description, flavor, cost, score, extra, icon, items, perks, order);
            Registered[id].trinket = true;
        }

        /// <summary>Starts a run with the picked registrations: their perks and items go to the player.</summary>
        public static void StartRun(ENT_Player player, IEnumerable<string> picked)
        {
            foreach (string id in picked)
            {
                if (!Registered.TryGetValue(id, out Registration r)) throw new KeyNotFoundException("Nothing registered as " + id);
                foreach (Perk p in r.perks?.Invoke() ?? new List<Perk>()) if (p != null) player.AddPerk(p, 1, true);
                foreach (Item_Object i in r.items?.Invoke() ?? new List<Item_Object>())
                    if (i != null) player.handItems.Add(UnityEngine.Object.Instantiate(i.gameObject).GetComponent<Item_Object>());
            }
        }
    }
}
