// Stand-in for the stage abstraction layer's shared data types (namespace
// Rendario.Applications.SAL.SharedDataTypes): the stage position that layers keep.
namespace Rendario.Applications.SAL.SharedDataTypes
{
    /// <summary>
    /// A stage position as the stage layer keeps it, in millimetres.
    /// </summary>
    public struct StagePosition
    {
        public StagePosition(double x, double y)
            : this()
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }

        public double Y { get; private set; }
    }
}
