/*
 * Holds a mutable float X,Y coordinate pair, copied by value on assignment.
 */
namespace BrivaVio.Map
{
    struct SDPointF
    {
        public float X;
        public float Y;

        public SDPointF(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

}
