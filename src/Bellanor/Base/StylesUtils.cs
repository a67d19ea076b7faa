/*
 * Holds rich-text font tag strings that select the Trans800 SDF font with a named material preset,
 * for colouring and outlining text. Callers read these static fields and put them in front of text
 * to style it. Several fields hold the same string under different names. For example,
 * MATERIAL_POSITIVE, MATERIAL_NOTIF_JOIN, MATERIAL_CHAT_OTHER_USER and MATERIAL_PVP_BUFF all use
 * the Green Outline Green preset.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Bellanor
{
    /// <summary>
    /// Only static members, and every field is public and static.
    /// </summary>
    public class StylesUtils
    {
        /// <summary>
        /// Quotes the material name, while the tags below leave it unquoted even though it contains
        /// spaces.
        /// </summary>
        public static string DEFAULT_MATERIAL_ASIA = "<font=\"Trans800 SDF\" material=\"Trans800_DFM\">";

        /// <summary>
        /// These fields are static but not readonly, so any code can replace a tag at runtime for
        /// every later reader.
        /// </summary>
        public static string MATERIAL_WOBLACK = "<font=\"Trans800 SDF\" material=Trans800 White Outline Black>";
        public static string MATERIAL_WOBLUE = "<font=\"Trans800 SDF\" material=Trans800 White Outline Blue>";
        public static string MATERIAL_WOBROWN = "<font=\"Trans800 SDF\" material=Trans800 White Outline Brown>";
        public static string MATERIAL_WORED = "<font=\"Trans800 SDF\" material=Trans800 White Outline Red>";
        public static string MATERIAL_WOLIGHTBROWN = "<font=\"Trans800 SDF\" material=Trans800 White Outline LightBrown>";
        public static string MATERIAL_POSITIVE = "<font=\"Trans800 SDF\" material=Trans800 Green Outline Green>";
        public static string MATERIAL_NEGATIVE = "<font=\"Trans800 SDF\" material=Trans800 Red Outline Red>";

        /// <summary>
        /// Notification tags reuse presets from other groups. Level and rare chest share one blue
        /// preset, and investment and achievement share one yellow preset.
        /// </summary>
        public static string MATERIAL_NOTIF_LEVEL = "<font=\"Trans800 SDF\" material=Trans800 Q Blue Outline Blue>";
        public static string MATERIAL_NOTIF_INVESTMENT = "<font=\"Trans800 SDF\" material=Trans800 Yellow Outline Red>";
        public static string MATERIAL_NOTIF_JOIN = "<font=\"Trans800 SDF\" material=Trans800 Green Outline Green>";
        public static string MATERIAL_NOTIF_CHEST_RARE = "<font=\"Trans800 SDF\" material=Trans800 Q Blue Outline Blue>";
        public static string MATERIAL_NOTIF_QUEST_ADVENTURE_BOSS_KILL = "<font=\"Trans800 SDF\" material=Trans800 Q Red Outline Red>";
        public static string MATERIAL_NOTIF_ACHIEVEMENT = "<font=\"Trans800 SDF\" material=Trans800 Yellow Outline Red>";

        public static string MATERIAL_CHAT_USER_PLAYER = "<font=\"Trans800 SDF\" material=Trans800 Q Blue Outline Blue>";
        public static string MATERIAL_CHAT_OTHER_USER = "<font=\"Trans800 SDF\" material=Trans800 Green Outline Green>";
        public static string MATERIAL_CHAT_USER_BUILDING = "<font=\"Trans800 SDF\" material=Trans800 Yellow Outline Red>";

        /// <summary>
        /// Looked up by position. It has seven entries, and entry 0 is string.Empty rather than a
        /// font tag. The list reference is readonly, but its entries can still be changed.
        /// </summary>
        public static readonly List<string> MATERIAL_NOTIF_ITEM_QUALITIES = new List<string>()
        {
            string.Empty,
            "<font=\"Trans800 SDF\" material=Trans800 Q Green Outline Green>",
            "<font=\"Trans800 SDF\" material=Trans800 Q Blue Outline Blue>",
            "<font=\"Trans800 SDF\" material=Trans800 Q LightBlue Outline LightBlue>",
            "<font=\"Trans800 SDF\" material=Trans800 Q Purple Outline Purple>",
            "<font=\"Trans800 SDF\" material=Trans800 Q LightYellow Outline Red>",
            "<font=\"Trans800 SDF\" material=Trans800 Q Red Outline Red>"
        };

        public static string MATERIAL_BROWN = "<font=\"Trans800 SDF\" material=Trans800 Brown>";

        /// <summary>
        /// Unlike the other fields, this is a closing tag, so it ends a font span rather than
        /// opening one.
        /// </summary>
        public static string MATERIAL_PVP_NONE = "</font>";
        public static string MATERIAL_PVP_ALLY = "<font=\"Trans800 SDF\" material=Trans800 Q Blue Outline Blue Big>";
        public static string MATERIAL_PVP_ENEMY = "<font=\"Trans800 SDF\" material=Trans800 Red Outline Red Big>";
        public static string MATERIAL_PVP_SKILL = "<font=\"Trans800 SDF\" material=Trans800 LighterYellow Outline Red>";
        public static string MATERIAL_PVP_BUFF = "<font=\"Trans800 SDF\" material=Trans800 Green Outline Green>";
        public static string MATERIAL_PVP_DEBUFF = "<font=\"Trans800 SDF\" material=Trans800 Red Outline Red>";

        /// <summary>
        /// Both level tags use presets whose names end in Big, like the PvP ally and enemy tags.
        /// </summary>
        public static string MATERIAL_LEVEL_EPIC = "<font=\"Trans800 SDF\" material=Trans800 White Outline LightBrown Big>";
        public static string MATERIAL_LEVEL_NORMAL = "<font=\"Trans800 SDF\" material=Trans800 White Outline Green Big>";
    }
}
