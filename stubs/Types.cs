// Stand-in for the application's basic types assembly (namespaces Rendario and Rendario.Types):
// generic event data, and stage points and sizes in millimetres.
using System;

namespace Rendario
{
    public class EventArgs<T> : EventArgs
    {
        public EventArgs(T data)
        {
            Data = data;
        }

        public T Data { get; private set; }
    }
}

namespace Rendario.Types
{
    public class PointLength
    {
        public PointLength(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }

        public double Y { get; private set; }
    }

    public class SizeLength
    {
        public SizeLength(double width, double height)
        {
            Width = width;
            Height = height;
        }

        public double Width { get; private set; }

        public double Height { get; private set; }
    }
}
