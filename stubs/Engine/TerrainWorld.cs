/*
 * Stand-in game engine: what the mod's terrain part (mud, drifts, forest growth) reads of a side's
 * world beyond the rest: the calendar, which the game's world accessor hands out on both sides.
 */
using Vintagestory.API.Common;

namespace StandIn
{
    public abstract partial class SideWorld
    {
        IGameCalendar IWorldAccessor.Calendar => side.Game.Calendar;
    }
}
