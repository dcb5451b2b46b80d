/*
 * Draws the filled part of a ring as one clockwise arc for a value from 0 to 1. The grey full
 * circle in the markup is centred at (17,17) with radius 14. Every assignment to CurrentValue
 * rebuilds the blue path's geometry from scratch. The arc starts at the circle's top point (17,3)
 * and ends where the value's angle reaches.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace VelbeDor.Calibration
{
    /// <summary>
    /// 进度条用户控件
    /// </summary>
    public partial class CircleProgressBar : UserControl
    {
        public CircleProgressBar()
        {
            this.InitializeComponent();
        }
        /// <summary>
        /// Write-only: each assignment redraws immediately and no value is stored.
        /// </summary>
        public double CurrentValue
        {
            set
            {
                this.DrawArc(value);
            }
        }
        private void DrawArc(double percentValue)
        {
            // Maps 0.25 to 90°, 0.5 to 180° and 1 to 360°, with angles running clockwise from the
            // top.
            double degRate = percentValue * 360;
            double circleRadius = 14;
            double circleCenterX = 17;
            // This is the top of the circle, not its centre. The real centre is (17, 3 + 14) =
            // (17, 17), which each branch restores by adding circleRadius.
            double circleTopY = 3;
            double endX = 0;
            double endY = 0;
            bool isOverHalf = false;
            // Each quadrant measures its angle from its own axis. 90° gives temp 0 and the point
            // (31,17) on the right, 180° gives (17,31) at the bottom, and 270° gives (3,17) on the
            // left.
            if (degRate <= 90)
            {
                var temp = (90 - degRate) * Math.PI / 180;
                endX = circleCenterX + (Math.Cos(temp) * circleRadius);
                endY = circleTopY + circleRadius - (Math.Sin(temp) * circleRadius);
            }
            else if (degRate <= 180)
            {
                var temp = (degRate - 90) * Math.PI / 180;
                endX = circleCenterX + (Math.Cos(temp) * circleRadius);
                endY = circleTopY + circleRadius + (Math.Sin(temp) * circleRadius);
            }
            else if (degRate <= 270)
            {
                // Past 180° the arc covers more than half the circle, so the large-arc flag is
                // set; otherwise the ArcSegment would take the shorter way round.
                isOverHalf = true;
                var temp = (degRate - 180) * Math.PI / 180;
                endX = circleCenterX - (Math.Sin(temp) * circleRadius);
                endY = circleTopY + circleRadius + (Math.Cos(temp) * circleRadius);
            }
            else if (degRate < 360)
            {
                isOverHalf = true;
                var temp = (degRate - 270) * Math.PI / 180;
                endX = circleCenterX - (Math.Cos(temp) * circleRadius);
                endY = circleTopY + circleRadius - (Math.Sin(temp) * circleRadius);
            }
            else
            {
                // An arc that ends at its own start point draws nothing, so the end is moved 0.001
                // left of the top. Values above 1 also land in this branch.
                isOverHalf = true;
                endX = circleCenterX - 0.001;
                endY = circleTopY;
            }
            Point p = new Point(endX, endY);
            Size size = new Size(circleRadius, circleRadius);
            SweepDirection direction = SweepDirection.Clockwise;
            // Uses radius 14 on both axes, no rotation, and is stroked.
            ArcSegment arc = new ArcSegment(p, size, 0, isOverHalf, direction, true);
            PathSegmentCollection segments = new PathSegmentCollection();
            segments.Add(arc);
            PathFigure figure = new PathFigure();
            figure.StartPoint = new Point(circleCenterX, circleTopY);
            figure.Segments = segments;
            PathFigureCollection figures = new PathFigureCollection();
            figures.Add(figure);
            PathGeometry pg = new PathGeometry();
            pg.Figures = figures;
            myCycleProcessBar1.Data = pg;
            if (degRate == 360)//这句用来判断如果数据到达360度则让进度条形成一个闭合圆,不写这个则最后一个角度画不出来
            {
                myCycleProcessBar1.Data = Geometry.Parse(myCycleProcessBar1.Data.ToString() + " z");
            }
        }
    }
}
