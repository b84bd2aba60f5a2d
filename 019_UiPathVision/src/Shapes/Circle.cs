/*
 * Represents a circle with an integer center and radius: constructors taking doubles or a PointF
 * round to the nearest integer, Region is its bounding square, and Equals, == and the hash code
 * depend on center and radius only. Contains and both IntersectsWith overloads compare the
 * Center.Distance extension against a squared radius, and the rectangle overload adds sampling of
 * the boundary. Empty is a shared instance with center (0, 0) and radius 0.
 */
using UiPath.Vision.Extensions;
using System;
using System.Drawing;

namespace UiPath.Vision.Shapes
{
    public class Circle
    {
        public static readonly Circle Empty = new Circle();

        public Point Center { get; set; }

        public int Radius { get; set; }

        public int Diameter => Radius * 2;

        public Rectangle Region => new Rectangle(Center.X - Radius, Center.Y - Radius, Diameter, Diameter);

        private Circle()
        {
            Center = Point.Empty;
        }

        /// <summary>
        /// Math.Round sends halves to the even neighbour, so 2.5 becomes 2 and 3.5 becomes 4.
        /// </summary>
        public Circle(double centerX, double centerY, double radius) : this((int)Math.Round(centerX), (int)Math.Round(centerY), (int)Math.Round(radius))
        { }

        public Circle(int centerX, int centerY, int radius) : this(new Point(centerX, centerY), radius)
        { }

        public Circle(PointF center, double radius) : this(center, (int)Math.Round(radius))
        { }

        public Circle(PointF center, int radius) : this(Point.Round(center), radius)
        { }

        public Circle(Point center, int radius)
        {
            Center = center;
            Radius = radius;
        }

        /// <summary>
        /// True only for radius 0 at (0, 0); a zero-radius circle at (3, 4) is not empty.
        /// </summary>
        public bool IsEmpty => Center.IsEmpty && Region.IsEmpty && Radius == 0;

        public override bool Equals(object obj)
        {
            Circle circle = obj as Circle;
            if (circle == null)
            {
                return false;
            }

            // Equality here compares center and radius, matching operator ==.
            return circle.Center == this.Center && circle.Radius == this.Radius;
        }

        public override int GetHashCode() => Radius ^ Center.GetHashCode();

        public static bool operator ==(Circle left, Circle right)
        {
            if (ReferenceEquals(left, right))
            {
                return true;
            }

            if (ReferenceEquals(left, null) || ReferenceEquals(right, null))
            {
                return false;
            }

            return left.Center == right.Center && left.Radius == right.Radius;
        }

        public static bool operator !=(Circle left, Circle right) => !(left == right);

        /// <summary>
        /// Tests the center and the four axis extreme points inside rect and the four rectangle
        /// corners inside the circle; if none hit, it checks rounded boundary points every step
        /// degrees, 90 points for the default 4. Rectangle.Contains excludes the right and bottom
        /// edges, while the corner checks use Right and Bottom directly.
        /// </summary>
        public bool IntersectsWith(Rectangle rect, int step = 4)
        {
            if (rect.Contains(Center) ||
                rect.Contains(new Point(Center.X, Center.Y - Radius)) ||
                rect.Contains(new Point(Center.X, Center.Y + Radius)) ||
                rect.Contains(new Point(Center.X - Radius, Center.Y)) ||
                rect.Contains(new Point(Center.X + Radius, Center.Y)) ||
                Contains(rect.Location) ||
                Contains(new Point(rect.Right, rect.Top)) ||
                Contains(new Point(rect.Left, rect.Bottom)) ||
                Contains(new Point(rect.Right, rect.Bottom))
                )
            {
                return true;
            }

            double alpha = Math.PI / 180;

            for (int i = 0; i < 360; i += step)
            {
                double x = Center.X + Radius * Math.Cos(alpha * i);
                double y = Center.Y + Radius * Math.Sin(alpha * i);

                if (rect.Contains((int)Math.Round(x), (int)Math.Round(y)))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Strict comparison against the squared sum of the radii, so radii 3 and 4 give 49.
        /// </summary>
        public bool IntersectsWith(Circle circle) => Center.Distance(circle.Center) < Math.Pow((circle.Radius + Radius), 2);

        public bool Contains(PointF point) => Contains(Point.Round(point));

        public bool Contains(int centerX, int centerY) => Contains(new Point(centerX, centerY));

        public bool Contains(Point point)
        {
            if (IsEmpty)
            {
                return false;
            }

            // Inclusive comparison against the squared radius, so radius 5 gives 25; an empty
            // circle contains no point.
            return Center.Distance(point) <= Math.Pow(Radius, 2);
        }

        public void Inflate(int amount) => Radius += amount;

        public void Deflate(int amount) => Inflate(-amount);

        public void Offset(Point position) => Offset(position.X, position.Y);

        public void Offset(int offsetX, int offsetY) => Center = new Point(Center.X + offsetX, Center.Y + offsetY);

        /// <summary>
        /// Doubled braces produce literal ones, giving text such as {X=3,Y=4,Radius=5}.
        /// </summary>
        public override string ToString() => $"{{X={Center.X},Y={Center.Y},Radius={Radius}}}";
    }
}
