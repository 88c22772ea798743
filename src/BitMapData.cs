/*
 * Holds a monochrome image as a flat bit array of dots with its height and width.
 */
using System.Collections;

namespace SelsaRo
{
    public class BitMapData
    {
        public BitArray Dots { get; set; }
        public int Height { get; set; }
        public int Width { get; set; }
    }
}
