/*
 * Holds the forest feature settings as public fields, each with its default value.
 */
using System;
using HarmonyLib;
using Newtonsoft.Json;
using Vintagestory.API.Common;
using Vintagestory.API.Common.Entities;
using Vintagestory.API.Client;
using Vintagestory.API.Config;
using Vintagestory.API.Datastructures;
using Vintagestory.API.MathTools;
using Vintagestory.API.Server;
using Vintagestory.GameContent;

namespace TalleDex.Forest;

public class ForestConfig
{
    public int Version;
    public bool On = true;
    /// <summary>
    /// The comments give the meaning of each chance or fraction; these defaults apply to any field
    /// that is not set elsewhere.
    /// </summary>
    public float Deadfall = 0.7f;   // floor logs: chance a big natural tree leaves one
    public float Snags = 0.03f;     // standing snag chance beside big natural forest trees
    public float TrunkMoss = 0.55f; // fraction of wood blocks that carry a moss variant
    public float GroundMoss = 0.6f; // carpeting moss layers on natural soil
    public float MinForest = 0.25f;
    /// <summary>
    /// A value of 1 leaves growth speed unchanged.
    /// </summary>
    public float Growth = 1f;       // crop and sapling growth multiplier
    public float StormWind = 0.7f;  // rain/wind tree behavior & weather mood strength
}
