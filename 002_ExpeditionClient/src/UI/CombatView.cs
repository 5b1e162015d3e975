/*
 * Maps an ability id to a two-phase gesture: a gather pose, a release pose and a release time.
 * Each pose holds an offset, a lean and a weapon angle. For is a plain switch over fixed ids. Any
 * id it does not list, including null, returns the default struct: both poses at zero offset, lean
 * and weapon, and a ReleaseTime of 0. The constructor is private, so For is the only way to build
 * a non-default gesture.
 */
using Expedition.Client.Core;
using UnityEngine;

namespace Expedition.Client.UI;

/// <summary>An offset, lean and weapon angle for one phase of an ability gesture.</summary>
internal readonly struct AbilityPose
{
    public readonly Vector2 Offset;
    public readonly float Lean;
    public readonly float Weapon;
    /// <summary>
    /// The x and y arguments become Offset in that order; lean and weapon are stored unchanged.
    /// </summary>
    public AbilityPose(float x, float y, float lean, float weapon)
    {
        Offset = new Vector2(x, y);
        Lean = lean;
        Weapon = weapon;
    }
}

/// <summary>Gather and release phases for each authored ability presentation.</summary>
internal readonly struct AbilityGesture
{
    public readonly AbilityPose Gather;
    public readonly AbilityPose Release;
    /// <summary>
    /// The timing value stored with each gesture; the listed entries range from 0.08 to 0.26.
    /// </summary>
    public readonly float ReleaseTime;
    private AbilityGesture(AbilityPose gather, AbilityPose release, float releaseTime)
    { Gather = gather; Release = release; ReleaseTime = releaseTime; }

    /// <summary>
    /// Matching is exact and case-sensitive on the id string.
    /// </summary>
    public static AbilityGesture For(string id)
    {
        switch (id)
        {
            // The gather offset has negative x and the release has positive x, so the pose moves
            // across horizontally, and lean and weapon also change sign between the two phases.
            case "mage_firebolt": return new AbilityGesture(
                new AbilityPose(-.42f, -.10f, 4f, 25f),
                new AbilityPose( .82f,  .20f, -5f, -42f), .10f);
            case "mage_ice_lance": return new AbilityGesture(
                new AbilityPose(-.83f, .12f, 2f, -24f),
                new AbilityPose(1.05f, .10f, -4f, -53f), .08f);
            case "mage_arcane_blast": return new AbilityGesture(
                new AbilityPose(.28f, -.48f, -4f, -18f),
                new AbilityPose(-.65f, .43f, 8f, 24f), .14f);
            case "mage_cinder_lance": return new AbilityGesture(
                new AbilityPose(-.25f, -.64f, 6f, -63f),
                new AbilityPose( .58f,  .51f, -6f, -22f), .09f);
            case "mage_pyroclasm": return new AbilityGesture(
                new AbilityPose(-.28f, .66f, 8f, 29f),
                new AbilityPose(.38f, -.59f, -8f, -58f), .16f);
            case "mage_shatter": return new AbilityGesture(
                new AbilityPose(.32f, .38f, -5f, -34f),
                new AbilityPose(-.45f, -.14f, 5f, 37f), .08f);
            case "mage_kindle": return new AbilityGesture(
                new AbilityPose(0f, -.38f, -2f, -21f),
                new AbilityPose(.04f, .62f, 1f, 13f), .17f);
            case "mage_flame_ward": return new AbilityGesture(
                new AbilityPose(-.49f, .12f, 5f, 32f),
                new AbilityPose(.42f, .37f, -4f, -37f), .24f);
            // Both poses have zero x offset, so this gesture moves only vertically, from positive
            // y to negative y.
            case "mage_frost_ward": return new AbilityGesture(
                new AbilityPose(0f, .51f, 0f, 3f),
                new AbilityPose(0f, -.61f, -3f, -9f), .09f);
            case "mage_deep_chill": return new AbilityGesture(
                new AbilityPose(.07f, .15f, 3f, 5f),
                new AbilityPose(.68f, -.57f, -7f, -67f), .21f);
            case "mage_arcane_ward": return new AbilityGesture(
                new AbilityPose(.40f, -.26f, -4f, -42f),
                new AbilityPose(-.25f, .53f, 5f, 17f), .26f);
            case "mage_hex": return new AbilityGesture(
                new AbilityPose(.36f, .22f, -4f, -35f),
                new AbilityPose(-.57f, -.12f, 7f, 32f), .18f);
            case "warrior_fortify": return new AbilityGesture(
                new AbilityPose(-.35f, .10f, 4f, 17f),
                new AbilityPose(-.18f, -.44f, 1f, -8f), .15f);
            case "warrior_iron_bulwark": return new AbilityGesture(
                new AbilityPose(.10f, -.51f, -4f, -21f),
                new AbilityPose( .45f,  .18f, -5f, 31f), .20f);
            // Like frost ward, a purely vertical gesture; its lean is zero in both phases and its
            // weapon angle barely changes.
            case "warrior_steadfast": return new AbilityGesture(
                new AbilityPose(0f, .34f, 0f, 5f),
                new AbilityPose(0f, -.55f, 0f, 4f), .08f);
            case "warrior_sunder": return new AbilityGesture(
                new AbilityPose(-.42f, .32f, 7f, 34f),
                new AbilityPose(.78f, -.28f, -7f, -51f), .10f);
            case "warrior_blood_oath": return new AbilityGesture(
                new AbilityPose(.27f, .10f, -4f, -32f),
                new AbilityPose(-.22f, -.26f, 4f, 28f), .26f);
            case "warrior_recklessness": return new AbilityGesture(
                new AbilityPose(-.35f, -.50f, 5f, -14f),
                new AbilityPose(.46f,.49f,-8f,43f), .12f);
            // The largest horizontal offset in the table, -1.22 in the release pose, so its
            // release reaches farthest along x.
            case "rogue_evasion": return new AbilityGesture(
                new AbilityPose(.21f,-.30f,-4f,-12f),
                new AbilityPose(-1.22f,.64f,9f,33f), .16f);
            case "rogue_feint": return new AbilityGesture(
                new AbilityPose(1.02f,.02f,-9f,46f),
                new AbilityPose(-.57f,-.45f,5f,-20f), .10f);
            case "rogue_adrenaline": return new AbilityGesture(
                new AbilityPose(-.32f,-.59f,5f,-28f),
                new AbilityPose( .55f, .52f,-3f, 31f), .12f);
            case "rogue_expose_weakness": return new AbilityGesture(
                new AbilityPose(-.23f,.26f,3f,16f),
                new AbilityPose(.68f,.07f,-5f,61f), .19f);
            case "rogue_toxic_guard": return new AbilityGesture(
                new AbilityPose(.26f,.04f,-3f,41f),
                new AbilityPose(-.38f,-.29f,4f,-21f), .21f);
            // Both phases share x = 0.13, so only y, lean and weapon change.
            case "rogue_distill": return new AbilityGesture(
                new AbilityPose(.13f,-.30f,-4f,8f),
                new AbilityPose(.13f,.48f,2f,-41f), .24f);
            // Returns the default struct, so callers that receive an unknown id get zeroed poses
            // and a zero release time rather than an error.
            default: return default;
        }
    }
}
