/*
 * Enforces pairings in the trinket picker, so a binding can't stay selected without the binding it
 * needs. Harmony patches on UI_TrinketPicker do the work. A SelectTrinket prefix refuses a
 * forbidden selection and shows the rule's message. Postfixes on SelectTrinket, OnEnable and
 * ReloadTrinkets call Enforce to switch off any binding left without its partner. Enforce itself
 * turns bindings off through SelectTrinket, so the shared Fixing flag is set around that call.
 * Trinkets are matched by asset name built from each rule's id.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace ObbeVio;

// A binding that needs another binding can say so, and the picker makes it true.
//
// Each requirement is one line in Rules. Selecting a binding whose partner isn't
// selected is refused with a message, and a binding left on without its partner is
// switched back off through SelectTrinket.
internal static class BindingRequirements
{
    // each line is { the binding, the binding it needs, shown when it is half on }
    internal static readonly string[][] Rules =
    {
        new[]
        {
            "brokenshoes_doppletrain",
            "brokenshoes_doppleganger",
            "DoppleTrain can only be used with Doppleganger. Select Doppleganger first.",
        },
    };

    // The picker keeps its selection in a private member, selectedTrinkets.
    // Traverse reads it by name, and a missing member comes back null rather than
    // an exception.
    internal static IList Selected(UI_TrinketPicker picker)
    {
        // a result that isn't an IList also comes back null, and callers then do nothing.
        return Traverse.Create(picker).Field("selectedTrinkets").GetValue() as IList;
    }

    // trinkets are matched on their asset name rather than held as references.
    internal static bool Is(Trinket t, string id)
    {
        // Example: the id brokenshoes_doppletrain matches only the asset named
        // Trinket_brokenshoes_doppletrain. A null trinket never matches.
        return t != null && t.name == "Trinket_" + id;
    }

    internal static Trinket Find(IList selected, string id)
    {
        // entries that aren't Trinket become null through the as cast and never match.
        foreach (object o in selected)
        {
            Trinket t = o as Trinket;
            if (Is(t, id)) return t;
        }
        return null;
    }

    // Runs over the whole current selection, switching off one binding per pass and
    // checking again, because the binding turned off may itself have been what
    // another binding needed.
    internal static void Enforce(UI_TrinketPicker picker)
    {
        IList selected = Selected(picker);
        if (selected == null) return;

        // At most eight bindings are switched off per call, which bounds the loop even if toggling
        // fails to change the selection.
        for (int guard = 0; guard < 8; guard++)
        {
            bool changed = false;
            foreach (string[] rule in Rules)
            {
                Trinket on = Find(selected, rule[0]);
                if (on == null) continue;
                // the dependent binding is only switched off when its partner is missing.
                if (Find(selected, rule[1]) != null) continue;

                // asking for a trinket that is on turns it off, which is what
                // SelectTrinket does to anything already picked
                BindingRequirementsSelectPatch.Fixing = true;
                try { picker.SelectTrinket(on); }
                finally { BindingRequirementsSelectPatch.Fixing = false; }

                AwfulBindingsPlugin.Log.LogInfo("Binding picker: switched off '" + on.title
                    + "' because '" + rule[1] + "' isn't selected");
                changed = true;
                // the selection has just changed, so scanning restarts from the first rule with
                // fresh lookups.
                break;
            }
            if (!changed) break;
        }
    }
}

[HarmonyPatch(typeof(UI_TrinketPicker), "SelectTrinket")]
internal static class BindingRequirementsSelectPatch
{
    // set while Enforce switches a binding off, so this patch neither blocks that
    // call nor runs Enforce again from inside itself.
    internal static bool Fixing;

    // Selecting a binding whose partner isn't selected is refused and the rule's
    // message is shown. Deselecting it, or selecting it with its partner already
    // selected, goes through.
    static bool Prefix(UI_TrinketPicker __instance, Trinket t)
    {
        // lets the toggle made by Enforce reach the original SelectTrinket untouched.
        if (Fixing) return true;
        if (t == null) return true;

        try
        {
            IList selected = BindingRequirements.Selected(__instance);
            if (selected == null) return true;

            foreach (string[] rule in BindingRequirements.Rules)
            {
                if (!BindingRequirements.Is(t, rule[0])) continue;
                // t is already selected, so this call deselects it, which is always allowed.
                if (BindingRequirements.Find(selected, rule[0]) != null) return true;
                if (BindingRequirements.Find(selected, rule[1]) != null) return true;

                __instance.ShowDescription(rule[2]);
                // returning false skips the original SelectTrinket, so nothing is selected.
                return false;
            }
        }
        catch (Exception ex) { AwfulBindingsPlugin.Log.LogWarning("Binding requirements (select): " + ex.Message); }
        // an unmatched trinket, or any error while checking, lets the selection through.
        return true;
    }

    static void Postfix(UI_TrinketPicker __instance)
    {
        // the toggle made by Enforce must not start another Enforce inside the one already
        // running.
        if (Fixing) return;
        // This runs after every accepted toggle, so deselecting a partner switches its dependent
        // off here.
        try { BindingRequirements.Enforce(__instance); }
        catch (Exception ex) { AwfulBindingsPlugin.Log.LogWarning("Binding requirements (enforce): " + ex.Message); }
    }
}

// Checks the selection when the picker is opened.
[HarmonyPatch(typeof(UI_TrinketPicker), "OnEnable")]
internal static class BindingRequirementsEnablePatch
{
    static void Postfix(UI_TrinketPicker __instance)
    {
        try { BindingRequirements.Enforce(__instance); } catch { }
    }
}

// Checks the selection after the picker reloads its trinkets.
[HarmonyPatch(typeof(UI_TrinketPicker), "ReloadTrinkets")]
internal static class BindingRequirementsReloadPatch
{
    static void Postfix(UI_TrinketPicker __instance)
    {
        try { BindingRequirements.Enforce(__instance); } catch { }
    }
}
