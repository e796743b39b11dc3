/*
 * Plain data record of position, velocity, radius and phase values.
 */
namespace IxlaVan {
    internal class Mote {
        public float X, Y, Vx, Vy, Radius, Phase;
    }
}
