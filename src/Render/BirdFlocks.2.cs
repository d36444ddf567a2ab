namespace TalleDex.Render
{
    /// <summary>Поиск места посадки для стаи.</summary>
    public delegate bool PerchFinder(BirdFlock f, double cx, double cz, double rad, bool ground);
}
