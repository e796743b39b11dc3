namespace IxlaVan {
    internal class Mote {
        /// <summary>
        /// R and P are used only by code outside this file.
        /// </summary>
        public float X, Y, Vx, Vy, R, P;
    }
}
