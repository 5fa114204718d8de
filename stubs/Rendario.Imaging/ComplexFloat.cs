// Stand-in for the maker's Rendario.Imaging.Math.ComplexFloat: one pixel of a complex image.
namespace Rendario.Imaging.Math
{
    public struct ComplexFloat
    {
        public float Real;
        public float Imaginary;
    }
}
