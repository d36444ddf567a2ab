/*
 * Holds the state of one precipitation volume that repeats in cells of size Box. Advance
 * accumulates wind drift each frame. Set pushes the cell size, the camera's position inside a
 * cell, the drift, drop count, seed and fade ring to a shader program.
 */
using Vintagestory.API.Client;
using Vintagestory.API.MathTools;

namespace TalleDex.Render
{
    // Слой осадков в повторяющемся объёме: размер ячейки, число капель, зерно слоя, смещение по ветру
    // и кольцо затухания передаются в шейдер.
    public class BoxLayer
    {
        public Vec3f Box;              // размер повторяющейся ячейки
        public int Max;                // максимум капель слоя
        public float RingIn, RingOut;  // кольцо затухания
        public float Seed;             // зерно слоя для шейдера
        public double DX, DY, DZ;      // смещение по ветру, свёрнутое по периоду 10·Box (double)
        public BoxLayer(float bx, float by, float bz, int max, float ringIn, float ringOut, float seed)
        {
            Box = new Vec3f(bx, by, bz); Max = max; RingIn = ringIn; RingOut = ringOut; Seed = seed;
        }

        public void Advance(float vx, float vy, float vz, float dt)
        {
            // The period is a whole number of cells, so wrapping never shifts the repeating
            // pattern, while the drift stays small and precise during long play.
            DX = Common.Wrap(DX + vx * dt, Box.X * 10d);
            DY = Common.Wrap(DY + vy * dt, Box.Y * 10d);
            DZ = Common.Wrap(DZ + vz * dt, Box.Z * 10d);
        }

        public void Set(IShaderProgram p, Vec3d cam, int count)
        {
            p.Uniform("boxSize", Box.X, Box.Y, Box.Z);
            // Only the camera's offset within one cell matters to a repeating volume, which keeps
            // the float uniform small. For example, camera X 10003.5 with Box.X 8 is sent as 3.5.
            p.Uniform("boxCam", (float)Common.Wrap(cam.X, Box.X), (float)Common.Wrap(cam.Y, Box.Y), (float)Common.Wrap(cam.Z, Box.Z));
            p.Uniform("boxDisp", (float)DX, (float)DY, (float)DZ);
            p.Uniform("dropCount", (float)count);
            p.Uniform("layerSeed", Seed);
            p.Uniform("fadeRing", RingIn, RingOut);
        }
    }
}
