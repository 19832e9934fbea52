/*
 * The spinner shown while the login is tried: a broken ring that turns for as long as it is shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;

namespace RavenUpdater.Controls
{
    public class CircularProgressBar : UserControl
    {
        public CircularProgressBar()
        {
            var rotation = new RotateTransform();
            Content = new Ellipse
            {
                Width = 24,
                Height = 24,
                Margin = new Thickness(4),
                Stroke = Brushes.SteelBlue,
                StrokeThickness = 3,
                StrokeDashArray = new DoubleCollection { 3, 2 },
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = rotation
            };
            rotation.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, 360, TimeSpan.FromSeconds(1)) { RepeatBehavior = RepeatBehavior.Forever });
        }
    }
}
