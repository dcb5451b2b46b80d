/*
 * A range selector with two slider thumbs for a start value and an end value within
 * Minimum..Maximum. When a moved thumb meets or passes the other, its handler pushes that value
 * SliderTickFrequency away. Each handler then recomputes the split between two private rectangles
 * through ClipSlider and raises StartValueChanged or EndValueChanged with the value after
 * clamping. The rectangles are computed again once the control has loaded, so they match the
 * initial values.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace VelbeDor.Views.Controller
{
    /// <summary>
    /// SliderArrange.xaml 的交互逻辑
    /// </summary>
    public partial class SliderArrange : UserControl
    {
        /// <summary>
        /// Read only once, as default values, when the dependency properties below are registered.
        /// Static initializers run in textual order, so these are set before that registration.
        /// </summary>
        private static int _width = 150;
        private static int _height = 30;
        private static int _min = 0;
        private static int _max = 9;
        private static int _freq = 1;
        
        /// <summary>
        /// Private dependency properties holding the two split rectangles. Only ClipSlider updates
        /// them.
        /// </summary>
        private static readonly DependencyProperty StartRectProperty =
            DependencyProperty.Register("StartRect", typeof(Rect), typeof(SliderArrange));
        private static readonly DependencyProperty EndRectProperty =
            DependencyProperty.Register("EndRect", typeof(Rect), typeof(SliderArrange));
        public static readonly DependencyProperty SliderTickFrequencyProperty =
            DependencyProperty.Register("SliderTickFrequency", typeof(int), typeof(SliderArrange), new PropertyMetadata(_freq));
        public static readonly DependencyProperty SliderHeightProperty =
            DependencyProperty.Register("SliderHeight", typeof(int), typeof(SliderArrange), new PropertyMetadata(_height));
        public static readonly DependencyProperty SliderWidthProperty =
            DependencyProperty.Register("SliderWidth", typeof(int), typeof(SliderArrange), new PropertyMetadata(_width));
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(int), typeof(SliderArrange), new PropertyMetadata(_min));
        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(int), typeof(SliderArrange), new PropertyMetadata(_max));
        /// <summary>
        /// Registered without default metadata, so StartValue starts at 0, while EndValue defaults
        /// to _max (9).
        /// </summary>
        public static readonly DependencyProperty StartValueProperty =
            DependencyProperty.Register("StartValue", typeof(int), typeof(SliderArrange));
        public static readonly DependencyProperty EndValueProperty =
            DependencyProperty.Register("EndValue", typeof(int), typeof(SliderArrange), new PropertyMetadata(_max));
        
        private Rect StartRect
        {
            get => (Rect)GetValue(StartRectProperty);
            set => SetValue(StartRectProperty, value);
        }
        private Rect EndRect
        {
            get => (Rect)GetValue(EndRectProperty);
            set => SetValue(EndRectProperty, value);
        }
        /// <summary>
        /// The step that both clamps use to push the thumbs apart. It defaults to 1 through _freq.
        /// </summary>
        public int SliderTickFrequency
        {
            get { return (int)GetValue(SliderTickFrequencyProperty); }
            set { SetValue(SliderTickFrequencyProperty, value);  }
        }
        public int SliderHeight
        {
            get { return (int)GetValue(SliderHeightProperty); }
            set { SetValue(SliderHeightProperty, value);  }
        }
        public int SliderWidth
        {
            get { return (int)GetValue(SliderWidthProperty); }
            set { SetValue(SliderWidthProperty, value); }
        }
        public int Minimum
        {
            get { return (int)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }
        public int Maximum
        {
            get { return (int)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }
        public int StartValue
        {
            get { return (int)GetValue(StartValueProperty); }
            set { SetValue(StartValueProperty, value); }
        }
        public int EndValue
        {
            get { return (int)GetValue(EndValueProperty); }
            set { SetValue(EndValueProperty, value); }
        }

        /// <summary>
        /// 根据两个滑动块的值更新划线范围
        /// </summary>
        private void ClipSlider()
        {
            // The split point is the midpoint between the thumbs. Example: width 150, range 0..9,
            // start 2, end 7 gives 150 * (2 + 5/2.0) / 9 = 75. Maximum must differ from Minimum.
            int thumbGap = EndValue - StartValue;
            int valueRange = Maximum - Minimum;
            double x = SliderWidth * (StartValue - Minimum + thumbGap / 2.0) / valueRange;
            StartRect = new Rect(0,0, x, SliderHeight);
            EndRect = new Rect(x,0, SliderWidth, SliderHeight);
        }

        /// <summary>
        /// The payloads are the int values widened to double, reported after any clamping.
        /// </summary>
        public event EventHandler<double> StartValueChanged;
        public event EventHandler<double> EndValueChanged;

        public SliderArrange()
        {
            InitializeComponent();
        }

        private void UC_Arrange_Loaded(object sender, RoutedEventArgs e)
        {
            // With the defaults (width 150, range 0..9, start 0, end 9), the split lands at 150 *
            // 4.5 / 9 = 75.
            ClipSlider();
        }

        /// <summary>
        /// 第一个滑动块数值改变事件
        /// </summary>
        private void SL_Bat1_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Keeps the start at least one tick below the end. Setting StartValue pushes back into
            // SL_Bat1 through the two-way binding, so this handler runs again with the clamped
            // value; both runs report StartValue, which is the clamped value by then.
            if (e.NewValue >= EndValue)
            {
                // Example: with end 7 and frequency 1, dragging the start to 8 sets StartValue to
                // 6.
                StartValue = EndValue - SliderTickFrequency;
            }
            ClipSlider();
            StartValueChanged?.Invoke(this, StartValue);
        }

        /// <summary>
        /// 第二个滑动块数值改变事件
        /// </summary>
        private void SL_Bat2_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Mirrors the start clamp. With start 4 and frequency 1, dragging the end to 3 or 4
            // sets EndValue to 5.
            if (e.NewValue <= StartValue)
            {
                EndValue = StartValue + SliderTickFrequency;
            }
            ClipSlider();
            // Fires on every change, even when the clamp has rewritten EndValue, so listeners see
            // the corrected value.
            EndValueChanged?.Invoke(this, EndValue);
        }
    }
}
