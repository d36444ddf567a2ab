/*
 * Settings of the terrain part (talledex-terrain.json): the mud and drift switches, the recent-rain
 * thresholds at which open soil turns to mud and dries back, and the snowfall at which drifts grow.
 * Version marks which migrations TerrainSystem has already run on the file.
 */
namespace TalleDex.Terrain;

public class TerrainConfig
{
    public int Version;
    public bool Mud = true;
    public bool Drifts = true;
    /// <summary>
    /// Recent rain is counted in hours of full rain (see TerrainClimate.Recent): 8 over 36 h is a
    /// day of steady moderate rain, 3 over 12 h says it is still raining lately.
    /// </summary>
    public float MudRain36h = 8f;   // open soil turns to mud from this much rain over 36 h...
    public float MudRain12h = 3f;   // ...and this much over the last 12 h
    public float DryRain36h = 2f;   // mud dries back once the rain over 36 h falls below this
    public float HeavySnow = 0.5f;      // snowfall from which drifts grow
    public float VeryHeavySnow = 0.55f; // snowfall from which a drift grows a second block
    public float DriftRate = 1f;        // growth chance multiplier; 0 stops growth
}
