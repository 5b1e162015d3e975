/*
 * Declares enums shared by the UI: guide steps, frame roles, button variants, and spell forms,
 * which are visible only inside this assembly.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using Expedition.Client.Core;

namespace Expedition.Client.UI
{
    public enum JourneyGuideStep { Profile, Zone, Start, Action, CombatRead, Finish, Equipment, Progression, Complete, Skipped }
    public enum FantasyFrameRole { Panel, Control, Navigation, Icon, MapLabel, None }
    public enum FantasyButtonVariant { Secondary, Primary, Danger }

    internal enum SpellForm { None, Firebolt, IceLance, ArcaneBlast, CinderLance, Pyroclasm, Shatter, Kindle, FlameWard, FrostWard, DeepChill, ArcaneWard, Hex, SingeWire, CinderBurst }
}
