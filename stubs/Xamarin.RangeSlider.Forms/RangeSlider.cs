// Stand-in for the Xamarin.RangeSlider.Forms package, which is not served here: a two-thumb
// slider view holding the range and the current low and high values.
namespace Xamarin.RangeSlider.Forms
{
    using Xamarin.Forms;

    public class RangeSlider : View
    {
        public static readonly BindableProperty MinimumValueProperty = Create(nameof(MinimumValue), 0f);
        public static readonly BindableProperty MaximumValueProperty = Create(nameof(MaximumValue), 1f);
        public static readonly BindableProperty LowerValueProperty = Create(nameof(LowerValue), 0f);
        public static readonly BindableProperty UpperValueProperty = Create(nameof(UpperValue), 1f);
        public static readonly BindableProperty StepValueProperty = Create(nameof(StepValue), 0f);
        public static readonly BindableProperty StepValueContinuouslyProperty = Create(nameof(StepValueContinuously), false);
        public static readonly BindableProperty ShowTextAboveThumbsProperty = Create(nameof(ShowTextAboveThumbs), false);
        public static readonly BindableProperty TextSizeProperty = Create(nameof(TextSize), 10.0);
        public static readonly BindableProperty BarHeightProperty = Create(nameof(BarHeight), 2);
        public static readonly BindableProperty ActiveColorProperty = Create(nameof(ActiveColor), Color.Default);
        public static readonly BindableProperty MaterialUIProperty = Create(nameof(MaterialUI), false);

        static BindableProperty Create<T>(string name, T defaultValue) =>
            BindableProperty.Create(name, typeof(T), typeof(RangeSlider), defaultValue);

        public float MinimumValue { get => (float)GetValue(MinimumValueProperty); set => SetValue(MinimumValueProperty, value); }
        public float MaximumValue { get => (float)GetValue(MaximumValueProperty); set => SetValue(MaximumValueProperty, value); }
        public float LowerValue { get => (float)GetValue(LowerValueProperty); set => SetValue(LowerValueProperty, value); }
        public float UpperValue { get => (float)GetValue(UpperValueProperty); set => SetValue(UpperValueProperty, value); }
        public float StepValue { get => (float)GetValue(StepValueProperty); set => SetValue(StepValueProperty, value); }
        public bool StepValueContinuously { get => (bool)GetValue(StepValueContinuouslyProperty); set => SetValue(StepValueContinuouslyProperty, value); }
        public bool ShowTextAboveThumbs { get => (bool)GetValue(ShowTextAboveThumbsProperty); set => SetValue(ShowTextAboveThumbsProperty, value); }
        public double TextSize { get => (double)GetValue(TextSizeProperty); set => SetValue(TextSizeProperty, value); }
        public int BarHeight { get => (int)GetValue(BarHeightProperty); set => SetValue(BarHeightProperty, value); }
        public Color ActiveColor { get => (Color)GetValue(ActiveColorProperty); set => SetValue(ActiveColorProperty, value); }
        public bool MaterialUI { get => (bool)GetValue(MaterialUIProperty); set => SetValue(MaterialUIProperty, value); }
    }
}
